// Stand-in for an OpenAI-compatible chat-completions service, for tests and tries on this
// machine. It listens on loopback and computes each answer from the request: the leaf's title
// from the first line of the text it was sent, the category from the existing ones named in that
// text, tags from the title's words, and the number of images it received. With a key, it refuses
// any other Bearer key with 401.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace KnowledgeForest.Stubs {
  public static class ModelServer {
    public static HttpListener Start(string prefix,string key) {
      var listener=new HttpListener();
      listener.Prefixes.Add(prefix);
      listener.Start();
      Task.Run(()=>{
        while(true) {
          HttpListenerContext context;
          try {
            context=listener.GetContext();
          } catch(Exception) {
            return;
          }
          Task.Run(()=>Handle(context,key));
        }
      });
      return listener;
    }
    private static void Main(string[] args) {
      var prefix="http://127.0.0.1:"+(args.Length>0?args[0]:"8080")+"/";
      Start(prefix,args.Length>1?args[1]:"");
      Console.WriteLine("模型服务替身：Base URL "+prefix+"v1");
      Thread.Sleep(Timeout.Infinite);
    }
    private static void Handle(HttpListenerContext context,string key) {
      var json=new JavaScriptSerializer();
      var status=200;
      object reply;
      try {
        if(key.Length>0&&context.Request.Headers["Authorization"]!="Bearer "+key) {
          status=401;
          reply=Error("API 密钥无效。");
        } else if(!context.Request.Url.AbsolutePath.EndsWith("/chat/completions",StringComparison.Ordinal)) {
          status=404;
          reply=Error("没有这个接口："+context.Request.Url.AbsolutePath);
        } else {
          string body;
          using(var reader=new StreamReader(context.Request.InputStream,Encoding.UTF8))
            body=reader.ReadToEnd();
          var request=(Dictionary<string,object>)json.DeserializeObject(body);
          var message=new Dictionary<string,object> { { "role","assistant" },{ "content",Answer(json,(object[])request["messages"]) } };
          reply=new Dictionary<string,object> { { "model",request["model"] },{ "choices",new[] { new Dictionary<string,object> { { "index",0 },{ "message",message },{ "finish_reason","stop" } } } } };
        }
      } catch(Exception error) {
        status=400;
        reply=Error("请求无法解析："+error.Message);
      }
      var bytes=Encoding.UTF8.GetBytes(json.Serialize(reply));
      context.Response.StatusCode=status;
      context.Response.ContentType="application/json; charset=utf-8";
      context.Response.ContentLength64=bytes.Length;
      context.Response.OutputStream.Write(bytes,0,bytes.Length);
      context.Response.Close();
    }
    private static object Error(string message) {
      return new Dictionary<string,object> { { "error",new Dictionary<string,object> { { "message",message } } } };
    }
    private static string Answer(JavaScriptSerializer json,object[] messages) {
      var content=((Dictionary<string,object>)messages.Last())["content"];
      var parts=content as object[]??new object[] { new Dictionary<string,object> { { "type","text" },{ "text",content } } };
      var fields=parts.Cast<Dictionary<string,object>>().ToList();
      var images=fields.Count(x=>(string)x["type"]=="image_url");
      var text=string.Join("\n",fields.Where(x=>(string)x["type"]=="text").Select(x=>(string)x["text"]));
      Dictionary<string,object> capture=null;
      try {
        capture=json.DeserializeObject(text) as Dictionary<string,object>;
      } catch(ArgumentException) {
      }
      // Anything but a capture is a connection test.
      if(capture==null||!capture.ContainsKey("text"))
        return "OK";
      var original=capture["text"]+"\n"+capture["ocr"];
      var lines=original.Split('\n').Select(x=>x.Trim()).Where(x=>x.Length>0).ToList();
      var title=lines.Count>0?lines[0]:"图片资料";
      if(title.Length>40)
        title=title.Substring(0,40);
      var category=((object[])capture["categories"]).Cast<string>().Where(x=>original.Contains(x.Substring(x.LastIndexOf('/')+1))).OrderByDescending(x=>x.Length).FirstOrDefault()??"收集";
      var tags=title.Split(" ,，.。、:：".ToCharArray(),StringSplitOptions.RemoveEmptyEntries).Distinct().Take(3).ToArray();
      return json.Serialize(new Dictionary<string,object> {
        { "title",title },
        { "category",category },
        { "tags",tags },
        { "body",string.Join("\n",lines) },
        { "supplement","原文共 "+lines.Count+" 行。" },
        { "recognition",images>0?"收到 "+images+" 张图片。":"" }
      });
    }
  }
}
