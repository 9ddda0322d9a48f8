using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using KnowledgeForest.Stubs;
using Xunit;

namespace KnowledgeForest.Tests {
  public class LibraryTests {
    [Fact]
    public void EntriesAndSettingsComeBackAfterReopening() {
      var root=Folder.New();
      using(var library=new Library(root)) {
        library.Save(new Entry { Id="a",Title="旧标题",Category="读书",Images=new List<string>(),State="已完成" });
        library.Save(new Entry { Id="b",Title="第二片",Category=Library.Inbox,Images=new List<string>(),State="处理中" });
        library.Save(new Entry { Id="a",Title="第一片",Category="读书/笔记",Images=new List<string> { "a-0.img" },State="已完成",ManualCategory=true });
        var settings=new Settings { Url="https://api.example.com/v1",Model="m",OcrLanguage="en",Mode=2,SkipMode=true,SetupComplete=true };
        settings.SetKey("sk-test");
        library.Save(settings);
      }
      using(var library=new Library(root)) {
        var entries=library.LoadEntries();
        Assert.Equal(new[] { "a","b" },entries.Select(x=>x.Id));
        Assert.Equal("第一片",entries[0].Title);
        Assert.Equal("读书/笔记",entries[0].Category);
        Assert.Equal("a-0.img",entries[0].Images.Single());
        Assert.True(entries[0].ManualCategory);
        Assert.Equal("处理中",entries[1].State);
        var settings=library.LoadSettings();
        Assert.Equal("https://api.example.com/v1",settings.Url);
        Assert.Equal(2,settings.Mode);
        Assert.Equal("sk-test",settings.Key());
      }
    }
  }

  public class ProcessingTests:IDisposable {
    private readonly string root=Folder.New();
    private readonly List<HttpListener> servers=new List<HttpListener>();

    private string Serve(string key) {
      var probe=new TcpListener(IPAddress.Loopback,0);
      probe.Start();
      var port=((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      servers.Add(ModelServer.Start("http://127.0.0.1:"+port+"/",key));
      return "http://127.0.0.1:"+port+"/v1";
    }

    public void Dispose() {
      foreach(var server in servers)
        server.Close();
    }

    [Fact]
    public async Task OrganizeSendsTextOrImagesAndReadsTheAnswer() {
      var settings=new Settings { Url=Serve(""),Model="text",VisionModel="vision" };
      using(var library=new Library(root)) {
        var entry=new Entry { Id="e",Original="读书笔记 第一章\n第二行",Images=new List<string>(),Category=Library.Inbox,Mode=1 };
        var result=await Task.Run(()=>Processing.Organize(library,settings,entry,new[] { "读书","读书/笔记" },CancellationToken.None));
        Assert.Equal("读书笔记 第一章",result.title);
        Assert.Equal("读书/笔记",result.Validate(entry));
        Assert.Equal(new[] { "读书笔记","第一章" },result.tags);
        Assert.Equal("原文共 2 行。",result.supplement);
        File.Copy("ocr.png",library.ImagePath("v-0.img"));
        var picture=new Entry { Id="v",Images=new List<string> { "v-0.img" },Category=Library.Inbox,Vision=2 };
        result=await Processing.Organize(library,settings,picture,new string[0],CancellationToken.None);
        Assert.Equal("收到 1 张图片。",result.recognition);
        Assert.Equal("收集",result.Validate(picture));
      }
    }

    [Fact]
    public async Task TestPassesAndServiceErrorsReachTheUser() {
      var settings=new Settings { Url=Serve("sk-right"),Model="text" };
      settings.SetKey("sk-right");
      await Processing.Test(settings,CancellationToken.None);
      settings.SetKey("sk-wrong");
      var entry=new Entry { Id="e",Original="文字",Images=new List<string>() };
      using(var library=new Library(root)) {
        var error=await Assert.ThrowsAsync<HttpRequestException>(()=>Processing.Organize(library,settings,entry,new string[0],CancellationToken.None));
        Assert.Equal("模型服务返回 401：API 密钥无效。",error.Message);
      }
    }

    [Fact]
    public void ValidateFollowsTheEditRules() {
      Func<string,Organized> answer=category=>new Organized { title="标题",category=category,tags=new List<string>(),body="正文" };
      var entry=new Entry { Category=Library.Inbox };
      Assert.Equal("读书/笔记",answer(" 读书 / 笔记 ").Validate(entry));
      Assert.Equal(Library.Inbox,answer(Library.Inbox).Validate(entry));
      foreach(var bad in new[] { null,"","a//b","a/b/c/d/e/f/g","待整理/子分支",new string('长',81),"a\nb" })
        Assert.Throws<InvalidDataException>(()=>answer(bad).Validate(entry));
      Assert.Throws<InvalidDataException>(()=>new Organized { title=" ",category="a",tags=new List<string>(),body="" }.Validate(entry));
      Assert.Throws<InvalidDataException>(()=>new Organized { title="标题",category="a",body="" }.Validate(entry));
      var manual=new Entry { Category="手动/分类",ManualCategory=true };
      Assert.Equal("手动/分类",answer("").Validate(manual));
    }

    [Fact]
    public void EndpointAndConnectionRules() {
      Assert.Equal("https://api.example.com/v1/chat/completions",Processing.Endpoint(" https://api.example.com/v1/ ").AbsoluteUri);
      Assert.Equal("http://localhost:8080/v1/chat/completions",Processing.Endpoint("http://localhost:8080/v1/chat/completions").AbsoluteUri);
      foreach(var bad in new[] { null,""," ","api.example.com/v1","ftp://example.com/v1" })
        Assert.Throws<InvalidDataException>(()=>Processing.Endpoint(bad));
      var settings=new Settings { Url="ftp://example.com",Model="" };
      Assert.Contains("Base URL",Assert.Throws<InvalidDataException>(()=>settings.ValidateConnection()).Message);
      Assert.False(settings.HasSameEndpoint("ftp://example.com"));
      settings.Url="http://localhost:8080/v1";
      Assert.False(settings.CanConnect());
      settings.Model="m";
      Assert.True(settings.CanConnect());
      settings.Url="https://api.example.com/v1";
      Assert.False(settings.CanConnect());
      settings.Secret=Convert.ToBase64String(new byte[48]);
      Assert.False(settings.CanConnect());
      settings.SetKey("sk-test");
      Assert.True(settings.CanConnect());
      Assert.True(settings.HasSameEndpoint("https://api.example.com/v1/"));
    }

    [Fact]
    public async Task OcrReadsTheImageThroughPowerShell() {
      Assert.Equal("Twigfolio 42",await Processing.Ocr(Path.GetFullPath("ocr.png"),"zh-Hans",CancellationToken.None));
      await Assert.ThrowsAsync<InvalidOperationException>(()=>Processing.Ocr(Path.Combine(root,"missing.png"),"zh-Hans",CancellationToken.None));
    }
  }

  public class SetupTests {
    [Fact]
    public void InstallerCarriesItsPayloadAndReportsTheScript() {
      var setup=Assembly.LoadFrom("TwigfolioSetup.exe").GetType("Setup");
      var directory=Folder.New();
      setup.GetMethod("ExtractPayload",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[] { directory });
      var sources=new Dictionary<string,string> {
        { "Twigfolio.exe","Twigfolio.exe" },
        { "ocr.ps1","ocr.ps1" },
        { "README.md","../../../../README.md" },
        { "install.ps1","../../../../Setup/install.ps1" }
      };
      Assert.Equal(sources.Keys,(string[])setup.GetField("Payload",BindingFlags.NonPublic|BindingFlags.Static).GetValue(null));
      foreach(var file in sources)
        Assert.Equal(File.ReadAllBytes(file.Value),File.ReadAllBytes(Path.Combine(directory,file.Key)));
      var install=setup.GetMethod("Install",BindingFlags.NonPublic|BindingFlags.Static);
      Environment.SetEnvironmentVariable("LOCALAPPDATA",Folder.New());
      install.Invoke(null,new object[] { directory });
      Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"),"Programs/Twigfolio/Twigfolio.exe")));
      var failure=Assert.Throws<TargetInvocationException>(()=>install.Invoke(null,new object[] { Folder.New() }));
      Assert.Contains("Twigfolio.exe",failure.InnerException.Message);
    }
  }

  internal static class Folder {
    public static string New() {
      var path=Path.Combine(Path.GetTempPath(),"twigfolio-test-"+Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(path);
      return path;
    }
  }
}
