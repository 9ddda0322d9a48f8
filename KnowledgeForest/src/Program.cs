using System;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace KnowledgeForest {
  internal static class Program {
    [STAThread]
    private static void Main() {
      using(var library=new Library(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Twigfolio"))) {
        var app=new System.Windows.Application { ShutdownMode=ShutdownMode.OnExplicitShutdown };
        var window=new MainWindow(library);
        var menu=new ContextMenuStrip();
        menu.Items.Add("打开",null,(_,__)=>window.Open());
        menu.Items.Add("退出",null,(_,__)=>window.Exit());
        using(var tray=new NotifyIcon { Icon=Ui.LoadIcon(),Text="拾枝集",ContextMenuStrip=menu,Visible=true }) {
          tray.DoubleClick+=(_,__)=>window.Open();
          window.Show();
          window.ConfigureOnFirstOpen();
          app.Run();
        }
      }
    }
  }
}
