// Stand-in for the local model server: an OpenAI-style chat-completions server on 127.0.0.1:PORT (argument, default 8080).
// A user message "NAME {json}" naming an offered tool comes back as that tool call; a tool result is quoted; other text is repeated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Two differences from OpenAI's chat-completions API: the stub never generates text, and it reads
/// only messages and tools, ignoring model, temperature and stream. A request asking for stream
/// therefore gets one JSON body instead of server-sent event chunks.
/// </summary>
static class ModelServer
{
    static readonly JavaScriptSerializer J=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
    static int Calls;
    static void Main(string[] args){
        var l=new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:"+(args.Length>0?args[0]:"8080")+"/");
        l.Start();
        while(true){
            var c=l.GetContext();
            try{
                object answer;
                if(c.Request.Url.AbsolutePath=="/v1/models") answer=new Dictionary<string,object>{{"object","list"},{"data",new[]{new Dictionary<string,object>{{"id","stand-in"},{"object","model"}}}}};
                else if(c.Request.Url.AbsolutePath=="/v1/chat/completions"&&c.Request.HttpMethod=="POST"){
                    var req=(Dictionary<string,object>)J.DeserializeObject(new StreamReader(c.Request.InputStream,Encoding.UTF8).ReadToEnd());
                    // The single choice carries only index and message. OpenAI's responses also
                    // give id, model, usage and a finish_reason for each choice.
                    answer=new Dictionary<string,object>{{"choices",new[]{new Dictionary<string,object>{{"index",0},{"message",Reply(req)}}}}};
                }else{ Send(c,404,new Dictionary<string,object>{{"error","not found"}}); continue; }
                Send(c,200,answer);
            }catch(Exception ex){ Send(c,400,new Dictionary<string,object>{{"error",ex.Message}}); }
        }
    }
    static Dictionary<string,object> Reply(Dictionary<string,object> req){
        var last=(Dictionary<string,object>)((IList)req["messages"])[((IList)req["messages"]).Count-1];
        string role=last["role"].ToString(), text=(last["content"]??"").ToString().Trim();
        var tools=req.ContainsKey("tools")?((IEnumerable)req["tools"]).Cast<Dictionary<string,object>>().Select(t=>((Dictionary<string,object>)t["function"])["name"].ToString()).ToList():new List<string>();
        var m=new Dictionary<string,object>{{"role","assistant"}};
        int sp=text.IndexOf(' ');
        if(role=="user"&&sp>0&&tools.Contains(text.Substring(0,sp))&&text.Substring(sp).Trim().StartsWith("{")){
            J.DeserializeObject(text.Substring(sp));
            m["content"]="";
            m["tool_calls"]=new[]{new Dictionary<string,object>{{"id","call_"+(++Calls)},{"type","function"},{"function",new Dictionary<string,object>{{"name",text.Substring(0,sp)},{"arguments",text.Substring(sp).Trim()}}}}};
        }
        else m["content"]=role=="tool"?"The tool answered:\n"+text:"You said: "+text;
        return m;
    }
    static void Send(HttpListenerContext c,int code,object o){
        byte[] b=Encoding.UTF8.GetBytes(J.Serialize(o));
        c.Response.StatusCode=code; c.Response.ContentType="application/json"; c.Response.ContentLength64=b.Length;
        c.Response.OutputStream.Write(b,0,b.Length); c.Response.OutputStream.Close();
    }
}
