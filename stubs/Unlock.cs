// Stand-in for the Unlock vault: its loopback bridge on 127.0.0.1:4761, logins kept in memory.
// Exits quietly when the port is taken; writes a fresh token to ApplicationData/Unlock/bridge-token.txt and checks X-Unlock-Token.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Answers each request in turn from one loop: an unknown method and path pair gets 404, a result
/// with ok true gets 200, and a refusal or a thrown exception gets 400 with its message. Items in a
/// Bitwarden export that carry a login become offers, not logins. Accepting an offer moves that
/// same dictionary into Logins and keeps its id, since one counter numbers both lists. Listings
/// return only the id, name and username, never the password.
/// </summary>
static class Unlock
{
    static readonly JavaScriptSerializer J=new JavaScriptSerializer();
    static readonly List<Dictionary<string,object>> Logins=new List<Dictionary<string,object>>(), Offers=new List<Dictionary<string,object>>();
    static string Token, ImportMessage="No import has run.";
    static int NextId, Imported;
    static void Main(){
        var l=new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:4761/");
        try{ l.Start(); }catch{ return; }
        var b=new byte[32]; System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(b);
        Token=BitConverter.ToString(b).Replace("-","").ToLowerInvariant();
        string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Unlock");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir,"bridge-token.txt"),Token);
        while(true){
            var c=l.GetContext();
            try{
                if(c.Request.Headers["X-Unlock-Token"]!=Token){ Send(c,403,Ok(false,"wrong or missing X-Unlock-Token")); continue; }
                var a=c.Request.HttpMethod=="POST"?J.DeserializeObject(new StreamReader(c.Request.InputStream,Encoding.UTF8).ReadToEnd()) as Dictionary<string,object>:null;
                var r=Answer(c.Request.HttpMethod+" "+c.Request.Url.AbsolutePath,a??new Dictionary<string,object>());
                Send(c,r==null?404:true.Equals(r["ok"])?200:400,r??Ok(false,"not found"));
            }catch(Exception ex){ Send(c,400,Ok(false,ex.Message)); }
        }
    }
    static Dictionary<string,object> Answer(string what,Dictionary<string,object> a){
        Dictionary<string,object> r;
        switch(what){
            case "GET /status": r=Ok(true,"Vault open, "+Logins.Count+" logins."); r["stuck_s"]=0; r["logins"]=Logins.Count; return r;
            case "GET /list": r=Ok(true,null); r["sites"]=Logins.Select(Shown).ToList(); return r;
            case "GET /offers": r=Ok(true,null); r["offers"]=Offers.Select(Shown).ToList(); return r;
            case "GET /import-status": r=Ok(true,ImportMessage); r["imported"]=Imported; return r;
            case "POST /save-login":
                foreach(var k in new[]{"name","username","password"}) if(Str(a,k)=="")return Ok(false,"missing "+k);
                Logins.Add(New(Str(a,"name"),Str(a,"username"),Str(a,"password"))); return Ok(true,"Saved the login for "+Str(a,"name")+".");
            case "POST /save-info":
                var s=Find(Logins,a); if(s==null)return Ok(false,"no login with id '"+Str(a,"id")+"'");
                foreach(var k in new[]{"name","username"}) if(Str(a,k)!="")s[k]=Str(a,k);
                return Ok(true,"Saved the details of "+s["name"]+".");
            case "POST /login":
                s=Find(Logins,a); if(s==null)return Ok(false,"no login with id '"+Str(a,"id")+"'");
                return Ok(true,"Logging in to "+s["name"]+" as "+s["username"]+".");
            case "POST /offer-accept": case "POST /offer-dismiss":
                s=Find(Offers,a); if(s==null)return Ok(false,"no offer with id '"+Str(a,"id")+"'");
                Offers.Remove(s); if(what.EndsWith("accept"))Logins.Add(s);
                return Ok(true,(what.EndsWith("accept")?"Saved the login for ":"Dismissed the offer for ")+s["name"]+".");
            case "POST /import-bitwarden":
                if(Str(a,"path")=="")return Ok(false,"missing path");
                var export=J.DeserializeObject(File.ReadAllText(Str(a,"path"))) as Dictionary<string,object>;
                Imported=0;
                foreach(Dictionary<string,object> it in (IEnumerable)export["items"]){
                    var lg=it.ContainsKey("login")?it["login"] as Dictionary<string,object>:null;
                    if(lg!=null){ Offers.Add(New(Str(it,"name"),Str(lg,"username"),Str(lg,"password"))); Imported++; }
                }
                ImportMessage="Imported "+Imported+" logins from "+Path.GetFileName(Str(a,"path"))+" as offers.";
                return Ok(true,ImportMessage);
            case "POST /vault-ticket":
                if(Str(a,"reason")=="")return Ok(false,"missing reason");
                r=Ok(true,"Ticket made for: "+Str(a,"reason")); r["ticket"]=Guid.NewGuid().ToString("N"); return r;
        }
        return null;
    }
    static string Str(Dictionary<string,object> d,string k){ return d.ContainsKey(k)&&d[k]!=null?d[k].ToString().Trim():""; }
    static Dictionary<string,object> New(string name,string user,string pass){ return new Dictionary<string,object>{{"id","s"+(++NextId)},{"name",name},{"username",user},{"password",pass}}; }
    static Dictionary<string,object> Find(List<Dictionary<string,object>> l,Dictionary<string,object> a){ return l.FirstOrDefault(x=>x["id"].ToString()==Str(a,"id")); }
    static object Shown(Dictionary<string,object> s){ return new Dictionary<string,object>{{"id",s["id"]},{"name",s["name"]},{"username",s["username"]}}; }
    static Dictionary<string,object> Ok(bool ok,string msg){ var d=new Dictionary<string,object>{{"ok",ok}}; if(msg!=null)d["message"]=msg; return d; }
    static void Send(HttpListenerContext c,int code,object o){
        byte[] b=Encoding.UTF8.GetBytes(J.Serialize(o));
        c.Response.StatusCode=code; c.Response.ContentType="application/json"; c.Response.ContentLength64=b.Length;
        c.Response.OutputStream.Write(b,0,b.Length); c.Response.OutputStream.Close();
    }
}
