/* Stand-in for Windows' user32.dll and kernel32.dll under Mono: a desktop with no windows.
   Built as bin/libuser32.so (DllImport "user32.dll"); given in LD_PRELOAD for kernel32's AttachConsole. */
typedef int (*EnumProc)(void *h, void *p);
int EnumWindows(EnumProc cb, void *p) { (void)cb; (void)p; return 1; }
void *GetForegroundWindow(void) { return 0; }
int AttachConsole(int pid) { (void)pid; return 1; }
