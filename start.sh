#!/bin/sh
# Starts Qin here as its users do: the stand-ins of stubs/ in place of Windows, the model server and the vault.
# Arguments pass through: --no-window, --ask "text" [--out file].
set -e
top=$(cd "$(dirname "$0")" && pwd)
exe="$top/bin/Debug/net48/Qin.exe"
"$top/stubs/build" >&2
if [ ! -f "$exe" ] || [ -n "$(find "$top/src" "$top/ui" "$top/Qin.csproj" -newer "$exe")" ]; then dotnet build -nologo -v q "$top/Qin.csproj" >&2 && touch "$exe"; fi
# The model stand-in on the default endpoint, unless something answers there already.
curl -s -o /dev/null http://127.0.0.1:8080/v1/models || (nohup mono "$top/stubs/bin/ModelServer.exe" 8080 >/dev/null 2>&1 &)
# The vault stand-in where Qin looks for it (LocalApplicationData/Programs/Unlock); Qin starts it itself.
vault="${XDG_DATA_HOME:-$HOME/.local/share}/Programs/Unlock"
mkdir -p "$vault" && { cmp -s "$top/stubs/bin/Unlock.exe" "$vault/Unlock.exe" || cp --remove-destination "$top/stubs/bin/Unlock.exe" "$vault/Unlock.exe"; }
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:76
  [ -e /tmp/.X11-unix/X76 ] || (nohup Xvfb :76 -screen 0 1600x1000x24 >/dev/null 2>&1 &)
  sleep 1
fi
export PATH="$top/stubs:$PATH" LD_LIBRARY_PATH="$top/stubs/bin" LD_PRELOAD="$top/stubs/bin/libuser32.so" ProgramFiles="$top/stubs" MONO_IOMAP=all
exec mono "$exe" "$@"
