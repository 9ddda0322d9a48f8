using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace KnowledgeForest {
  /// <summary>
  /// The model's answer, read from its JSON object; the field names are the JSON keys.
  /// </summary>
  public class Organized {
    public string title;
    public string category;
    public List<string> tags;
    public string body;
    public string supplement;
    public string recognition;
    public string Validate(Entry entry) {
      if(string.IsNullOrWhiteSpace(title)||title.Trim().Length>250||tags==null||body==null)
        throw new InvalidDataException("模型返回的结果缺少标题、标签或正文，请重试。");
      // A manual category is kept, so only the model's own path has to follow the edit rules.
      if(entry.ManualCategory)
        return entry.Category;
      var parts=(category??"").Split('/').Select(x=>x.Trim()).ToArray();
      if(parts.Length>6||parts.Any(x=>x.Length==0||x.Length>80||x.Contains("\n"))||(parts.Length>1&&parts[0]==Library.Inbox))
        throw new InvalidDataException("模型返回的分类路径无效，请重试。");
      return string.Join("/",parts);
    }
  }

  internal static class Processing {
    public static readonly string[] Modes={ "忠实整理（不加补充）","整理并补充要点","整理并延伸拓展" };
    private static readonly string[] ModeAsks={ "空字符串","用几句话补充原文没有写明的背景、要点或注意事项","补充相关概念、延伸思考和可继续查阅的方向" };
    private static readonly HttpClient Client=new HttpClient { Timeout=TimeSpan.FromMinutes(3) };

    public static Uri Endpoint(string url) {
      Uri uri;
      if(string.IsNullOrWhiteSpace(url)||!Uri.TryCreate(url.Trim(),UriKind.Absolute,out uri)||(uri.Scheme!=Uri.UriSchemeHttp&&uri.Scheme!=Uri.UriSchemeHttps))
        throw new InvalidDataException("请输入以 http:// 或 https:// 开头的 Base URL。");
      var path=uri.AbsolutePath.TrimEnd('/');
      if(!path.EndsWith("/chat/completions",StringComparison.OrdinalIgnoreCase))
        path+="/chat/completions";
      return new UriBuilder(uri) { Path=path }.Uri;
    }

    public static async Task<string> Ocr(string imagePath,string language,CancellationToken token) {
      var script=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ocr.ps1");
      var startInfo=new ProcessStartInfo {
        FileName=Path.Combine(Environment.SystemDirectory,"WindowsPowerShell\\v1.0\\powershell.exe"),
        Arguments="-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \""+script+"\" -Path \""+imagePath+"\" -Language \""+language+"\"",
        UseShellExecute=false,
        CreateNoWindow=true,
        RedirectStandardOutput=true,
        RedirectStandardError=true,
        StandardOutputEncoding=Encoding.UTF8,
        StandardErrorEncoding=Encoding.UTF8
      };
      using(var process=Process.Start(startInfo))
      using(token.Register(()=>{ try { process.Kill(); } catch(InvalidOperationException) { } })) {
        var output=process.StandardOutput.ReadToEndAsync();
        var error=process.StandardError.ReadToEndAsync();
        await Task.Run(()=>process.WaitForExit());
        token.ThrowIfCancellationRequested();
        if(process.ExitCode!=0)
          throw new InvalidOperationException("本机 OCR 失败。"+(await error).Trim());
        return (await output).Trim();
      }
    }

    public static async Task<Organized> Organize(Library library,Settings settings,Entry entry,string[] categories,CancellationToken token) {
      var vision=entry.Vision==2;
      var prompt="你是个人资料库的整理助手。用户消息是一个 JSON 对象：text 是捕获的原文，ocr 是本机识别的图片文字，categories 是已有分类路径"+(vision?"，随后附上原图":"")+"。"
        +"只回答一个 JSON 对象，不要其他文字，字段为：title（简洁标题，不超过 40 字）；category（分类路径，用 / 分隔，最多 6 级，每级不超过 80 字，合适时沿用已有分类，不要使用“待整理”）；"
        +"tags（3 到 6 个标签的字符串数组）；body（整理后的正文，保留原意和关键信息）；supplement（"+ModeAsks[entry.Mode]+"）；"
        +"recognition（"+(vision?"图片中的文字和画面内容":"空字符串")+"）。";
      var json=Library.Json();
      var text=json.Serialize(new Dictionary<string,object> { { "text",entry.Original??"" },{ "ocr",entry.Vision==1?entry.Recognition??"":"" },{ "categories",categories } });
      object content=text;
      if(vision) {
        var parts=new List<object> { new Dictionary<string,object> { { "type","text" },{ "text",text } } };
        foreach(var image in entry.Images)
          parts.Add(new Dictionary<string,object> { { "type","image_url" },{ "image_url",new Dictionary<string,object> { { "url",DataUrl(File.ReadAllBytes(library.ImagePath(image))) } } } });
        content=parts;
      }
      var messages=new object[] {
        new Dictionary<string,object> { { "role","system" },{ "content",prompt } },
        new Dictionary<string,object> { { "role","user" },{ "content",content } }
      };
      var answer=await Send(settings,vision?settings.VisionModel:settings.Model,messages,token);
      int start=answer.IndexOf('{'),end=answer.LastIndexOf('}');
      if(start<0||end<start)
        throw new InvalidDataException("模型没有返回 JSON 结果，请重试。");
      return json.Deserialize<Organized>(answer.Substring(start,end-start+1));
    }

    public static Task Test(Settings settings,CancellationToken token) {
      var messages=new object[] { new Dictionary<string,object> { { "role","user" },{ "content","请只回复 OK。" } } };
      return Send(settings,settings.Model,messages,token);
    }

    private static async Task<string> Send(Settings settings,string model,object[] messages,CancellationToken token) {
      var body=Library.Json().Serialize(new Dictionary<string,object> { { "model",model },{ "messages",messages } });
      using(var request=new HttpRequestMessage(HttpMethod.Post,Endpoint(settings.Url)) { Content=new StringContent(body,Encoding.UTF8,"application/json") }) {
        var key=settings.Key();
        if(key.Length>0)
          request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",key);
        using(var response=await Client.SendAsync(request,token)) {
          var reply=await response.Content.ReadAsStringAsync();
          Dictionary<string,object> data=null;
          try {
            data=Library.Json().DeserializeObject(reply) as Dictionary<string,object>;
          } catch(ArgumentException) {
          }
          if(!response.IsSuccessStatusCode) {
            object detail=null,message=null;
            data?.TryGetValue("error",out detail);
            (detail as Dictionary<string,object>)?.TryGetValue("message",out message);
            var error=message as string??detail as string;
            throw new HttpRequestException("模型服务返回 "+(int)response.StatusCode+"："+(error??(reply.Length>0?reply.Substring(0,Math.Min(300,reply.Length)):response.ReasonPhrase)));
          }
          try {
            var message=(Dictionary<string,object>)((Dictionary<string,object>)((object[])data["choices"])[0])["message"];
            return (string)message["content"]??"";
          } catch(Exception error) when(error is NullReferenceException||error is InvalidCastException||error is KeyNotFoundException||error is IndexOutOfRangeException) {
            throw new InvalidDataException("模型服务的回答格式无法识别。");
          }
        }
      }
    }

    private static string DataUrl(byte[] bytes) {
      var type="image/png";
      if(bytes.Length>3&&bytes[0]==0xFF&&bytes[1]==0xD8)
        type="image/jpeg";
      else if(bytes.Length>3&&bytes[0]=='G'&&bytes[1]=='I'&&bytes[2]=='F')
        type="image/gif";
      else if(bytes.Length>3&&bytes[0]=='B'&&bytes[1]=='M')
        type="image/bmp";
      else if(bytes.Length>12&&bytes[8]=='W'&&bytes[9]=='E'&&bytes[10]=='B'&&bytes[11]=='P')
        type="image/webp";
      return "data:"+type+";base64,"+Convert.ToBase64String(bytes);
    }
  }
}
