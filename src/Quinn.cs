/*
 * Runs a local assistant as one Windows process. An HTTP listener on localhost serves the chat
 * page and a token-guarded JSON API. Each accepted message starts a background run that loops
 * between a chat-completions model server and local tools: PowerShell, file access, a Launch board
 * of programs, and a login vault reached over a loopback bridge. Config, conversation history and
 * the event log the page polls are kept as JSON under the .quinn folder and shared across threads
 * under the single lock L. Busy allows one run at a time, and StopFlag, CurReq and CurProc let
 * Stop cut it short. Background threads watch model health, keep the vault helper running and
 * check a feed for updates, which are installed by a script that waits for this process to exit;
 * Main must set folders, config and the API token before it either answers one --ask question or
 * becomes the tray-resident instance.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Management;

static class Quinn
{
    /// <summary>
    /// Compared with feed and folder versions by CmpVer, sent in the update User-Agent and reported
    /// by /api/state.
    /// </summary>
    const string Version="0.1.21";
    /// <summary>
    /// Besides building Url, this port is what ClientPid matches as the remote end of a voice
    /// caller's connection, and part of the Origin that /api/send expects.
    /// </summary>
    const int Port=4760;
    /// <summary>
    /// CallModel replaces every {name} with the name setting on each request; /api/resetprompt
    /// copies this text back into the systemPrompt setting.
    /// </summary>
    const string DefaultPrompt="You are {name}, a local AI running privately on the owner's Windows 11 PC. You are not Claude, ChatGPT or any other assistant. You can act on this computer with your tools: run_powershell, read_file, write_file, list_dir, open_program (opens a button from the owner's Launch board). When the owner asks for something to be done, do it with the tools, check the result, then say plainly what you did and what happened. Never claim something worked without checking. If you do not know, say so. Rules: never delete files - move them to Desktop\\Junk instead. Never type passwords, keys or sign-in codes. Do not restart or shut down the PC unless told to. Be direct and concise.";
    /// <summary>
    /// Used as the HttpListener prefix, as the address the Edge app window opens, and as the base
    /// for the CLI's own requests.
    /// </summary>
    static string Url="http://localhost:"+Port+"/";
    // The vault's sitting-waiting window answers on loopback only, with a per-user token.
    const string UnlockBridge="http://127.0.0.1:4761";
    /// <summary>
    /// Only the port and path of this address are used; SpeakAsync connects to IPAddress.Loopback
    /// directly instead of resolving the host.
    /// </summary>
    const string SayUrl="http://127.0.0.1:12393/qh/say";

    // Self-update: checked once at startup (if enabled) and whenever the owner asks.
    // Needs nothing from the model; offline just means "couldn't check".
    const string FeedUrl="https://downloads.norlafengames.example/downloads/qin/latest.json";
    /// <summary>
    /// Names the temp subfolder that holds downloaded installers and the update script.
    /// </summary>
    const string UpdSlug="qin";
    /// <summary>
    /// The only host UrlAllowed accepts over https when the dev feed switch is off.
    /// </summary>
    const string UpdHost="downloads.norlafengames.example";
    /// <summary>
    /// InstallUpdate falls back to these installer switches when the feed gives none, or gives any
    /// character outside its allowed set.
    /// </summary>
    const string DefaultSilent="/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

    /// <summary>
    /// All four are set in Main before any load or save; AppDir is the exe folder (ui files, vault
    /// candidates), DataDir is .quinn under Home().
    /// </summary>
    static string AppDir,DataDir,CfgPath,StatePath;
    /// <summary>
    /// Settings from config.json merged over Defaults(). Values keep whatever type the JSON
    /// serializer produced (string, bool, int, decimal), so readers go through S, D, CfgBool or
    /// Convert.
    /// </summary>
    static Dictionary<string,object> Cfg;
    /// <summary>
    /// Guards Cfg, History, Events, Busy, RunTyped/RunVoice, LastReply, the Upd* offer,
    /// CurReq/CurProc and UnlockTried. These are touched by thread-pool request handlers, the run
    /// thread and the watcher threads at once.
    /// </summary>
    static readonly object L=new object();
    /// <summary>
    /// One shared serializer; Main lifts MaxJsonLength so large histories and state files still
    /// serialize.
    /// </summary>
    static readonly JavaScriptSerializer J=new JavaScriptSerializer();
    /// <summary>
    /// History holds the role/content messages sent to the model; Events is the append-only log the
    /// page reads by index through /api/state. Both go to state.json together.
    /// </summary>
    static List<object> History=new List<object>(), Events=new List<object>();
    /// <summary>
    /// Busy is set and cleared only under L by StartRun and RunLoop's finally; StopFlag is raised
    /// by StopRun and checked between model calls and before each tool call.
    /// </summary>
    static bool Busy,StopFlag;
    /// <summary>
    /// Last non-blank assistant text of the current run; /api/ask returns it once Busy drops.
    /// </summary>
    static string LastReply="";
    /// <summary>
    /// Handed out by /api/uitoken only to a same-origin local request, and checked by /api/send to
    /// decide whether a message was typed in the front window.
    /// </summary>
    static readonly string WindowToken=NewSecret();   // only this run's Qin window has it
    /// <summary>
    /// Written every few seconds by HealthLoop and only read by /api/state, so it may lag the
    /// server by one poll.
    /// </summary>
    static bool ModelUp;
    /// <summary>
    /// Set per run by StartRun; RunLoop speaks the final reply only when one of them is true, so
    /// messages from the CLI or from a page not in front stay silent.
    /// </summary>
    static bool RunTyped,RunVoice;                    // voice-channel replies aloud too
    /// <summary>
    /// SpeakAsync only notes this flag in the speak log; it still sends the text.
    /// </summary>
    static string SayMuteFlag{get{return Path.Combine(FaceDir(),"say-muted.flag");}}
    /// <summary>
    /// Lets ClientPid map a local TCP port to its owning process id.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable(IntPtr table,ref int size,bool sort,int af,int cls,uint reserved);
    /// <summary>
    /// SpeakLock keeps say requests one at a time; LaunchLock covers every read and write of
    /// launch.json.
    /// </summary>
    static readonly object SpeakLock=new object();
    static readonly object LaunchLock=new object();
    // The running request to the model and the running tool process, so Stop can cancel them:
    static HttpWebRequest CurReq;
    /// <summary>
    /// Set while RunPs waits on PowerShell so StopRun can kill it.
    /// </summary>
    static Process CurProc;
    /// <summary>
    /// The page compares this to its own copy to notice that /api/new cleared the log.
    /// </summary>
    static int Epoch;                                  // bumps on every fresh conversation (UI reset)
    // /api/* needs this header. Set in Main.
    static string Token="";
    /// <summary>
    /// Path of the API token file, set by LoadToken.
    /// </summary>
    static string TokenPath;
    /// <summary>
    /// Describes the pending update offer. UpdVer empty means there is none; UpdFrom "web" or
    /// "folder" selects the branch InstallUpdate takes, and UpdUrl/UpdSha/UpdSize are only filled
    /// for "web".
    /// </summary>
    static string UpdVer="",UpdNotes="",UpdUrl="",UpdSha="",UpdSilent="",UpdFrom="",UpdPath="";
    static long UpdSize;
    /// <summary>
    /// Whether the page should pop the offer; cleared by "later", "skip" and by any check that
    /// finds nothing newer.
    /// </summary>
    static bool UpdPrompt;

    // ---------- face / voice files ----------
    static string FaceDir(){
        // The faceDir setting may hold environment variables such as %USERPROFILE%; they are
        // expanded before use.
        string d=Environment.ExpandEnvironmentVariables(S("faceDir")).Trim();
        // An empty setting falls back to a face folder under DataDir.
        return d.Length>0?d:Path.Combine(DataDir,"face");
    }
    /// <summary>
    /// SpeakAsync reads the say key from this file's "token" field; FaceReady only checks that it
    /// exists.
    /// </summary>
    static string FaceGateCfg{get{return Path.Combine(FaceDir(),"face-gate.json");}}
    /// <summary>
    /// VoiceCallerProblem reads the voice key from this file and rejects keys shorter than 32
    /// characters.
    /// </summary>
    static string VoiceKeyFile{get{return Path.Combine(FaceDir(),"qin-voice.key");}}
    // The face router's script path without its drive letter, lower case: what its command line ends with.
    static string VoiceCaller{get{
        // The path is dropped of its drive so a command line that names the script with or without
        // a drive letter still ends with it.
        try{
            string full=Path.GetFullPath(Path.Combine(FaceDir(),"router.py"));
            string root=Path.GetPathRoot(full);
            // Example: C:\Face\router.py has root "C:\" of length 3, so Substring(2) gives
            // "\face\router.py" after lower-casing, keeping the leading backslash.
            return full.Substring(root.Length-1).ToLowerInvariant();
        }catch{ return "\\router.py"; }
    }}
    /// <summary>
    /// Reported to the page as faceReady; a read error counts as not ready.
    /// </summary>
    static bool FaceReady(){ try{ return File.Exists(FaceGateCfg); }catch{ return false; } }

    // ---------- config / state ----------
    static string Home(){
        // The test home override applies only with NORLAFEN_UPDATE_DEV=1 and a rooted path;
        // otherwise the real user profile is used, so DataDir is always .quinn in one of the two.
        string test=Environment.GetEnvironmentVariable("NORLAFEN_TEST_HOME");
        if(Environment.GetEnvironmentVariable("NORLAFEN_UPDATE_DEV")=="1" && !string.IsNullOrEmpty(test) && Path.IsPathRooted(test))return test;
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }
    /// <summary>
    /// Every key the rest of the code reads has a value here, so a missing or partial config.json
    /// still yields complete settings.
    /// </summary>
    static Dictionary<string,object> Defaults(){
        var d=new Dictionary<string,object>();
        d["name"]="Qin"; d["endpoint"]="http://127.0.0.1:8080"; d["model"]=""; d["startCommand"]=""; d["access"]="full";
        // workDir is captured from Home() once, when defaults are built, and is then stored in
        // config.json.
        d["temperature"]=0.3; d["maxTokens"]=8384; d["maxSteps"]=40; d["workDir"]=Home();
        d["systemPrompt"]=DefaultPrompt; d["bodyPrompt"]=""; d["faceDir"]=""; d["updateDir"]="";
        d["autoUpdate"]=true; d["skipVersion"]=""; d["speak"]=true;
        return d;
    }
    /// <summary>
    /// Missing or null keys read as the empty string, so callers test Length instead of null.
    /// </summary>
    static string S(string k){ lock(L){ return Cfg.ContainsKey(k)&&Cfg[k]!=null?Cfg[k].ToString():""; } }
    /// <summary>
    /// Reads without taking L. A missing key or an unconvertible value gives def; numbers and
    /// numeric strings parse with the invariant culture, so "0.5" becomes 0.5.
    /// </summary>
    static double D(string k,double def){ try{ return Convert.ToDouble(Cfg[k],CultureInfo.InvariantCulture); }catch{ return def; } }
    static void LoadCfg(){
        // Starts from defaults and overlays the file's keys one by one, so keys the file lacks
        // keep their defaults and unknown keys are kept too.
        Cfg=Defaults();
        try{
            if(File.Exists(CfgPath)){
                var d=J.DeserializeObject(File.ReadAllText(CfgPath)) as Dictionary<string,object>;
                // A file that is not a JSON object, or fails to read or parse, leaves pure
                // defaults.
                if(d!=null) foreach(var kv in d) Cfg[kv.Key]=kv.Value;
            }
        }catch{}
        // Writing back at once stores any newly added default keys in config.json.
        SaveCfg();
    }
    /// <summary>
    /// Errors are swallowed, so a failed save leaves the old file and only the in-memory settings
    /// change.
    /// </summary>
    static void SaveCfg(){ lock(L){ try{ File.WriteAllText(CfgPath,J.Serialize(Cfg),new UTF8Encoding(false)); }catch{} } }
    /// <summary>
    /// Appends to the lists instead of replacing them; Main calls it once, after taking the
    /// single-instance mutex.
    /// </summary>
    static void LoadState(){
        try{
            if(!File.Exists(StatePath))return;
            var d=J.DeserializeObject(File.ReadAllText(StatePath)) as Dictionary<string,object>;
            if(d==null)return;
            // Entries are copied as the serializer returned them (dictionaries), which is the same
            // shape Msg and Ev produce.
            var h=d.ContainsKey("history")?d["history"] as ICollection:null;
            var e=d.ContainsKey("events")?d["events"] as ICollection:null;
            if(h!=null) foreach(object x in h) History.Add(x);
            if(e!=null) foreach(object x in e) Events.Add(x);
        }catch{}
    }
    static void SaveState(){
        lock(L){
            try{
                var d=new Dictionary<string,object>();
                d["history"]=History; d["events"]=Events;
                // The JSON is written in full to a .tmp file and then copied over state.json, so a
                // failure during serialization or writing leaves the previous state file as it
                // was.
                string tmp=StatePath+".tmp";
                File.WriteAllText(tmp,J.Serialize(d),new UTF8Encoding(false));
                File.Copy(tmp,StatePath,true);
            }catch{}
        }
    }
    static Dictionary<string,object> Msg(string role,string content){
        var d=new Dictionary<string,object>(); d["role"]=role; d["content"]=content; return d;
    }
    /// <summary>
    /// Each event stores time, date, kind and text. Kinds used in this file are user, ai, say,
    /// tool, out, info and error.
    /// </summary>
    static void Ev(string kind,string text){
        lock(L){
            var d=new Dictionary<string,object>();
            d["t"]=DateTime.Now.ToString("HH:mm:ss"); d["d"]=DateTime.Now.ToString("yyyy-MM-dd");
            d["k"]=kind; d["x"]=text;
            Events.Add(d);
        }
        // Called after the lock is released; SaveState takes L itself and persists the whole state
        // on every event.
        SaveState();
    }
    // Keeps the start and the end of a long text, drops the middle.
    static string Cut(string s,int max){
        // Null reads as empty, and text at or under max comes back unchanged.
        if(s==null)return "";
        if(s.Length<=max)return s;
        // Two thirds of the budget go to the head. Example: max 600 on 1000 characters keeps the
        // first 400 and the last 200 and says 400 characters were left out, so the result is
        // slightly longer than max because of the marker.
        int head=max*2/3, tail=max-head;
        return s.Substring(0,head)+"\n[... "+(s.Length-max)+" characters left out ...]\n"+s.Substring(s.Length-tail);
    }
    /// <summary>
    /// Any entry that is not a dictionary with a role reads as "", which never matches user or
    /// tool.
    /// </summary>
    static string Role(object m){
        var d=m as Dictionary<string,object>;
        if(d==null||!d.ContainsKey("role")||d["role"]==null)return "";
        return d["role"].ToString();
    }
    // Keeps the conversation under ~70,000 characters: drops whole oldest turns first,
    // then shortens old tool output.
    static void Trim(){
        // The 200-round cap bounds the loop; each round re-measures the serialized size.
        for(int round=0;round<200;round++){
            if(J.Serialize(History).Length<=70000)return;
            int cut=-1;
            // Starts at 1 so the cut always leaves History beginning at a user message. Removing
            // everything before the second user turn drops the oldest turn together with its tool
            // calls and outputs.
            for(int i=1;i<History.Count;i++) if(Role(History[i])=="user"){cut=i;break;}
            // After removal the loop re-measures; several whole turns can go before any output is
            // shortened.
            if(cut>0){ History.RemoveRange(0,cut); continue; }
            bool trimmed=false;
            // Only reached when History holds at most one user turn. The last four entries are
            // never shortened, so the newest tool results stay intact.
            for(int i=0;i<History.Count-4;i++){
                var m=History[i] as Dictionary<string,object>;
                if(m!=null&&Role(m)=="tool"&&m["content"]!=null&&m["content"].ToString().Length>200){ m["content"]="[older output trimmed]"; trimmed=true; }
            }
            // When nothing more can be shortened the loop ends, even if History is still over the
            // limit.
            if(!trimmed)return;
        }
    }

    // ---------- model ----------
    static Dictionary<string,object> Fn(string name,string desc,string[] props,string[] descs,string[] types,string[] required){
        // Builds one function tool entry: each property name is paired with the type and
        // description at the same index, and required lists the names that must be present. The
        // arrays are assumed to be the same length.
        var p=new Dictionary<string,object>();
        for(int i=0;i<props.Length;i++){
            var one=new Dictionary<string,object>(); one["type"]=types[i]; one["description"]=descs[i];
            p[props[i]]=one;
        }
        var pars=new Dictionary<string,object>(); pars["type"]="object"; pars["properties"]=p; pars["required"]=required;
        var f=new Dictionary<string,object>(); f["name"]=name; f["description"]=desc; f["parameters"]=pars;
        var t=new Dictionary<string,object>(); t["type"]="function"; t["function"]=f;
        return t;
    }
    /// <summary>
    /// Sent only when the access setting is "full"; in "chat" mode the model gets no tools and can
    /// only answer in text.
    /// </summary>
    static List<object> ToolDefs(){
        var l=new List<object>();
        l.Add(Fn("run_powershell","Run a PowerShell command on this Windows PC and return its output and exit code.",
            new string[]{"command","timeout_sec"},
            new string[]{"The PowerShell command or script to run.","Seconds to wait before stopping it. Default 120, max 1800."},
            new string[]{"string","integer"},new string[]{"command"}));
        l.Add(Fn("read_file","Read a text file and return its content.",
            new string[]{"path"},new string[]{"Full path of the file."},new string[]{"string"},new string[]{"path"}));
        l.Add(Fn("write_file","Create or overwrite a text file with the given content. Keep content under ~3000 characters per call; build a larger file in parts with run_powershell Add-Content instead of one giant write.",
            new string[]{"path","content"},new string[]{"Full path of the file.","The complete new content."},
            new string[]{"string","string"},new string[]{"path","content"}));
        l.Add(Fn("list_dir","List the folders and files in a folder.",
            new string[]{"path"},new string[]{"Full path of the folder."},new string[]{"string"},new string[]{"path"}));
        // Its required list is empty, so the model may call it with no filter at all.
        l.Add(Fn("list_logins","List the owner's saved login buttons in Qin's Vault tab (site name and username only - you never see passwords and you cannot log in). When something needs unlocking, call this, then tell the owner exactly which button to press in the Logins tab.",
            new string[]{"filter"},new string[]{"Optional part of a site name to look for, or empty for all."},new string[]{"string"},new string[0]));
        l.Add(Fn("open_program","Open a program from the owner's Launch board (the Launch tab in Qin), exactly as if the owner pressed that button, with the way of opening the owner set (folder, arguments, administrator). Use this whenever the owner asks to open a program that is on the board. Pass name \"?\" to list the buttons.",
            new string[]{"name"},new string[]{"The button name, for example PowerShell (Admin). Use ? to list the buttons."},new string[]{"string"},new string[]{"name"}));
        return l;
    }
    static Dictionary<string,object> CallModel(){
        // The model field is left out when the setting is empty, letting a single-model server use
        // its loaded one.
        var req=new Dictionary<string,object>();
        if(S("model").Length>0)req["model"]=S("model");
        var msgs=new List<object>();
        string body=S("bodyPrompt").Trim();
        // The system message is rebuilt on every call from current settings and is never stored in
        // History, so a settings change applies from the next step.
        msgs.Add(Msg("system",S("systemPrompt").Replace("{name}",S("name"))+(body.Length>0?"\n\n"+body.Replace("{name}",S("name")):"")));
        // Trim and the copy both happen under L, so the messages sent are a consistent snapshot
        // even while other threads read History.
        lock(L){ Trim(); msgs.AddRange(History); }
        req["messages"]=msgs;
        // Temperature, max tokens and stream=false come straight from settings; only whole replies
        // are handled.
        req["temperature"]=D("temperature",0.3);
        req["max_tokens"]=(int)D("maxTokens",8384);
        req["stream"]=false;
        if(S("access")=="full")req["tools"]=ToolDefs();
        string ep=S("endpoint").TrimEnd('/');
        var h=(HttpWebRequest)WebRequest.Create(ep+"/v1/chat/completions");
        // The 30-minute timeouts let a slow local model finish a long answer; the proxy is cleared
        // so loopback traffic never goes through a system proxy.
        h.Method="POST"; h.ContentType="application/json"; h.Timeout=1800000; h.ReadWriteTimeout=1800000; h.Proxy=null;
        byte[] b=Encoding.UTF8.GetBytes(J.Serialize(req));
        // Published so StopRun can Abort it; the finally clears it whether the call succeeds or
        // fails.
        lock(L)CurReq=h;
        string raw;
        try{
            try{
                using(var s=h.GetRequestStream())s.Write(b,0,b.Length);
                using(var resp=(HttpWebResponse)h.GetResponse())
                using(var sr=new StreamReader(resp.GetResponseStream(),Encoding.UTF8))raw=sr.ReadToEnd();
            }catch(WebException wex){
                // An aborted request surfaces as a WebException; with StopFlag set it becomes the
                // plain "stopped" error, and RunLoop logs "Stopped." instead of an error.
                if(StopFlag)throw new Exception("stopped");
                string err=wex.Message;
                // When the server answered with an error status, its body (cut to 600 characters)
                // replaces the generic message.
                try{ if(wex.Response!=null) using(var sr=new StreamReader(wex.Response.GetResponseStream()))err=Cut(sr.ReadToEnd(),600); }catch{}
                // No response at all means the connection itself failed.
                if(wex.Response==null)throw new Exception("The model server is not answering at "+ep+". Press Start Model, or check the endpoint in Settings. ("+err+")");
                // The model wrote a tool call too long to finish: the server could not parse it.
                if(err.IndexOf("tool call arguments",StringComparison.OrdinalIgnoreCase)>=0 || err.IndexOf("parse error while parsing",StringComparison.OrdinalIgnoreCase)>=0)
                    throw new ToolArgsError();
                throw new Exception("The model server returned an error: "+err);
            }
        }finally{ lock(L)CurReq=null; }
        // Expects the chat-completions shape: an object with a choices array whose entries hold a
        // message.
        var d=(Dictionary<string,object>)J.DeserializeObject(raw);
        var choices=d["choices"] as ICollection;
        // Only the first choice is used.
        foreach(object ch in choices) return (Dictionary<string,object>)((Dictionary<string,object>)ch)["message"];
        throw new Exception("The model server sent back an empty answer.");
    }
    /// <summary>
    /// Missing key, null value or null dictionary all read as "", so tool code never sees null
    /// arguments.
    /// </summary>
    static string Arg(Dictionary<string,object> d,string k){ if(d==null||!d.ContainsKey(k)||d[k]==null)return ""; return d[k].ToString(); }

    // ---------- tools ----------
    static string RunPs(string cmd,int timeout){
        // Zero, negative or missing timeouts become 120 s and anything above 1800 s is clamped.
        // Example: timeout_sec 5000 runs for at most 1800 s.
        if(timeout<=0)timeout=120;
        if(timeout>1800)timeout=1800;
        // Turning off progress output stops progress bars from filling the captured text.
        string script="$ProgressPreference='SilentlyContinue'; "+cmd;
        // -EncodedCommand takes base64 of UTF-16LE text, so any quotes or line breaks in the
        // model's script reach PowerShell unchanged.
        var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
        psi.UseShellExecute=false; psi.RedirectStandardOutput=true; psi.RedirectStandardError=true; psi.CreateNoWindow=true;
        string wd=Environment.ExpandEnvironmentVariables(S("workDir"));
        // A workDir that does not exist is skipped and the child keeps this process's current
        // directory.
        if(Directory.Exists(wd))psi.WorkingDirectory=wd;
        var sb=new StringBuilder();
        using(var p=new Process()){
            p.StartInfo=psi;
            // Output and error lines come in on separate threads and go into one buffer in arrival
            // order; the lock on sb keeps lines whole.
            p.OutputDataReceived+=(s,e)=>{ if(e.Data!=null) lock(sb)sb.AppendLine(e.Data); };
            p.ErrorDataReceived+=(s,e)=>{ if(e.Data!=null) lock(sb)sb.AppendLine(e.Data); };
            p.Start();
            // Published only after Start so StopRun always has a started process to kill.
            lock(L)CurProc=p;
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // The timeout is in seconds, so 120 becomes a 120000 ms wait.
            bool done=p.WaitForExit(timeout*1000);
            lock(L)CurProc=null;
            if(!done){
                try{p.Kill();}catch{}
                lock(sb)sb.AppendLine("[timed out after "+timeout+" s and was stopped]");
            }else{
                // The parameterless wait also waits for the redirected streams to finish, so the
                // last output lines land before the exit code is appended.
                p.WaitForExit();
                lock(sb)sb.AppendLine("[exit code "+p.ExitCode+"]");
            }
        }
        // The combined output is capped at 8000 characters, keeping its start and end.
        lock(sb)return Cut(sb.ToString(),8000);
    }
    /// <summary>
    /// Dispatches by tool name. Every failure, including missing files and bad paths, comes back as
    /// "ERROR: ..." text for the model instead of ending the run.
    /// </summary>
    static string RunTool(string name,Dictionary<string,object> a){
        try{
            // An unparsable timeout_sec leaves t at 0, which RunPs turns into the 120 s default.
            if(name=="run_powershell"){ int t; int.TryParse(Arg(a,"timeout_sec"),out t); return RunPs(Arg(a,"command"),t); }
            if(name=="open_program")return LaunchByName(Arg(a,"name"));
            if(name=="list_logins")return LoginsForAi(Arg(a,"filter"));
            // Paths may use environment variables such as %USERPROFILE%; they are expanded for
            // read_file, write_file and list_dir.
            string path=Environment.ExpandEnvironmentVariables(Arg(a,"path"));
            // Large files are cut to 12000 characters, keeping the head and tail.
            if(name=="read_file")return Cut(File.ReadAllText(path),12000);
            if(name=="write_file"){
                string dir=Path.GetDirectoryName(path);
                // Missing parent folders are created, so a write into a new folder succeeds.
                if(!string.IsNullOrEmpty(dir))Directory.CreateDirectory(dir);
                string content=Arg(a,"content");
                File.WriteAllText(path,content,new UTF8Encoding(false));
                return "Wrote "+content.Length+" characters to "+path;
            }
            if(name=="list_dir"){
                var sb=new StringBuilder(); int n=0;
                // Folders and files share one counter and folders come first. Example: 300 folders
                // and 200 files lists all 300 folders and the first 100 files before the "list
                // cut" line.
                foreach(string d in Directory.GetDirectories(path)){ if(++n>400)break; sb.AppendLine(Path.GetFileName(d)+"\\"); }
                foreach(string f in Directory.GetFiles(path)){ if(++n>400)break; sb.AppendLine(Path.GetFileName(f)+"  "+new FileInfo(f).Length); }
                if(n>400)sb.AppendLine("[more than 400 entries, list cut]");
                if(n==0)sb.AppendLine("[empty folder]");
                return sb.ToString();
            }
            return "Unknown tool: "+name;
        }catch(Exception ex){ return "ERROR: "+ex.Message; }
    }
    // Site names and usernames only - never passwords.
    static string LoginsForAi(string filter){
        // Asks the vault bridge for /list; the bridge replies with names and usernames only.
        int code; string body=UnlockCall("/list",false,null,out code);
        if(code!=200){
            // On failure the vault's own JSON message is passed on when it can be parsed.
            try{ var err=J.DeserializeObject(body) as Dictionary<string,object>; return "Logins are not available right now: "+Arg(err,"message"); }
            catch{ return "Logins are not available right now."; }
        }
        var d=J.DeserializeObject(body) as Dictionary<string,object>;
        var sites=d!=null&&d.ContainsKey("sites")?d["sites"] as ICollection:null;
        var lines=new List<string>();
        filter=(filter??"").Trim();
        if(sites!=null) foreach(object x in sites){
            var m=x as Dictionary<string,object>; if(m==null)continue;
            string n=Arg(m,"name"), u=Arg(m,"username");
            // The filter matches part of the site name, ignoring case; usernames are not searched.
            if(filter.Length>0 && n.IndexOf(filter,StringComparison.OrdinalIgnoreCase)<0)continue;
            lines.Add("- "+n+(u.Length>0?" ("+u+")":""));
        }
        if(lines.Count==0) return filter.Length>0?"No login button matches '"+filter+"'.":"No login buttons are saved yet.";
        return "Login buttons in the Vault tab (the owner presses Log in on one; you cannot):\n"+string.Join("\n",lines.ToArray());
    }

    // ---------- Launch board ----------
    static string LaunchPath{get{return Path.Combine(DataDir,"launch.json");}}
    static List<object> LaunchLoad(){
        lock(LaunchLock){
            // The first load on a new install writes a single PowerShell (Admin) button, so the
            // board is never empty at first.
            if(!File.Exists(LaunchPath)){
                var ps=new Dictionary<string,object>{{"id","powershell-admin"},{"name","PowerShell (Admin)"},{"path","powershell.exe"},{"args","-NoExit"},{"dir","%USERPROFILE%"},{"admin",true}};
                var first=new List<object>{ps};
                LaunchSave(first);
                return first;
            }
            try{
                var d=J.DeserializeObject(File.ReadAllText(LaunchPath)) as Dictionary<string,object>;
                // A file without an items list reads as an empty board, and every load is passed
                // through LaunchClean again.
                return LaunchClean(d!=null&&d.ContainsKey("items")?d["items"]:null) ?? new List<object>();
            }catch{ return new List<object>(); }
        }
    }
    /// <summary>
    /// Callers pass lists that have already been through LaunchClean or were just built in
    /// LaunchLoad.
    /// </summary>
    static void LaunchSave(List<object> items){
        lock(LaunchLock){
            var d=new Dictionary<string,object>(); d["items"]=items;
            string tmp=LaunchPath+".tmp";
            File.WriteAllText(tmp,J.Serialize(d),new UTF8Encoding(false));
            // File.Replace swaps the new file in over the old one; a first save has nothing to
            // replace, so it moves the temp file into place.
            if(File.Exists(LaunchPath))File.Replace(tmp,LaunchPath,null);
            else File.Move(tmp,LaunchPath);
        }
    }
    // Null when raw is not a list; otherwise at most 60 checked buttons with unique ids.
    static List<object> LaunchClean(object raw){
        // Anything that is not a list returns null, which /api/launch/save reports as a 400;
        // single entries that are not objects are skipped.
        var list=raw as ICollection;
        if(list==null)return null;
        var items=new List<object>();
        var ids=new HashSet<string>();
        foreach(object x in list){
            var m=x as Dictionary<string,object>; if(m==null)continue;
            // Names are cut to 60 characters and paths to 1000; entries without a name or a path
            // are dropped.
            string name=Cut(Arg(m,"name").Trim(),60), path=Cut(Arg(m,"path").Trim(),1000);
            if(name.Length==0||path.Length==0)continue;
            // Only letters, digits, underscore and hyphen survive. Example: id "my app!" becomes
            // "myapp".
            string id=Regex.Replace(Arg(m,"id"),"[^A-Za-z0-9_-]","");
            // An empty or repeated id gets 10 hex characters from a new GUID, so ids stay unique
            // on the board.
            if(id.Length==0||ids.Contains(id))id=Guid.NewGuid().ToString("N").Substring(0,10);
            ids.Add(id);
            bool admin=false;
            // Values that do not convert to a bool count as not admin.
            try{ admin=m.ContainsKey("admin")&&m["admin"]!=null&&Convert.ToBoolean(m["admin"]); }catch{}
            var it=new Dictionary<string,object>();
            it["id"]=id; it["name"]=name; it["path"]=path;
            it["args"]=Cut(Arg(m,"args"),2000);
            it["dir"]=Cut(Arg(m,"dir").Trim(),1000);
            it["admin"]=admin;
            items.Add(it);
            // Stops at 60 buttons; any further entries are dropped.
            if(items.Count>=60)break;
        }
        return items;
    }
    static string LaunchOpen(Dictionary<string,object> it){
        string name=Arg(it,"name");
        // Environment variables are expanded and surrounding quotes removed, so a path pasted with
        // quotes still works.
        string path=Environment.ExpandEnvironmentVariables(Arg(it,"path")).Trim().Trim('"');
        string args=Environment.ExpandEnvironmentVariables(Arg(it,"args"));
        string dir=Environment.ExpandEnvironmentVariables(Arg(it,"dir")).Trim().Trim('"');
        bool admin=false;
        try{ admin=it.ContainsKey("admin")&&Convert.ToBoolean(it["admin"]); }catch{}
        if(path.Length==0)return "ERROR: no program is set for "+name+".";
        var psi=new ProcessStartInfo(path,args);
        // Shell execute opens shortcuts and documents as well as programs, and is needed for the
        // runas verb.
        psi.UseShellExecute=true;
        // A working folder that does not exist is ignored instead of making the start fail.
        if(dir.Length>0&&Directory.Exists(dir))psi.WorkingDirectory=dir;
        if(admin)psi.Verb="runas";
        try{ Process.Start(psi); }
        catch(Win32Exception wex){
            // Native code 1223 is what Windows reports when the elevation prompt is declined.
            if(wex.NativeErrorCode==1223)return "Cancelled: Windows asked for administrator permission for "+name+" and it was not given.";
            return "ERROR: could not open "+name+" ("+wex.Message+").";
        }
        catch(Exception ex){ return "ERROR: could not open "+name+" ("+ex.Message+")."; }
        return "Opened "+name+(admin?" as administrator (approve the Windows permission box if it shows).":".");
    }
    // Exact name first (any case), then the first button whose name contains it.
    static string LaunchByName(string want){
        // Empty or "?" lists the buttons instead of opening one.
        want=(want??"").Trim();
        var items=LaunchLoad();
        var names=new List<string>();
        foreach(object x in items)names.Add(Arg((Dictionary<string,object>)x,"name"));
        string all=names.Count>0?string.Join(", ",names.ToArray()):"(none - the owner adds them in the Launch tab)";
        if(want.Length==0||want=="?")return "Buttons on the Launch board: "+all;
        Dictionary<string,object> hit=null;
        // An exact match wins over a partial one. Example: "powershell" matches "PowerShell
        // (Admin)" only in the second, contains-style pass, unless a button is named exactly
        // "PowerShell".
        foreach(object x in items){ var m=(Dictionary<string,object>)x; if(string.Equals(Arg(m,"name"),want,StringComparison.OrdinalIgnoreCase)){hit=m;break;} }
        if(hit==null) foreach(object x in items){ var m=(Dictionary<string,object>)x; if(Arg(m,"name").IndexOf(want,StringComparison.OrdinalIgnoreCase)>=0){hit=m;break;} }
        if(hit==null)return "No button named '"+want+"' on the Launch board. Buttons: "+all+". Ask the owner to add it in the Launch tab.";
        return LaunchOpen(hit);
    }
    // Start-menu shortcuts (all users + this user) for the Launch tab's picker.
    static List<object> LaunchApps(){
        // Names are compared ignoring case, so the same shortcut name in both Start menus appears
        // once.
        var found=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // The all-users Start menu comes first, so its shortcut is the one kept when a name
        // repeats.
        string[] roots={Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)};
        foreach(string r in roots){
            try{
                if(string.IsNullOrEmpty(r)||!Directory.Exists(r))continue;
                foreach(string f in Directory.GetFiles(r,"*.lnk",SearchOption.AllDirectories)){
                    string n=Path.GetFileNameWithoutExtension(f);
                    // Shortcuts whose name contains "uninstall" are left out of the picker.
                    if(n.IndexOf("uninstall",StringComparison.OrdinalIgnoreCase)>=0)continue;
                    if(!found.ContainsKey(n))found[n]=f;
                    // Stops scanning the current folder once 800 names are collected.
                    if(found.Count>=800)break;
                }
            }catch{}
        }
        var keys=new List<string>(found.Keys);
        // The picker gets names sorted alphabetically, ignoring case, each with the full .lnk
        // path.
        keys.Sort(StringComparer.OrdinalIgnoreCase);
        var apps=new List<object>();
        foreach(string k in keys){ var d=new Dictionary<string,object>(); d["name"]=k; d["path"]=found[k]; apps.Add(d); }
        return apps;
    }

    // ---------- speaking ----------
    static bool SpeakOn(){ lock(L){ try{ return !Cfg.ContainsKey("speak")||Convert.ToBoolean(Cfg["speak"]); }catch{ return true; } } }
    /// <summary>
    /// Reported to the page as faceMuted; a read error counts as not muted.
    /// </summary>
    static bool FaceMuted(){ try{ return File.Exists(SayMuteFlag); }catch{ return false; } }
    static void SpeakLog(string s){
        try{
            string f=Path.Combine(DataDir,"speak.log");
            // Once the log passes 256 KiB it is copied to speak.log.old and deleted, so the next
            // line starts a fresh file.
            if(File.Exists(f)&&new FileInfo(f).Length>262144)File.Copy(f,f+".old",true);
            if(File.Exists(f)&&new FileInfo(f).Length>262144)File.Delete(f);
            File.AppendAllText(f,DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ")+s+"\r\n",new UTF8Encoding(false));
        }catch{}
    }
    // Markdown, code, links and emoji out; one line of sentences, at most ~1400 characters.
    static string Speakable(string s){
        // Strips formatting in a fixed order: fenced code and think blocks first, so nothing
        // inside them survives into later steps.
        if(string.IsNullOrEmpty(s))return "";
        var ml=RegexOptions.Multiline;
        // An unclosed fence or think tag removes everything to the end of the text.
        s=Regex.Replace(s,"```[\\s\\S]*?(```|$)"," ");
        s=Regex.Replace(s,"<think>[\\s\\S]*?(</think>|$)"," ");
        // Images and links keep only their label text; bare web addresses are read as "a link".
        s=Regex.Replace(s,"!\\[([^\\]]*)\\]\\([^)]*\\)","$1");
        s=Regex.Replace(s,"\\[([^\\]]+)\\]\\([^)]*\\)","$1");
        s=Regex.Replace(s,"https?://\\S+","a link");
        s=Regex.Replace(s,"`([^`\\n]*)`","$1");
        // Removes markdown table separator rows; the pipe characters in other rows become spaces
        // further down.
        s=Regex.Replace(s,"^\\s*\\|?[\\s:|-]*-{3,}[\\s:|-]*$","",ml);
        s=Regex.Replace(s,"^\\s{0,3}#{1,6}\\s*","",ml);
        s=Regex.Replace(s,"^\\s*>\\s?","",ml);
        // List markers such as "- ", "* " and "1. " are removed at line starts.
        s=Regex.Replace(s,"^\\s*([-*+]|\\d+[.)])\\s+","",ml);
        s=s.Replace("|"," ");
        s=Regex.Replace(s,"(\\*\\*|__|~~|\\*)","");
        // Underscore emphasis is removed only when the underscores are not inside a word, so
        // snake_case names stay as written.
        s=Regex.Replace(s,"(?<![A-Za-z0-9])_([^_\\n]+)_(?![A-Za-z0-9])","$1");
        // Removes surrogate halves (most emoji), common symbol and dingbat characters, and the
        // emoji variation selector.
        s=Regex.Replace(s,"[\\uD800-\\uDFFF\\u2600-\\u27BF\\uFE0F]","");
        s=Regex.Replace(s,"\\bQin\\b","Quinn");   // said the way it sounds
        var sb=new StringBuilder();
        // Each non-empty line is collapsed to single spaces and joined with a space. Example:
        // "**Hi** [docs](x)\n- item" becomes "Hi docs. item." because lines without closing
        // punctuation get a period.
        foreach(string line in s.Split('\n')){
            string t=Regex.Replace(line,"\\s+"," ").Trim();
            if(t.Length==0)continue;
            if(sb.Length>0)sb.Append(' ');
            sb.Append(t);
            if(".!?:;,".IndexOf(t[t.Length-1])<0)sb.Append('.');
        }
        string r=sb.ToString().Trim();
        if(r.Length>1400){
            // Cuts at the last ". ", "! " or "? " that starts at or before index 1400; if that
            // sentence end lies past index 200 the text ends there, otherwise it is cut hard at
            // 1400 characters.
            int end=Math.Max(r.LastIndexOf(". ",1400),Math.Max(r.LastIndexOf("! ",1400),r.LastIndexOf("? ",1400)));
            r=end>200?r.Substring(0,end+1):r.Substring(0,1400);
        }
        return r;
    }
    // Hands the reply to the face's say endpoint (loopback, keyed), one at a time.
    static void SpeakAsync(string reply){
        // The speaker setting and stripping are checked on the caller's thread; the network work
        // runs on the thread pool so the run thread is not held.
        if(!SpeakOn()){ SpeakLog("skipped: speaker off in Qin"); return; }
        string text=Speakable(reply);
        if(text.Length==0){ SpeakLog("skipped: nothing speakable after stripping"); return; }
        ThreadPool.QueueUserWorkItem(_=>{
            // SpeakLock keeps one say request at a time, so a new reply waits until the previous
            // request has been answered.
            lock(SpeakLock){
                try{
                    bool muted=FaceMuted();
                    string key="";
                    try{
                        var g=J.DeserializeObject(File.ReadAllText(FaceGateCfg)) as Dictionary<string,object>;
                        if(g!=null&&g.ContainsKey("token")&&g["token"]!=null)key=g["token"].ToString();
                    }catch{}
                    // No key in face-gate.json means no request is made; the reason is logged.
                    if(key.Length==0){ SpeakLog("skipped: no face key in "+FaceGateCfg); return; }
                    var body=Encoding.UTF8.GetBytes(J.Serialize(new Dictionary<string,object>{{"who","quinn"},{"text",text}}));
                    var u=new Uri(SayUrl);
                    // The request is written by hand over a raw TCP socket: headers carry the say
                    // key and exact Content-Length, and Connection: close lets the reply be read
                    // to the end of the stream.
                    using(var tc=new TcpClient()){
                        tc.SendTimeout=15000; tc.ReceiveTimeout=150000;
                        tc.Connect(IPAddress.Loopback,u.Port);
                        // The local port is logged so each say request can be matched with the
                        // face side's logs.
                        int localPort=((IPEndPoint)tc.Client.LocalEndPoint).Port;
                        var ns=tc.GetStream();
                        string head="POST "+u.AbsolutePath+" HTTP/1.1\r\nHost: 127.0.0.1:"+u.Port+"\r\nContent-Type: application/json; charset=utf-8\r\nX-Face-Key: "+key+"\r\nContent-Length: "+body.Length+"\r\nConnection: close\r\n\r\n";
                        var hb=Encoding.ASCII.GetBytes(head);
                        ns.Write(hb,0,hb.Length);
                        ns.Write(body,0,body.Length);
                        ns.Flush();
                        string resp;
                        // Reads until the server closes the connection; the receive timeout bounds
                        // this at 150 s.
                        using(var sr=new StreamReader(ns,Encoding.UTF8))resp=sr.ReadToEnd();
                        // Only the status line and the first 200 characters of the body go to the
                        // log.
                        string status=resp.Length>0?resp.Split('\n')[0].Trim():"(no answer)";
                        int split=resp.IndexOf("\r\n\r\n");
                        string rbody=split>=0?resp.Substring(split+4):"";
                        SpeakLog("sent "+text.Length+" chars as quinn"+(muted?" (face muted)":"")+" from 127.0.0.1:"+localPort+" -> "+status+" "+Cut(rbody.Replace("\r"," ").Replace("\n"," "),200));
                    }
                }catch(Exception ex){ SpeakLog("failed: "+ex.GetType().Name+" "+ex.Message); }
            }
        });
    }

    // ---------- voice channel caller check ----------
    // PID of the process on this PC whose TCP connection from clientPort goes to our port.
    static int ClientPid(int clientPort){
        // The first call with a null buffer only reports the needed size; the loop then allocates
        // with 4096 bytes of headroom for connections opened in between.
        int size=0;
        GetExtendedTcpTable(IntPtr.Zero,ref size,false,2,5,0);   // AF_INET, TCP_TABLE_OWNER_PID_ALL
        for(int tries=0;tries<3;tries++){
            size+=4096;
            IntPtr buf=Marshal.AllocHGlobal(size);
            try{
                // A non-zero result (for example, the table grew again) retries with size raised
                // by another 4096 bytes, up to three tries.
                if(GetExtendedTcpTable(buf,ref size,false,2,5,0)!=0)continue;
                // The table starts with a 4-byte row count, followed by 24-byte rows: state, local
                // address, local port, remote address, remote port and owning PID, each 4 bytes.
                int rows=Marshal.ReadInt32(buf);
                for(int i=0;i<rows;i++){
                    IntPtr row=new IntPtr(buf.ToInt64()+4+i*24);
                    int local=Marshal.ReadInt32(row,8), remote=Marshal.ReadInt32(row,16);
                    // Ports are stored in network byte order in the low 16 bits. Example: port
                    // 4760 is 0x1298, read as 0x9812; swapping the two low bytes gives 0x1298
                    // again.
                    local=(local&255)<<8|local>>8&255;
                    remote=(remote&255)<<8|remote>>8&255;
                    // Matches the caller's side of a connection into this server: its local port
                    // is the client port seen by HttpListener and its remote port is Port.
                    if(local==clientPort&&remote==Port)return Marshal.ReadInt32(row,20);
                }
                // Rows read but no match means the caller was not found; the method reports 0 in
                // that case and after three failed tries.
                return 0;
            }finally{ Marshal.FreeHGlobal(buf); }
        }
        return 0;
    }
    /// <summary>
    /// Asks WMI for the process's command line; a missing process, a null value or any WMI error
    /// returns "".
    /// </summary>
    static string CommandLineOf(int pid){
        try{
            using(var q=new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId="+pid))
                foreach(ManagementObject o in q.Get()){ object cl=o["CommandLine"]; return cl==null?"":cl.ToString(); }
        }catch{}
        return "";
    }
    // Null when the caller is the face router on this PC with the right voice key; otherwise why not.
    static string VoiceCallerProblem(HttpListenerContext c){
        // Checks run in a fixed order and the first failure is returned: loopback address, no
        // browser headers, a voice key on disk, the header matching it, then the owning process's
        // command line.
        var ep=c.Request.RemoteEndPoint;
        if(ep==null||!IPAddress.Loopback.Equals(ep.Address))return "not from 127.0.0.1";
        // Browsers send Origin or Sec-Fetch-Site on cross-site requests, so either header being
        // present rejects the call.
        if(!string.IsNullOrEmpty(c.Request.Headers["Origin"])||!string.IsNullOrEmpty(c.Request.Headers["Sec-Fetch-Site"]))return "browser requests not allowed";
        string key="";
        try{ key=File.ReadAllText(VoiceKeyFile).Trim(); }catch{}
        if(key.Length<32)return "no voice key on this PC";
        if(!SameSecret(c.Request.Headers["X-Qin-Voice"],key))return "wrong voice key";
        // The remote endpoint's port is the caller's local port, which ClientPid maps to a
        // process.
        int pid=ClientPid(ep.Port);
        if(pid<=0)return "caller process not found";
        // Quotes are removed and the text lower-cased so a quoted or differently cased script path
        // still matches the VoiceCaller suffix.
        string cl=CommandLineOf(pid).Replace("\"","").Trim().ToLowerInvariant();
        if(!cl.EndsWith(VoiceCaller))return "caller is not the face router (pid "+pid+")";
        return null;
    }

    // ---------- runs ----------
    static bool StartRun(string text,string from){ return StartRun(text,from,false); }
    /// <summary>
    /// The shorter overloads default to not typed in the window and not voice.
    /// </summary>
    static bool StartRun(string text,string from,bool typedInWindow){ return StartRun(text,from,typedInWindow,false); }
    static bool StartRun(string text,string from,bool typedInWindow,bool voice){
        // The Busy check and the append of the user message happen under one lock, so two requests
        // cannot both start a run.
        lock(L){
            if(Busy)return false;
            Busy=true; StopFlag=false; LastReply="";
            RunTyped=typedInWindow; RunVoice=voice;
            History.Add(Msg("user",text));
        }
        // A from value of "ai" logs the message as kind "ai"; anything else, including empty, logs
        // as "user".
        Ev(from=="ai"?"ai":"user",text);
        // The run thread is a background thread, so it does not keep the process alive on exit.
        new Thread(RunLoop){IsBackground=true}.Start();
        return true;
    }
    /// <summary>
    /// Each step calls the model once; a reply with tool calls runs them all and loops, and a reply
    /// without tool calls ends the run.
    /// </summary>
    static void RunLoop(){
        try{
            try{
                // maxSteps counts model calls, including those retried after a cut-off tool call.
                int max=(int)D("maxSteps",40), step=0, cutOffs=0;
                for(;step<max;step++){
                    if(StopFlag){ Ev("info","Stopped."); break; }
                    Dictionary<string,object> msg;
                    try{ msg=CallModel(); }
                    catch(ToolArgsError){
                        // After more than three cut-off tool calls in one run it gives up; before
                        // that it adds a user message asking for smaller pieces and calls again.
                        cutOffs++;
                        if(cutOffs>3){ Ev("error","A tool call kept coming out too big to run - its text got cut off before it finished. Stopped. Ask for it in smaller pieces (for a big file, have it written in parts)."); break; }
                        Ev("info","That tool call was too big and got cut off; asking it to do the job in smaller pieces.");
                        lock(L)History.Add(Msg("user","Your last tool call was too large and its text was cut off, so it could not run. Do the job in smaller pieces: keep each tool call's text under about 3000 characters. To make a large file, append to it in several steps with run_powershell (Add-Content), not one giant write_file."));
                        continue;
                    }
                    string content=msg.ContainsKey("content")&&msg["content"]!=null?msg["content"].ToString():"";
                    var calls=msg.ContainsKey("tool_calls")?msg["tool_calls"] as ICollection:null;
                    var am=Msg("assistant",content);
                    // The tool_calls array is kept on the assistant message, so the following tool
                    // messages match it in the next request.
                    if(calls!=null&&calls.Count>0)am["tool_calls"]=calls;
                    lock(L)History.Add(am);
                    // Every non-blank assistant text is logged as "say" and becomes LastReply,
                    // including text that comes with tool calls.
                    if(content.Trim().Length>0){ lock(L)LastReply=content; Ev("say",content); }
                    if(calls==null||calls.Count==0){
                        // Spoken only for the final reply, only when not stopped, and only for
                        // runs marked typed or voice.
                        bool aloud; lock(L)aloud=RunTyped||RunVoice;
                        if(aloud&&!StopFlag&&content.Trim().Length>0)SpeakAsync(content);
                        break;
                    }
                    foreach(object c in calls){
                        var call=(Dictionary<string,object>)c;
                        var fn=(Dictionary<string,object>)call["function"];
                        string name=fn["name"].ToString();
                        string argText=fn.ContainsKey("arguments")&&fn["arguments"]!=null?fn["arguments"].ToString():"{}";
                        Dictionary<string,object> args=null;
                        // The arguments may already be an object or may be a JSON string; a string
                        // that fails to parse leaves args null, and the model is told the JSON was
                        // invalid.
                        try{ args=fn["arguments"] as Dictionary<string,object> ?? J.DeserializeObject(argText) as Dictionary<string,object>; }catch{}
                        // Only the key argument of each tool is shown in the event log: the
                        // command, button name, filter or path.
                        string shown=name=="run_powershell"?Arg(args,"command"):name=="open_program"?Arg(args,"name"):name=="list_logins"?Arg(args,"filter"):Arg(args,"path");
                        string output;
                        // After Stop, remaining calls are not run, but each still gets a tool
                        // message so every tool_call_id in History has an answer.
                        if(StopFlag)output="Not run: the owner pressed Stop.";
                        else{
                            Ev("tool",name+":  "+Cut(shown,1500));
                            output=args==null?"ERROR: the tool arguments were not valid JSON.":RunTool(name,args);
                            Ev("out",Cut(output,3000));
                        }
                        var tm=Msg("tool",output);
                        // The id ties this output to its call; a missing id is stored as "".
                        tm["tool_call_id"]=call.ContainsKey("id")&&call["id"]!=null?call["id"].ToString():"";
                        lock(L)History.Add(tm);
                    }
                }
                // Reaching maxSteps only logs a note; History keeps everything, so "keep going"
                // continues from there.
                if(step>=max)Ev("info","Stopped at the step limit ("+max+"). Say 'keep going' to continue, or raise it in Settings.");
            }catch(Exception ex){
                // Any exception after Stop, including the aborted model request, is logged as
                // "Stopped." instead of an error.
                if(StopFlag)Ev("info","Stopped.");
                else Ev("error",ex.Message);
            }
        }finally{
            // Runs on every exit path, so Busy is always released and the state saved even after
            // an exception.
            lock(L){ Busy=false; CurReq=null; CurProc=null; }
            SaveState();
        }
    }
    static void StopRun(){
        HttpWebRequest r; Process p;
        // The request and process are read under L but aborted and killed outside it, so a slow
        // Abort or Kill never holds the lock.
        lock(L){ StopFlag=true; r=CurReq; p=CurProc; }
        try{ if(r!=null)r.Abort(); }catch{}
        try{ if(p!=null)p.Kill(); }catch{}
    }
    static void HealthLoop(){
        while(true){
            bool up=false;
            try{
                // A 200 from /v1/models within 2.5 s counts as up; any error or other status
                // counts as down, checked every 4 s.
                var r=(HttpWebRequest)WebRequest.Create(S("endpoint").TrimEnd('/')+"/v1/models");
                r.Timeout=2500; r.Proxy=null;
                using(var resp=(HttpWebResponse)r.GetResponse())up=resp.StatusCode==HttpStatusCode.OK;
            }catch{}
            ModelUp=up;
            Thread.Sleep(4000);
        }
    }
    static bool ModelPortOpen(){
        try{
            // Checks only that something accepts a TCP connection on the endpoint's host and port
            // within 1.5 s.
            var u=new Uri(S("endpoint"));
            using(var tc=new TcpClient()){
                var ar=tc.BeginConnect(u.Host,u.Port,null,null);
                if(!ar.AsyncWaitHandle.WaitOne(1500))return false;
                tc.EndConnect(ar);
                return tc.Connected;
            }
        }catch{ return false; }
    }
    static string StartModel(){
        // A server already listening is reused, so pressing Start Model twice does not start a
        // second one.
        if(ModelPortOpen()){
            int port=0;
            try{ port=new Uri(S("endpoint")).Port; }catch{}
            string m="The model server is already running on port "+port+" - using it, not starting another.";
            Ev("info",m);
            return m;
        }
        string cmd=S("startCommand");
        if(cmd.Trim().Length==0)return "No start command set (Settings).";
        // The start command runs through cmd /c without a window and is not waited on, so a later
        // check shows whether it came up.
        Process.Start(new ProcessStartInfo("cmd.exe","/c "+cmd){ UseShellExecute=false, CreateNoWindow=true });
        return "Starting the model. First load takes up to a minute.";
    }

    // ---------- self-update ----------
    static bool IsLocalUrl(string u){
        Uri x;
        return u!=null && Uri.TryCreate(u,UriKind.Absolute,out x) && x.Scheme=="http" && (x.Host=="127.0.0.1"||x.Host=="localhost");
    }
    // Test feed on this PC, only with the dev switch on.
    static bool DevFeed(){
        // The dev feed needs both the switch set to "1" and a local feed address; otherwise the
        // fixed feed is used.
        return Environment.GetEnvironmentVariable("NORLAFEN_UPDATE_DEV")=="1" && IsLocalUrl(Environment.GetEnvironmentVariable("NORLAFEN_UPDATE_FEED"));
    }
    static string Feed(){ return DevFeed()?Environment.GetEnvironmentVariable("NORLAFEN_UPDATE_FEED"):FeedUrl; }
    static bool UrlAllowed(string u){
        Uri x;
        if(u==null||!Uri.TryCreate(u,UriKind.Absolute,out x))return false;
        // Outside dev mode an installer address must be https on UpdHost, compared ignoring case.
        if(x.Scheme=="https"&&string.Equals(x.Host,UpdHost,StringComparison.OrdinalIgnoreCase))return true;
        return DevFeed()&&IsLocalUrl(u);
    }
    // Compares dotted versions; a "-suffix" (pre-release) sorts below the same version without one.
    static int CmpVer(string a,string b){
        // Empty sorts below anything. NewestSetup relies on this: CmpVer(v, null) is 1, so the
        // first valid file becomes the best so far.
        if(string.IsNullOrEmpty(a))return string.IsNullOrEmpty(b)?0:-1;
        if(string.IsNullOrEmpty(b))return 1;
        a=a.Trim().TrimStart('v','V'); b=b.Trim().TrimStart('v','V');
        int da=a.IndexOf('-'), db=b.IndexOf('-');
        // Only the part before the first hyphen is compared numerically; parts that do not parse
        // count as 0, and missing parts as 0.
        string[] pa=(da>=0?a.Substring(0,da):a).Split('.'), pb=(db>=0?b.Substring(0,db):b).Split('.');
        for(int i=0;i<Math.Max(pa.Length,pb.Length);i++){
            long x=0,y=0;
            if(i<pa.Length)long.TryParse(pa[i],out x);
            if(i<pb.Length)long.TryParse(pb[i],out y);
            // Example: "1.2" against "1.10" compares 2 with 10 and returns -1, and "1.0" equals
            // "1".
            if(x!=y)return x>=y?1:-1;
        }
        // When the numbers tie, the one without a suffix is higher: "1.0-beta" against "1.0"
        // returns -1.
        if((da>=0)!=(db>=0))return da<0?1:-1;
        return 0;
    }
    static HttpWebRequest UpdReq(string url,int ms){
        // Adds TLS 1.2 to the allowed protocols for the https feed; errors are ignored.
        try{ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;}catch{}
        var r=(HttpWebRequest)WebRequest.Create(url);
        r.Method="GET"; r.UserAgent="Qin/"+Version+" (Windows)"; r.Timeout=ms; r.ReadWriteTimeout=ms;
        // Redirects are not followed, so a 3xx answer is just a non-200 status, which both callers
        // treat as failure.
        r.AllowAutoRedirect=false; r.KeepAlive=false; r.CookieContainer=null;
        return r;
    }
    // Newest Qin-Setup-<digits.dots>.exe in the update folder: the offline fallback,
    // for when the web check fails.
    static string NewestSetup(out string ver){
        // Returns null with ver null when no folder is set, it does not exist, nothing matches, or
        // listing fails.
        ver=null;
        string dir=Environment.ExpandEnvironmentVariables(S("updateDir")).Trim();
        if(dir.Length==0)return null;
        try{
            if(!Directory.Exists(dir))return null;
            string best=null,bestVer=null;
            foreach(string f in Directory.GetFiles(dir,"Qin-Setup-*.exe")){
                // The version is the file name after "Qin-Setup-".
                string v=Path.GetFileNameWithoutExtension(f).Substring("Qin-Setup-".Length);
                // Only one to four dot-separated numbers are accepted, so names with suffixes or
                // other text are skipped.
                if(!Regex.IsMatch(v,@"^\d+(\.\d+){0,3}$"))continue;
                if(CmpVer(v,bestVer)>0){bestVer=v;best=f;}
            }
            ver=bestVer;
            return best;
        }catch{return null;}
    }
    /// <summary>
    /// Missing key gives def; a value that does not convert to a bool also gives def.
    /// </summary>
    static bool CfgBool(string k,bool def){lock(L){try{return !Cfg.ContainsKey(k)?def:Convert.ToBoolean(Cfg[k]);}catch{return def;}}}

    // Returns "available", "uptodate" or "offline". Leaves UpdVer/UpdPath/etc set only when there is
    // something newer; a fresh check that finds nothing clears any earlier offer.
    static string CheckUpdate(bool manual){
        // A failure anywhere in the web check, including a bad feed entry, falls through to the
        // folder check below.
        try{
            string raw;
            using(var resp=(HttpWebResponse)UpdReq(Feed(),8000).GetResponse())
            using(var s=new StreamReader(resp.GetResponseStream(),Encoding.UTF8)){
                if(resp.StatusCode!=HttpStatusCode.OK)throw new Exception("HTTP "+(int)resp.StatusCode);
                raw=s.ReadToEnd();
            }
            var d=J.DeserializeObject(raw) as Dictionary<string,object>;
            if(d==null)throw new Exception("not JSON");
            string ver=Arg(d,"version").Trim();
            string url=Arg(d,"url").Trim();
            string sha=Arg(d,"sha256").Trim().ToLowerInvariant();
            long size=0; long.TryParse(Arg(d,"size"),out size);
            // The version must be one to four numbers with an optional suffix, for example "0.2.0"
            // or "0.2.0-rc.1".
            if(!Regex.IsMatch(ver,@"^\d+(\.\d+){0,3}(-[A-Za-z0-9.]+)?$"))throw new Exception("no version");
            // Not newer than the running version clears any earlier offer and reports up to date
            // without looking at the folder.
            if(CmpVer(ver,Version)<=0){
                lock(L){UpdVer="";UpdPath="";UpdFrom="";UpdPrompt=false;}
                return "uptodate";
            }
            // A newer version with an address outside UrlAllowed, a hash that is not 64 hex
            // characters, or a size of 0 or less counts as a failed check, so the folder fallback
            // can still apply.
            if(!UrlAllowed(url) || !Regex.IsMatch(sha,"^[0-9a-f]{64}$") || size<=0)throw new Exception("bad feed entry");
            // Notes are cut to their first 500 characters.
            string notes=Arg(d,"notes"); if(notes.Length>500)notes=notes.Substring(0,500);
            lock(L){
                UpdVer=ver; UpdPath=""; UpdUrl=url; UpdSha=sha; UpdSize=size; UpdFrom="web"; UpdNotes=notes;
                UpdSilent=Arg(d,"silent_args").Trim();
                // A manual check always prompts; the startup check stays quiet only for the
                // version the owner chose to skip.
                UpdPrompt = manual || S("skipVersion")!=ver;
            }
            return "available";
        }catch{ }
        // Web feed unreachable or unusable: fall back to a setup exe in the update folder.
        string folderVer;
        string setup=NewestSetup(out folderVer);
        // Only a folder installer newer than the running version is offered.
        if(setup!=null && CmpVer(folderVer,Version)>0){
            lock(L){
                UpdVer=folderVer; UpdPath=setup; UpdUrl=""; UpdSha=""; UpdSize=0; UpdFrom="folder";
                UpdSilent=""; UpdNotes="Found in the update folder on this PC (the web check could not be reached).";
                UpdPrompt = manual || S("skipVersion")!=folderVer;
            }
            return "available";
        }
        // Nothing newer on the web or in the folder: the offer is cleared and "offline" is
        // reported.
        lock(L){UpdVer="";UpdPath="";UpdFrom="";UpdPrompt=false;}
        return "offline";
    }

    // Once, a few seconds after the app comes up, so the check never slows launching.
    static void StartupUpdateCheck(){
        // The 3 s delay and the separate thread keep the network call off startup; autoUpdate
        // false skips the check entirely.
        Thread.Sleep(3000);
        if(!CfgBool("autoUpdate",true))return;
        CheckUpdate(false);
    }

    /// <summary>
    /// Reads the whole file through SHA-256 and returns 64 lower-case hex characters, the form the
    /// feed hash is compared in.
    /// </summary>
    static string Sha256File(string f){ using(var fs=File.OpenRead(f))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant(); }

    // Downloads the stored update (hash-checked against the feed), then runs the installer
    // once Qin has closed, and opens it again. Returns null when the installer was started.
    static string InstallUpdate(){
        // Takes a snapshot of the offer and Busy under L, so a check running at the same time
        // cannot change the values mid-install.
        string ver,from,url,sha,silent,path; long size;bool busy;
        lock(L){ver=UpdVer;from=UpdFrom;url=UpdUrl;sha=UpdSha;size=UpdSize;silent=UpdSilent;path=UpdPath;busy=Busy;}
        if(ver=="")return "There is no update to install.";
        // Refuses while a run is active, because installing closes the app.
        if(busy)return "Qin is still working on a job. Wait for it to finish, or press Stop, then install.";

        string setup;
        if(from=="web"){
            // The address is checked again here, so an offer stored by an earlier check still has
            // to pass UrlAllowed.
            if(!UrlAllowed(url))return "The update address is not on downloads.norlafengames.example over https, so it was not downloaded.";
            string dir=Path.Combine(Path.GetTempPath(),"NorlaFenUpdates",UpdSlug); Directory.CreateDirectory(dir);
            // Characters other than letters, digits, dot and hyphen are removed from the version
            // before it is used in the file name.
            setup=Path.Combine(dir,"Qin-Setup-"+Regex.Replace(ver,@"[^0-9A-Za-z.\-]","")+".exe");
            try{
                using(var resp=(HttpWebResponse)UpdReq(url,30000).GetResponse())
                using(var s=resp.GetResponseStream())
                using(var f=File.Create(setup)){
                    if(resp.StatusCode!=HttpStatusCode.OK)throw new Exception("the server answered "+(int)resp.StatusCode);
                    var buf=new byte[65536]; long total=0; int n;
                    // Writing stops before a chunk that would take the total past the expected
                    // size, so an oversized download ends up short and fails the size check below.
                    while((n=s.Read(buf,0,buf.Length))>0){ total+=n; if(total>size)break; f.Write(buf,0,n); }
                }
            }catch(Exception ex){ try{File.Delete(setup);}catch{}; return "Couldn't download the update: "+ex.Message; }
            // Size and then SHA-256 must match the feed exactly; on either mismatch the file is
            // deleted and nothing runs.
            long got=new FileInfo(setup).Length;
            if(got!=size){ try{File.Delete(setup);}catch{}; return "The download was the wrong size ("+got+" bytes, expected "+size+"), so it was not installed."; }
            if(Sha256File(setup)!=sha){ try{File.Delete(setup);}catch{}; return "The download did not match its SHA-256 fingerprint, so it was not installed."; }
        }else{
            setup=path;
            // The folder installer was found by an earlier check; it may have been removed since.
            if(string.IsNullOrEmpty(setup)||!File.Exists(setup))return "The installer is no longer in the update folder.";
            // Integrity only: a .sha256.txt next to the installer, if there is one, must match it.
            // No publisher-signature check.
            try{
                string shaFile=setup+".sha256.txt";
                if(File.Exists(shaFile)){
                    // The first 64-hex-character run in the text file is taken as the hash and
                    // compared ignoring case.
                    Match ms=Regex.Match(File.ReadAllText(shaFile),@"[0-9A-Fa-f]{64}");
                    // No hash file, no hex match, or a read error all let the folder installer
                    // through.
                    if(ms.Success && ms.Value.ToLowerInvariant()!=Sha256File(setup))
                        return "The installer in the update folder does not match its .sha256.txt, so it was not installed.";
                }
            }catch{}
        }

        // Silent switches from the feed are used only if every character is a letter, digit, space
        // or one of / = _ - .; otherwise the defaults are used.
        if(silent==""||!Regex.IsMatch(silent,@"^[A-Za-z0-9 /=_\-.]+$"))silent=DefaultSilent;
        string exe=Path.GetFileName(Assembly.GetExecutingAssembly().Location);
        string target=Path.Combine(AppDir,exe);
        string pid=Process.GetCurrentProcess().Id.ToString();
        // Lives in the same temp folder as downloads and is overwritten each time.
        string cmd=Path.Combine(Path.GetTempPath(),"NorlaFenUpdates",UpdSlug,"update-and-reopen.cmd");
        Directory.CreateDirectory(Path.GetDirectoryName(cmd));
        // The script waits until tasklist no longer shows this PID running this exe, runs the
        // installer with the silent switches, then starts this exe again from AppDir.
        File.WriteAllText(cmd,
            "@echo off\r\n"+
            "chcp 65001 >nul\r\n"+   // the lines below are UTF-8, so non-ASCII paths stay whole
            "set N=0\r\n"+
            ":wait\r\n"+
            "tasklist /FI \"PID eq "+pid+"\" /NH | find /I \""+exe+"\" >nul || goto go\r\n"+
            // Bounded wait (30 s): a reused PID must not leave the installer unstarted.
            "set /a N+=1\r\n"+
            "if %N% geq 30 goto go\r\n"+
            "timeout /t 1 /nobreak >nul\r\n"+
            "goto wait\r\n"+
            ":go\r\n"+
            "\""+setup+"\" "+silent+"\r\n"+
            "start \"\" \""+target+"\"\r\n",
            new UTF8Encoding(false));
        // The script runs hidden and is not waited on; /api/update then closes the app so the
        // script's wait loop can move on.
        Process.Start(new ProcessStartInfo("cmd.exe","/c \""+cmd+"\"") { UseShellExecute=true, WindowStyle=ProcessWindowStyle.Hidden });
        return null;
    }

    /// <summary>
    /// Shared reply shape for update requests; prompt is true only while an offer exists.
    /// </summary>
    static Dictionary<string,object> UpdObj(string result){
        var d=new Dictionary<string,object>();
        lock(L){
            d["ok"]=true; d["current"]=Version; d["latest"]=UpdVer; d["newer"]=UpdVer!="";
            d["notes"]=UpdNotes; d["from"]=UpdFrom; d["prompt"]=UpdPrompt&&UpdVer!="";
        }
        if(result!=null){
            d["result"]=result;
            // "available", "uptodate" and "offline" each map to a message for the page; other
            // values get the offline text.
            d["message"]=result=="available"?"Update available: Qin "+UpdVer+".":(result=="uptodate"?"You're up to date (v"+Version+").":"Couldn't check — are you online?");
        }
        return d;
    }

    // ---------- vault ----------
    static bool UnlockRunning()
    {
        // The vault holds this named mutex while it runs, so being able to open it means the vault
        // is up.
        try { using (Mutex.OpenExisting(@"Local\Unlock-QUARENEX-single-instance")) return true; }
        catch { return false; }
    }

    /// <summary>
    /// Candidates are tried in order and the first existing exe wins; null means no vault is
    /// installed.
    /// </summary>
    static string VaultExe()
    {
        string[] cand = {
            Path.Combine(AppDir,"Vault","QinVault.exe"),        // our build, own folder
            Path.Combine(AppDir,"Unlock","Unlock.exe"),         // beside Qin
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Unlock","Unlock.exe") // installer's default folder
        };
        foreach (var c in cand) if (File.Exists(c)) return c;
        return null;
    }

    // The vault's bridge on loopback takes a per-user token from its bridge-token.txt.
    static DateTime UnlockTried = DateTime.MinValue;

    /// <summary>
    /// Read fresh on every call so a token the vault writes later is picked up; a missing file or
    /// read error gives "".
    /// </summary>
    static string UnlockToken()
    {
        try
        {
            string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Unlock", "bridge-token.txt");
            if (File.Exists(f)) return File.ReadAllText(f).Trim();
        } catch { }
        return "";
    }

    // ---------- Vault watchdog ----------
    // Every 5 s: if the vault process is gone, start it (EnsureUnlock); if it is running but its
    // bridge stopped answering, kill and restart it. At most 5 restarts per 30 minutes, so a
    // vault that cannot stay up is not restarted in a loop.
    static void VaultWatchdog()
    {
        // lastAlive is the last time the vault answered or was started, wdRecent counts restarts
        // in the current 30-minute window and wdWindow is when that window began.
        DateTime lastAlive = DateTime.Now;
        int wdRecent = 0;
        DateTime wdWindow = DateTime.Now;
        while (true)
        {
            Thread.Sleep(5000);
            try
            {
                // A vault that is not running is just started (with EnsureUnlock's 20 s throttle);
                // this path does not count towards the restart limit.
                if (!UnlockRunning()) { lastAlive = DateTime.Now; EnsureUnlock(); continue; }
                // Responds = running AND bridge up AND not reporting itself stuck for over 300 s.
                int code; string body = UnlockCallRaw("/status", 4000, out code);
                bool responds = code == 200;
                if (responds)
                {
                    int stuck = 0;
                    // The stuck time is read from the status JSON with a regex; over 300 s counts
                    // as not answering even when the bridge returns 200.
                    var sm = Regex.Match(body ?? "", "\"stuck_s\":\\s*(\\d+)");
                    if (sm.Success) int.TryParse(sm.Groups[1].Value, out stuck);
                    if (stuck > 300) responds = false;
                }
                if (responds) { lastAlive = DateTime.Now; continue; }
                // Failures within 10 s of the last good answer or start are ignored, which covers
                // a vault still starting up.
                if ((DateTime.Now - lastAlive).TotalSeconds < 10) continue;   // starting up
                // After 30 minutes the counter resets, so at most five kill-and-restart cycles
                // happen per window.
                if ((DateTime.Now - wdWindow).TotalMinutes > 30) { wdWindow = DateTime.Now; wdRecent = 0; }
                if (wdRecent >= 5) continue;
                wdRecent++;
                VaultLog("vault helper not answering for " + (int)(DateTime.Now - lastAlive).TotalSeconds + " s; restarting it (" + wdRecent + ")");
                KillVault();
                // Clearing UnlockTried skips EnsureUnlock's 20 s throttle, so the restart right
                // after the kill is not refused.
                lock (L) { UnlockTried = DateTime.MinValue; }
                EnsureUnlock();
                // lastAlive is set 20 s into the future, so with the 10 s rule a new failure is
                // acted on only about 30 s after the restart.
                lastAlive = DateTime.Now.AddSeconds(20);               // grace to come up
            }
            catch { }
        }
    }

    static void VaultLog(string s)
    {
        try { File.AppendAllText(Path.Combine(DataDir, "vault-watchdog.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + Environment.NewLine); }
        catch { }
    }

    // One bridge GET; returns body, sets code, null on no answer/no token.
    static string UnlockCallRaw(string path, int timeoutMs, out int code)
    {
        // Unlike UnlockCall this never starts the vault and returns null on any failure; the
        // watchdog uses only the status code.
        code = 0;
        try
        {
            string token = UnlockToken();
            if (token.Length == 0) return null;
            var h = (HttpWebRequest)WebRequest.Create(UnlockBridge + path);
            h.Method = "GET";
            h.Headers["X-Unlock-Token"] = token;
            h.Timeout = timeoutMs; h.ReadWriteTimeout = timeoutMs; h.Proxy = null;
            using (var resp = (HttpWebResponse)h.GetResponse())
            {
                code = (int)resp.StatusCode;
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
            }
        }
        catch (WebException wex)
        {
            // An HTTP error still reports its status code; the response is disposed and no body is
            // returned.
            if (wex.Response != null) using (wex.Response) code = (int)((HttpWebResponse)wex.Response).StatusCode;
            return null;
        }
        catch { return null; }
    }

    // Only the vault's own exes.
    static void KillVault()
    {
        // Kills every process with either vault exe name and waits up to 3 s for each to exit.
        foreach (string name in new string[] { "QinVault", "Unlock" })
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
    }

    // Starts the vault quietly if it is not running. Returns true if it tried to start.
    static bool EnsureUnlock()
    {
        // Returns false when the vault is already running, no exe is found, it was tried within
        // the last 20 s, or starting throws.
        try
        {
            if (UnlockRunning()) return false;
            string exe = VaultExe();
            if (exe == null) return false;
            lock (L)
            {
                // The time check and update share one lock, so threads racing here start the vault
                // at most once per 20 s.
                if ((DateTime.Now - UnlockTried).TotalSeconds < 20) return false; // don't hammer it
                UnlockTried = DateTime.Now;
            }
            var psi = new ProcessStartInfo(exe);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            // Shell execute is off so this environment variable reaches the vault process.
            psi.EnvironmentVariables["UNLOCK_HIDDEN"] = "1";   // sitting-waiting window
            Process.Start(psi);
            return true;
        }
        catch { return false; }
    }

    // GET by default; post=true sends the given JSON. Sets code to the HTTP status.
    // Returns the response body - on an HTTP error the vault's JSON message still comes back.
    static string UnlockCall(string path, bool post, string json, out int code)
    {
        // Always sets a non-zero code on return: the HTTP status, 503 when the vault is absent or
        // not answering, or 500 on other errors.
        code = 0;
        string token = UnlockToken();
        if (token.Length == 0)
        {
            // No token yet: say so now instead of waiting for a timeout.
            code = 503;
            return EnsureUnlock()
                ? "{\"ok\":false,\"message\":\"Starting the vault. Give it a few seconds, then press Refresh.\"}"
                : "{\"ok\":false,\"message\":\"The vault has not been started yet.\"}";
        }
        try
        {
            var h = (HttpWebRequest)WebRequest.Create(UnlockBridge + path);
            h.Method = post ? "POST" : "GET";
            h.Headers["X-Unlock-Token"] = token;
            // 30 s bounds the whole call; the proxy is cleared so loopback traffic goes direct.
            h.Timeout = 30000; h.Proxy = null;
            if (post)
            {
                h.ContentType = "application/json";
                byte[] b = Encoding.UTF8.GetBytes(json ?? "{}");
                using (var s = h.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            using (var resp = (HttpWebResponse)h.GetResponse())
            {
                code = (int)resp.StatusCode;
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
            }
        }
        catch (WebException wex)
        {
            // Vault answered with an error and a JSON message - hand that message back.
            if (wex.Response != null) { code = (int)((HttpWebResponse)wex.Response).StatusCode; try { using (var sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd(); } catch { } }
            // No HTTP response at all means the bridge is not reachable, so a start is tried and
            // the owner is told to refresh.
            code = 503;
            return EnsureUnlock()
                ? "{\"ok\":false,\"message\":\"Restarting the vault. Give it a few seconds, then press Refresh.\"}"
                : "{\"ok\":false,\"message\":\"The vault is not answering. Qin restarts it by itself; press Refresh in a few seconds.\"}";
        }
        catch (Exception ex) { code = 500; return "{\"ok\":false,\"message\":\"" + ex.Message.Replace("\"", "'") + "\"}"; }
    }

    // ---------- helpers ----------
    static void Send(HttpListenerContext c,int code,string type,byte[] data){
        // Errors while sending, such as a client that already left, are swallowed.
        try{
            c.Response.StatusCode=code; c.Response.ContentType=type;
            // no-store keeps the browser from caching API answers and page files.
            c.Response.Headers["Cache-Control"]="no-store";
            c.Response.ContentLength64=data.Length;
            c.Response.OutputStream.Write(data,0,data.Length);
            c.Response.OutputStream.Close();
        }catch{}
    }
    static void Json(HttpListenerContext c,int code,object o){ Send(c,code,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(J.Serialize(o))); }
    /// <summary>
    /// Builds the common {ok, message} reply; a null message leaves the message key out.
    /// </summary>
    static Dictionary<string,object> Ok(bool ok,string msg){ var d=new Dictionary<string,object>{{"ok",ok}}; if(msg!=null)d["message"]=msg; return d; }

    /// <summary>
    /// Unknown extensions are served as binary octet-stream.
    /// </summary>
    static string Mime(string f){
        string e=Path.GetExtension(f).ToLowerInvariant();
        if(e==".html")return "text/html; charset=utf-8";
        if(e==".js")return "application/javascript; charset=utf-8";
        if(e==".css")return "text/css; charset=utf-8";
        if(e==".png")return "image/png";
        if(e==".ico")return "image/x-icon";
        if(e==".woff2")return "font/woff2";
        return "application/octet-stream";
    }

    // ---------- requests ----------
    static void Handle(object state){
        // Routing order matters: the UI token route comes before the API token check, UI files
        // need no token, GET routes come next, any other non-POST is 404, and POST routes come
        // last.
        var c=(HttpListenerContext)state;
        try{
            string path=c.Request.Url.AbsolutePath;
            bool post=c.Request.HttpMethod=="POST";
            // The tokens go only to a same-origin request from this PC (the Qin page itself).
            if(path=="/api/uitoken"&&!post){
                // IsLocal and a same-origin fetch header are both required, so only the app's own
                // page on this PC receives the tokens.
                if(!c.Request.IsLocal||c.Request.Headers["Sec-Fetch-Site"]!="same-origin"){Json(c,403,Ok(false,"not allowed"));return;}
                var dt=Ok(true,null); dt["token"]=Token; dt["window"]=WindowToken;
                Json(c,200,dt); return;
            }
            // Every /api/ route except /api/uitoken needs the token header; paths outside /api/
            // skip this check.
            if(path.StartsWith("/api/")&&!TokenOk(c.Request.Headers["X-Qin-Token"])){
                Json(c,403,Ok(false,"needs the header X-Qin-Token (the token is in %USERPROFILE%\\.quinn\\token.txt)")); return;
            }
            Dictionary<string,object> b=new Dictionary<string,object>();
            if(post){
                using(var s=new StreamReader(c.Request.InputStream,Encoding.UTF8)){
                    string body=s.ReadToEnd();
                    // A POST body that is empty or not a JSON object leaves b as an empty
                    // dictionary, so Arg returns "" for every key.
                    if(body.Trim().Length>0){ var d=J.DeserializeObject(body) as Dictionary<string,object>; if(d!=null)b=d; }
                }
            }
            // UI files
            if(path=="/"||path=="/index.html")path="/ui/index.html";
            if(path.StartsWith("/ui/")){
                string root=Path.GetFullPath(Path.Combine(AppDir,"ui"));
                // The resolved file must start with the ui folder's full path, so paths with ".."
                // that leave it are answered with 404.
                string file=Path.GetFullPath(Path.Combine(AppDir,path.TrimStart('/').Replace('/','\\')));
                if(!file.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!File.Exists(file)){Json(c,404,Ok(false,"not found"));return;}
                Send(c,200,Mime(file),File.ReadAllBytes(file)); return;
            }
            if(path=="/api/state"){
                // Returns events from index since onward. Example: 10 events and since=7 gives
                // events 7 to 9 and total 10; a negative or too large since, as after /api/new,
                // resends everything.
                int since=0; int.TryParse(c.Request.QueryString["since"],out since);
                var r=new Dictionary<string,object>();
                lock(L){ if(since<0||since>Events.Count)since=0; r["events"]=Events.GetRange(since,Events.Count-since); r["total"]=Events.Count; r["busy"]=Busy; r["epoch"]=Epoch; }
                r["name"]=S("name"); r["version"]=Version; r["modelUp"]=ModelUp; r["model"]=S("model");
                r["endpoint"]=S("endpoint"); r["access"]=S("access"); r["port"]=Port; r["speak"]=SpeakOn(); r["faceMuted"]=FaceMuted();
                r["faceReady"]=FaceReady();
                r["canStart"]=S("startCommand").Trim().Length>0;
                lock(L){ r["update"]=UpdVer; r["updNotes"]=UpdNotes; r["updPrompt"]=UpdPrompt && UpdVer!=""; r["updFrom"]=UpdFrom; }
                Json(c,200,r); return;
            }
            // Returns the whole settings dictionary as stored.
            if(path=="/api/settings" && !post){lock(L)Json(c,200,Cfg);return;}
            // These GET routes are relayed to the vault bridge with the /api/unlock prefix
            // removed, passing its status and JSON through.
            if((path=="/api/unlock/status" || path=="/api/unlock/list" || path=="/api/unlock/offers" || path=="/api/unlock/import-status") && !post){
                int uc; string ub=UnlockCall(path.Substring("/api/unlock".Length),false,null,out uc);
                // A code of 0 would be sent as 502.
                Send(c,uc==0?502:uc,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(ub)); return;
            }
            if(path=="/api/update" && !post){Json(c,200,UpdObj(null));return;}
            if(path=="/api/launch/list" && !post){ var ld=Ok(true,null); ld["items"]=LaunchLoad(); Json(c,200,ld); return; }
            if(path=="/api/launch/apps" && !post){ var ad=Ok(true,null); ad["apps"]=LaunchApps(); Json(c,200,ad); return; }
            // Everything after this point requires POST.
            if(!post){Json(c,404,Ok(false,"not found"));return;}

            if(path=="/api/send"){
                string t=Arg(b,"text").Trim();
                if(t.Length==0){Json(c,400,Ok(false,"empty message"));return;}
                // Only the window this Quinn opened counts, and only when it is in front:
                // the token lives in the PAGE, never in localStorage (a browser extension
                // can read storage but not a page's JS variables).
                bool typedInWindow=false;
                try{
                    // All four must hold: the window token matches, the request is same-origin
                    // from this app's localhost origin, and the Qin window is in front.
                    typedInWindow=SameSecret(c.Request.Headers["X-Qin-Window"],WindowToken)
                        && c.Request.Headers["Sec-Fetch-Site"]=="same-origin"
                        && c.Request.Headers["Origin"]==("http://localhost:"+Port)
                        && QinWindowInFront();
                }catch{}
                // A second message while a run is active is refused with 409 and is not queued.
                if(!StartRun(t,Arg(b,"from"),typedInWindow)){Json(c,409,Ok(false,"busy - still working on the last job"));return;}
                Json(c,200,Ok(true,null));return;
            }
            if(path=="/api/voice"){
                // Spoken questions from the face router: each is its own turn, and the reply is spoken.
                string why=VoiceCallerProblem(c);
                if(why!=null){ SpeakLog("voice: refused ("+why+")"); Json(c,403,Ok(false,"voice channel: "+why)); return; }
                string t=Arg(b,"text").Trim();
                if(t.Length==0){Json(c,400,Ok(false,"empty message"));return;}
                // Voice text is cut to 4000 characters and always starts a voice run whose reply
                // is spoken.
                if(t.Length>4000) t=t.Substring(0,4000);
                if(!StartRun(t,"user",false,true)){ SpeakLog("voice: busy, not taken"); Json(c,409,Ok(false,"busy - still working on the last job"));return;}
                SpeakLog("voice: took "+t.Length+" chars from the face router");
                Json(c,200,Ok(true,null));return;
            }
            if(path=="/api/ask"){
                // Same as /api/send, but answers in the same request (used by the --ask CLI).
                string t=Arg(b,"text").Trim();
                if(t.Length==0){Json(c,400,Ok(false,"empty message"));return;}
                // The message is logged as kind "ai" and the run is neither typed nor voice, so
                // its reply is not spoken.
                if(!StartRun(t,"ai")){Json(c,409,Ok(false,"busy - still working on the last job"));return;}
                // Holds this request until the run ends, checking every 300 s-fractions (0.3 s);
                // there is no limit on the server side, only the caller's timeout.
                while(true){ bool done; lock(L)done=!Busy; if(done)break; Thread.Sleep(300); }
                var d=Ok(true,null); lock(L)d["reply"]=LastReply; Json(c,200,d); return;
            }
            if(path=="/api/stop"){StopRun();Json(c,200,Ok(true,null));return;}
            if(path=="/api/launch/open"){
                string lid=Arg(b,"id");
                Dictionary<string,object> it=null;
                // Buttons are looked up by id in the freshly loaded board, so a button removed
                // since the page loaded gets a 404.
                foreach(var x in LaunchLoad()){var mm=(Dictionary<string,object>)x; if(Arg(mm,"id")==lid){it=mm;break;}}
                if(it==null){Json(c,404,Ok(false,"That button is not on the Launch board any more."));return;}
                string result=LaunchOpen(it);
                // ok is false when LaunchOpen's text starts with ERROR or Cancelled; the text is
                // returned as the message in both cases.
                Json(c,200,Ok(!result.StartsWith("ERROR") && !result.StartsWith("Cancelled"),result));return;
            }
            if(path=="/api/launch/save"){
                // The board is replaced as a whole with the cleaned list, and the cleaned items
                // are returned so the page shows the generated ids.
                var items=LaunchClean(b.ContainsKey("items")?b["items"]:null);
                if(items==null){Json(c,400,Ok(false,"items must be a list"));return;}
                LaunchSave(items);
                var d=Ok(true,null); d["items"]=items; Json(c,200,d); return;
            }
            // These POST routes relay the request body to the vault bridge at the same path
            // without the /api/unlock prefix.
            if(path=="/api/unlock/save-login" || path=="/api/unlock/save-info" || path=="/api/unlock/login" ||
               path=="/api/unlock/offer-accept" || path=="/api/unlock/offer-dismiss" ||
               path=="/api/unlock/import-bitwarden" || path=="/api/unlock/vault-ticket"){
                int uc; string ub=UnlockCall(path.Substring("/api/unlock".Length),true,J.Serialize(b),out uc);
                Send(c,uc==0?502:uc,"application/json; charset=utf-8",Encoding.UTF8.GetBytes(ub)); return;
            }
            // Clearing is refused during a run; Epoch goes up so the page can tell the log was
            // reset.
            if(path=="/api/new"){lock(L){ if(Busy){Json(c,409,Ok(false,"busy - press Stop first"));return;} History.Clear();Events.Clear(); Epoch++; }SaveState();Json(c,200,Ok(true,null));return;}
            if(path=="/api/settings"){
                lock(L){
                    // Only these string keys can be set; speak and skipVersion are changed by
                    // their own routes.
                    foreach(var k in new string[]{"name","endpoint","model","startCommand","access","workDir","systemPrompt","bodyPrompt","faceDir","updateDir"})
                        if(b.ContainsKey(k)&&b[k]!=null) Cfg[k]=b[k].ToString();
                    // autoUpdate is taken only when it arrives as a JSON boolean.
                    if(b.ContainsKey("autoUpdate")&&b["autoUpdate"] is bool) Cfg["autoUpdate"]=(bool)b["autoUpdate"];
                    // Numbers are parsed with the invariant culture, so "0.7" works on any locale;
                    // unparsable values keep the old setting.
                    foreach(var k in new string[]{"temperature","maxTokens","maxSteps"}) if(b.ContainsKey(k)&&b[k]!=null){ double d; if(double.TryParse(b[k].ToString(),NumberStyles.Float,CultureInfo.InvariantCulture,out d)) Cfg[k]=d; }
                    // access must end up "full" or "chat"; anything else becomes "full", and an
                    // empty name becomes "Qin".
                    if(S("access")!="full"&&S("access")!="chat") Cfg["access"]="full";
                    if(S("name").Trim().Length==0) Cfg["name"]="Qin";
                }
                SaveCfg();Json(c,200,Ok(true,null));return;
            }
            if(path=="/api/resetprompt"){lock(L)Cfg["systemPrompt"]=DefaultPrompt;SaveCfg();Json(c,200,Ok(true,null));return;}
            if(path=="/api/startmodel"){Json(c,200,Ok(true,StartModel()));return;}
            if(path=="/api/speak"){
                // A body without "on", or with a value that does not convert to a bool, turns the
                // speaker off.
                bool on=true; try{ on = b!=null && b.ContainsKey("on") && Convert.ToBoolean(b["on"]); }catch{ on=false; }
                lock(L){Cfg["speak"]=on;} SaveCfg();
                SpeakLog("speaker turned "+(on?"on":"off")+" in Qin");
                var d=Ok(true,null); d["speak"]=on; Json(c,200,d); return;
            }
            if(path=="/api/update"){
                // The action defaults to install when "what" is missing.
                string what=Arg(b,"what"); if(what=="")what="install";
                if(what=="check"){ var res=CheckUpdate(true); Json(c,200,UpdObj(res)); return; }
                if(what=="later"){ lock(L)UpdPrompt=false; Json(c,200,UpdObj(null)); return; }
                // skip stores the offered version so the startup check stops prompting for it; a
                // manual check still finds and prompts for it.
                if(what=="skip"){ string v; lock(L){v=UpdVer; if(v!="")Cfg["skipVersion"]=v; UpdPrompt=false;} SaveCfg();
                    var d0=UpdObj(null); d0["message"]=(v!=""?"Skipped version "+v+". You won't be asked about it again; Check For Updates still finds it.":""); Json(c,200,d0); return; }
                if(what=="install"){
                    string installing; lock(L)installing=UpdVer;
                    // With no stored offer, install first runs a manual check; if that still finds
                    // nothing, the check result is returned instead of an error.
                    if(installing==""){
                        var fresh=CheckUpdate(true);
                        lock(L)installing=UpdVer;
                        if(installing==""){ Json(c,200,UpdObj(fresh)); return; }
                    }
                    string why=InstallUpdate();
                    if(why!=null){ Json(c,409,Ok(false,why)); return; }
                    Json(c,200,Ok(true,"Updating to "+installing+". Qin closes, installs quietly and opens again in a few seconds."));
                    // A foreground thread keeps the process alive after the reply is sent: it
                    // stops any run, saves state and config, ends the message loop, then forces an
                    // exit 3 s later so the update script can go on.
                    new Thread(()=>{
                        Thread.Sleep(600);
                        StopRun();
                        SaveState(); SaveCfg();
                        Application.Exit();
                        Thread.Sleep(3000);
                        Environment.Exit(0);
                    }){IsBackground=false}.Start();
                    return;
                }
                Json(c,400,Ok(false,"unknown update action")); return;
            }
            // The reply is sent first, then any run is stopped and the message loop ends, which
            // lets Main finish.
            if(path=="/api/quit"){Json(c,200,Ok(true,null));StopRun();Application.Exit();return;}
            Json(c,404,Ok(false,"not found"));
        }catch(Exception ex){try{Json(c,500,Ok(false,ex.Message));}catch{}}
    }

    /// <summary>
    /// Throws if the prefix cannot be registered, for example when the port is taken; Main shows
    /// that error.
    /// </summary>
    static void Serve(){
        var l=new HttpListener();
        l.Prefixes.Add(Url);
        l.Start();
        var t=new Thread(()=>{
            while(true){
                // Each accepted request is handled on the thread pool, so requests run in parallel
                // and share state only through L.
                try{ ThreadPool.QueueUserWorkItem(Handle,l.GetContext()); }catch{}
            }
        }); t.IsBackground=true; t.Start();
    }

    /// <summary>
    /// Layout matches the Win32 RECT that GetWindowRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct RECT{public int Left,Top,Right,Bottom;}
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb,IntPtr p);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetWindowText(IntPtr h,StringBuilder s,int n);
    [DllImport("user32.dll")] static extern int GetWindowTextLength(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h,out uint pid);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h,int cmd);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h,out RECT r);
    [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    delegate bool EnumWindowsProc(IntPtr h,IntPtr p);

    // Our window token is the only thing that makes /api/send trusted, so it must be
    // unguessable from this machine.
    static string NewSecret()
    {
        // 24 random bytes from the system crypto generator give a 48-character lower-case hex
        // string.
        var b=new byte[24];
        using(var r=new RNGCryptoServiceProvider()) r.GetBytes(b);
        return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();
    }
    /// <summary>
    /// Differing lengths or empty input fail at once; otherwise every character is compared without
    /// stopping at the first difference.
    /// </summary>
    static bool SameSecret(string a,string b)
    {
        if(string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a.Length!=b.Length)return false;
        int diff=0; for(int i=0;i<a.Length;i++) diff|=a[i]^b[i]; return diff==0;
    }
    // Same idea for the /api/ endpoints: only a caller that can read .quinn\token.txt
    // (this user's files) can use them. A page visiting in a browser cannot send the
    // custom header without a preflight, which Quinn never allows.
    static void LoadToken(){
        // A token file holding fewer than 32 characters, or none, is replaced with a new
        // 64-hex-character token from 32 random bytes.
        TokenPath=Path.Combine(DataDir,"token.txt");
        try{ if(File.Exists(TokenPath)) Token=File.ReadAllText(TokenPath).Trim(); }catch{}
        if(Token.Length<32){
            var b=new byte[32]; using(var r=new RNGCryptoServiceProvider()) r.GetBytes(b);
            Token=BitConverter.ToString(b).Replace("-","").ToLowerInvariant();
            File.WriteAllText(TokenPath,Token,new UTF8Encoding(false));
        }
    }
    /// <summary>
    /// Same comparison as SameSecret against the stored API token; an empty stored token rejects
    /// everything.
    /// </summary>
    static bool TokenOk(string t){
        if(string.IsNullOrEmpty(t) || string.IsNullOrEmpty(Token) || t.Length!=Token.Length)return false;
        int diff=0; for(int i=0;i<t.Length;i++) diff|=t[i]^Token[i]; return diff==0;
    }

    // True only when the foreground window is an Edge window titled Qin or Quinn.
    static bool QinWindowInFront()
    {
        // The foreground window's title must be exactly "Qin" or "Quinn" and its process must be
        // msedge; any failure counts as not in front.
        try
        {
            IntPtr fg=GetForegroundWindow();
            if(fg==IntPtr.Zero)return false;
            var sb=new StringBuilder(256); GetWindowText(fg,sb,256);
            string t=sb.ToString();
            if(t!="Qin" && t!="Quinn")return false;  // tab title (renamed) or document title
            uint pid; GetWindowThreadProcessId(fg,out pid);
            return Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant()=="msedge";
        }catch{ return false; }
    }

    // Minimized and maximized windows are left as they are. A normal window that does not fit
    // inside its monitor's working area (with a little slack) is maximized there.
    static void FitOnScreen(IntPtr h)
    {
        // Example with the 16 px slack: a window at Left -10 on a work area starting at 0 is left
        // alone, but one at Left -20 is maximized.
        try
        {
            if(IsIconic(h) || IsZoomed(h))return;
            RECT r;
            if(!GetWindowRect(h,out r))return;
            var wa=Screen.FromHandle(h).WorkingArea;
            const int slack=16;   // edge-band tolerance
            if(r.Left>=wa.Left-slack && r.Top>=wa.Top-slack && r.Right<=wa.Right+slack && r.Bottom<=wa.Bottom+slack)
                return;
            ShowWindow(h,3);  // maximize
        }
        catch{}
    }

    // Goes to the already-open Qin window instead of starting a second copy.
    // True when an existing Quinn window was found and brought forward.
    static bool FocusExistingWindow()
    {
        // A minimized window is restored before the size check, so FitOnScreen judges its restored
        // size.
        IntPtr h=FindQinWindow();
        if(h==IntPtr.Zero)return false;
        try{
            if(IsIconic(h))ShowWindow(h,9); // restore
            FitOnScreen(h);
            SetForegroundWindow(h);
        }catch{}
        return true;
    }

    /// <summary>
    /// Walks visible top-level windows and returns the first whose title is the name setting, "Qin"
    /// or "Quinn" and whose process is msedge; IntPtr.Zero when none is found.
    /// </summary>
    static IntPtr FindQinWindow()
    {
        // Matches the configured assistant name, not just "Quinn" - an install under a
        // different name (Settings > Name) is still one window to focus, not a second copy.
        IntPtr found=IntPtr.Zero;
        string want=S("name");
        if(want.Trim().Length==0)want="Qin";
        EnumWindows((h,p)=>{
            if(!IsWindowVisible(h))return true;
            int n=GetWindowTextLength(h);
            if(n==0)return true;
            var sb=new StringBuilder(n+2); GetWindowText(h,sb,sb.Capacity);
            string t=sb.ToString();
            if(t!=want && t!="Qin" && t!="Quinn")return true;
            uint pid; GetWindowThreadProcessId(h,out pid);
            // A process that has exited between the two calls is skipped.
            try{ if(Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant()!="msedge")return true; }catch{return true;}
            found=h; return false;
        },IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Opens Edge in app mode from either Program Files folder, otherwise the default browser,
    /// unless a window is already open.
    /// </summary>
    static void OpenWindow(){
        if(FocusExistingWindow())return;  // already open: bring it forward
        // --app gives Qin its own window instead of a tab among many. Site data (the settings
        // in localStorage included) is keyed by origin, so it carries over.
        string[] roots={Environment.GetEnvironmentVariable("ProgramFiles(x86)"),Environment.GetEnvironmentVariable("ProgramFiles")};
        foreach(string r in roots){
            if(string.IsNullOrEmpty(r))continue;
            string edge=Path.Combine(r,@"Microsoft\Edge\Application\msedge.exe");
            if(File.Exists(edge)){
                // The new window is started maximized.
                Process.Start(edge,"--app="+Url+" --start-maximized");
                // Bring the window forward once it exists: a new app window can open behind
                // whatever is in front.
                new Thread(()=>{
                    // Polls every 250 ms for up to 15 s for the new window, then maximizes it and
                    // brings it to the front once.
                    for(int i=0;i<60;i++){
                        Thread.Sleep(250);
                        IntPtr h=FindQinWindow();
                        if(h!=IntPtr.Zero){ try{ShowWindow(h,3);SetForegroundWindow(h);}catch{} return; }
                    }
                }){IsBackground=true}.Start();
                return;
            }
        }
        Process.Start(Url); // no Edge found: normal browser tab
    }

    // ---------- background CLI ----------
    // Token-authenticated POST to our own server (used by the --ask CLI below).
    static string Post(string path,string json,int timeoutMs){
        // Sends the API token so the request passes the /api/ check in Handle.
        var r=(HttpWebRequest)WebRequest.Create(Url.TrimEnd('/')+path);
        r.Method="POST"; r.ContentType="application/json"; r.Headers["X-Qin-Token"]=Token;
        r.Timeout=timeoutMs; r.ReadWriteTimeout=timeoutMs; r.Proxy=null;
        var b=Encoding.UTF8.GetBytes(json);
        using(var s=r.GetRequestStream())s.Write(b,0,b.Length);
        using(var resp=(HttpWebResponse)r.GetResponse())
        using(var sr=new StreamReader(resp.GetResponseStream(),Encoding.UTF8))return sr.ReadToEnd();
    }

    /// <summary>
    /// Counts as up only when /api/state answers with a success status within 1.5 s, which also
    /// proves the token is accepted.
    /// </summary>
    static bool ServerUp(){
        try{ var r=(HttpWebRequest)WebRequest.Create(Url+"api/state"); r.Timeout=1500; r.Proxy=null; r.Headers["X-Qin-Token"]=Token;
             using(r.GetResponse())return true; }catch{ return false; }
    }

    // "Qin.exe --ask ""text"" [--out file]": ask Qin one question from a shell/PowerShell.
    // Prints the reply (UTF-8), exit 0 = ok, 1 = error. Starts the windowless background app
    // if it isn't already running.
    static int AskCli(string[] args,int ai){
        // The question is the argument right after --ask, and --out names an optional file; a
        // missing question is sent as "" and answered with "empty message".
        string q=ai+1<args.Length?args[ai+1]:"";
        int oi=Array.IndexOf(args,"--out");
        string outPath=oi>=0&&oi+1<args.Length?args[oi+1]:null;
        string reply; int code=0;
        try{
            if(!ServerUp()){
                string exe=Assembly.GetExecutingAssembly().Location;
                // Starts a copy of this exe without a window and waits up to 20 s (40 checks, 500
                // ms apart) for its server.
                Process.Start(exe,"--no-window");                 // headless: no window pops up
                for(int i=0;i<40 && !ServerUp();i++)Thread.Sleep(500);
            }
            var req=new Dictionary<string,object>{{"text",q}};
            // The one-hour timeout covers long runs, since /api/ask answers only when the run
            // ends.
            string resp=Post("/api/ask",J.Serialize(req),3600000);
            var d=(Dictionary<string,object>)J.DeserializeObject(resp);
            reply=d.ContainsKey("reply")&&d["reply"]!=null?d["reply"].ToString():"";
        }catch (WebException wex){
            reply="ERROR: "+wex.Message; code=1;
            // For an HTTP error the server's JSON body replaces the generic message, so a busy
            // answer shows its reason.
            try{ if(wex.Response!=null) using(var sr=new StreamReader(wex.Response.GetResponseStream()))reply="ERROR: "+sr.ReadToEnd(); }catch{}
        }catch (Exception ex){ reply="ERROR: "+ex.Message; code=1; }
        if(outPath!=null){ try{ File.WriteAllText(outPath,reply,new UTF8Encoding(false)); }catch{} }
        // AttachConsole(-1) attaches to the parent's console, so a windowed exe started from a
        // shell can still print the reply.
        try{ AttachConsole(-1);
             using(var so=Console.OpenStandardOutput()){ byte[] ob=Encoding.UTF8.GetBytes(reply+Environment.NewLine); so.Write(ob,0,ob.Length); so.Flush(); }
        }catch{}
        return code;
    }
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

    // ---------- entry ----------
    [STAThread]
    static void Main(string[] args){
        // Must come first: folders, config and the token are all needed, including by the --ask
        // path below.
        J.MaxJsonLength=int.MaxValue;
        AppDir=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // DataDir follows Home(), so the test home override also moves config, state and token.
        DataDir=Path.Combine(Home(),".quinn");
        Directory.CreateDirectory(DataDir);
        CfgPath=Path.Combine(DataDir,"config.json");
        StatePath=Path.Combine(DataDir,"state.json");
        LoadCfg();
        LoadToken();

        // --ask: one question from a shell / another AI -> the reply on stdout, then exit.
        // For PowerShell: & "...\win\Qin.exe" --ask "which model?"   (or --out file)
        int ai=Array.IndexOf(args,"--ask");
        // The CLI path returns before the single-instance mutex, so it can run while the app is
        // already open.
        if(ai>=0){ Environment.Exit(AskCli(args,ai)); return; }

        // One running Quinn only: a second copy opens the existing window instead.
        bool createdNew;
        // Only the first copy owns the mutex; a later copy just opens or focuses the existing
        // window and returns.
        Mutex mutex=new Mutex(true,"QuinnSingleInstance",out createdNew);
        if(!createdNew){ OpenWindow(); return; }

        // State is loaded only by the instance that will serve it, before the server starts
        // answering.
        LoadState();
        // Without the server the app cannot work, so a start failure is shown and Main returns.
        try{ Serve(); }catch(Exception ex){
            MessageBox.Show("Qin could not start its local server on port "+Port+".\n\n"+ex.Message,"Qin",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return;
        }
        new Thread(HealthLoop){IsBackground=true}.Start();

        // Update check in the background (never blocks startup or the chat window).
        new Thread(StartupUpdateCheck){IsBackground=true}.Start();

        // --no-window: server and tray only, no chat window (used by --ask).
        if(Array.IndexOf(args,"--no-window")<0){
            OpenWindow();
            // The vault is started with the window; with --no-window the watchdog below still
            // starts it within about 5 s.
            EnsureUnlock();
        }
        new Thread(VaultWatchdog){IsBackground=true,Name="vault-watchdog"}.Start();

        // The tray icon and its menu give the only control surface when no window is open;
        // Application.Run keeps the process going until Quit or an update exits it.
        var tray=new NotifyIcon();
        try{ tray.Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }catch{ tray.Icon=SystemIcons.Application; }
        tray.Text="Qin";
        tray.Visible=true;
        var menu=new ContextMenuStrip();
        menu.Items.Add("Open Qin",null,(x,e)=>OpenWindow());
        menu.Items.Add("Check for updates",null,delegate(object x,EventArgs e){
            // The manual check runs on its own thread so the tray stays responsive; an available
            // update also opens the window.
            new Thread(()=>{ string r=CheckUpdate(true); string v; lock(L)v=UpdVer;
                try{ tray.ShowBalloonTip(6000,"Qin", r=="available"?("Update available: Qin "+v+". Open Qin to install it."):(r=="uptodate"?"You're up to date (v"+Version+").":"Couldn't check — are you online?"),ToolTipIcon.Info); }catch{}
                if(r=="available") OpenWindow();
            }){ IsBackground=true }.Start();
        });
        menu.Items.Add("Quit Qin",null,(x,e)=>{StopRun();Application.Exit();});
        tray.ContextMenuStrip=menu;
        tray.DoubleClick+=(x,e)=>OpenWindow();
        // Runs the message loop without a form until Application.Exit is called.
        Application.Run();
        tray.Visible=false;
        // Keeps the mutex object alive until here, so it stays held for as long as the app runs.
        GC.KeepAlive(mutex);
    }
}
