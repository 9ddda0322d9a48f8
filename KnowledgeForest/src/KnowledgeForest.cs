/*
 * Lays the visual and storage groundwork for a WPF note app. Two FrameworkElements draw vector art
 * in OnRender. Entry and Settings are plain objects that Library stores as JSON text in a SQLite
 * file, calling winsqlite3 directly. Entries are keyed by Id, and Settings always sits in a single
 * 'default' row. Settings relies on Processing.Endpoint to parse URLs and on DPAPI to hold its
 * key. Ui builds frozen brushes and templated controls, and Canopy also takes its colors from
 * Ui.Brush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace KnowledgeForest {
  /// <summary>
  /// Draws one line icon picked by kind; any kind not matched falls through to the leaf outline.
  /// Hit testing is off so clicks reach whatever lies beneath.
  /// </summary>
  internal sealed class ForestGlyph:FrameworkElement {
    private readonly string kind;
    private readonly Brush color;
    public ForestGlyph(string kind,Brush color) {
      this.kind=kind;
      this.color=color;
      IsHitTestVisible=false;
    }
    protected override void OnRender(DrawingContext drawing) {
      var pen=new Pen(color,1.5) { StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round,LineJoin=PenLineJoin.Round };
      // The paths are authored on a 24x24 grid, and the scale stretches them to the element's
      // size. A 48x48 glyph draws each unit as 2 pixels and the 1.5 pen as 3. Non-square sizes
      // distort the shape.
      drawing.PushTransform(new ScaleTransform(ActualWidth/24,ActualHeight/24));
      if(kind=="tree")
        drawing.DrawGeometry(null,pen,Geometry.Parse("M12,22 L12,14 M7,22 L17,22 M12,2 C7,2 5,8 5,12 C5,16 8,17 12,17 C16,17 19,16 19,12 C19,8 17,2 12,2 Z M12,14 L9,11 M12,14 L15,10"));
      else if(kind=="branch")
        drawing.DrawGeometry(null,pen,Geometry.Parse("M4,21 C8,15 14,10 20,4 M9,15 C6,11 6,8 7,6 C11,7 13,10 12,12 M13,12 C16,12 19,11 21,8"));
      else if(kind=="inbox")
        drawing.DrawGeometry(null,pen,Geometry.Parse("M3,12 L6,5 L18,5 L21,12 L21,19 L3,19 Z M3,12 L8,12 L10,15 L14,15 L16,12 L21,12"));
      else if(kind=="search")
        drawing.DrawGeometry(null,pen,Geometry.Parse("M16,10 A6,6 0 1 1 4,10 A6,6 0 1 1 16,10 M14.5,14.5 L20,20"));
      else
        drawing.DrawGeometry(null,pen,Geometry.Parse("M4,20 C7,15 11,11 17,7 M6,17 C2,8 12,4 21,4 C21,13 16,21 6,17 Z"));
      // This Pop matches the single PushTransform above and must run after whichever branch drew.
      drawing.Pop();
    }
  }

  /// <summary>
  /// Paints a decorative backdrop: a gradient, faint ribs, a moon, leafy vines and dots, then a
  /// left-side fade over them.
  /// </summary>
  internal sealed class Canopy:FrameworkElement {
    private static readonly Brush[] Leaves={ Ui.Brush("#688C74"),Ui.Brush("#8FAF81"),Ui.Brush("#BFCF9D"),Ui.Brush("#416756"),Ui.Brush("#D3BD8A") };
    private static readonly Geometry Leaf=Geometry.Parse("M 0,0 C 11,-11 32,-10 48,0 C 35,10 14,12 0,0 Z");
    private static readonly Geometry Vein=Geometry.Parse("M 1,0 Q 22,2 42,0 M 15,1 L 23,-4 M 26,1 L 34,5");
    protected override void OnRender(DrawingContext drawing) {
      double w=ActualWidth,h=ActualHeight;
      // Before layout the size can be zero, which would make the scale below zero, so nothing is
      // drawn yet.
      if(w<1||h<1)
        return;
      var backdrop=new LinearGradientBrush(Color.FromRgb(20,41,34),Color.FromRgb(45,73,58),new Point(0,.15),new Point(1,1));
      drawing.DrawRectangle(backdrop,null,new Rect(0,0,w,h));
      var highlight=new RadialGradientBrush(Color.FromArgb(58,129,166,127),Colors.Transparent){ RadiusX=.48,RadiusY=.82,Center=new Point(.78,.56),GradientOrigin=new Point(.80,.57) };
      drawing.DrawRectangle(highlight,null,new Rect(0,0,w,h));
      // Every coordinate until the matching Pops is relative to a point 69% across and 92% down
      // the element, so negative y values reach upward.
      drawing.PushTransform(new TranslateTransform(w*.69,h*.92));
      // The uniform scale fits a 930x315 design box. For example, 1860x400 gives min(2, 1.27) =
      // 1.27, so the picture never stretches unevenly.
      double scale=Math.Min(w/930,h/315);
      drawing.PushTransform(new ScaleTransform(scale,scale));
      var lamina=new Pen(Ui.Brush("#56849A7C"),.85);
      // Eight copies of one curve, each shifted 16 units lower.
      for(int rib=0;rib<8;rib++) {
        var rail=new StreamGeometry();
        double yOffset=rib*16;
        using(var ctx=rail.Open()) {
          ctx.BeginFigure(new Point(-293,9+yOffset),false,false);
          ctx.BezierTo(new Point(-132,-63+yOffset),new Point(54,39+yOffset),new Point(191,-52+yOffset),true,false);
          ctx.BezierTo(new Point(258,-96+yOffset),new Point(320,-101+yOffset),new Point(430,-70+yOffset),true,false);
        }
        drawing.DrawGeometry(null,lamina,rail);
      }
      var glow=Ui.Brush("#D2BC85");
      var moon=new Point(207,-206);
      drawing.DrawEllipse(Ui.Brush("#23D2BC85"),null,moon,39,39);
      drawing.DrawEllipse(glow,null,moon,24,24);
      drawing.DrawEllipse(null,new Pen(Ui.Brush("#5CD2BC85"),.8),moon,33,33);
      var vine=new Pen(Ui.Brush("#C0AE7A"),1.4) { StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round };
      double[] angles={ -165,-148,-130,-107,-87,-66,-45,-27,-9 };
      // The fixed seed replays the same sequence on every render, so the art stays the same across
      // repaints and resizes. Adding or reordering any jitter call shifts every later vine length,
      // leaf angle and star position.
      var jitter=new Random(28);
      for(int index=0;index<angles.Length;index++) {
        double theta=angles[index]*Math.PI/180;
        // Next(38,128) yields 38 to 127, so each vine reaches 193 to 282 units from the origin.
        double reach=155+jitter.Next(38,128);
        var end=new Point(Math.Cos(theta)*reach,Math.Sin(theta)*reach);
        var c1=new Point(end.X*.14-20,end.Y*.39-18);
        var c2=new Point(end.X*.72-11,end.Y*.80-18);
        var stem=new StreamGeometry();
        using(var ctx=stem.Open()) {
          // Every stem starts at (65,9), and the leaf formula below repeats these two numbers.
          ctx.BeginFigure(new Point(65,9),false,false);
          ctx.BezierTo(c1,c2,end,true,false);
        }
        drawing.DrawGeometry(null,vine,stem);
        for(int leaf=0;leaf<7;leaf++) {
          // Seven leaves sit at t = .27, .375 and so on up to .27 + 6*.105 = .90 along the stem.
          double t=.27+leaf*.105;
          double m=1-t;
          // This is the cubic Bezier formula with the stem's own start, c1, c2 and end, so each
          // leaf lands on the drawn curve. Changing the stem's start point means changing 65 and 9
          // here too.
          double x=65*m*m*m+3*m*m*t*c1.X+3*m*t*t*c2.X+t*t*t*end.X;
          double y=9*m*m*m+3*m*m*t*c1.Y+3*m*t*t*c2.Y+t*t*t*end.Y;
          // Even leaves tilt one way and odd leaves the other, each by 23 to 61 degrees off the
          // vine's direction.
          double a=angles[index]+(leaf%2==0?1:-1)*jitter.Next(23,62);
          // Leaf scale runs from .48 to just under 1.13. The color index steps by 3 per leaf and
          // by 1 per vine through the five-color palette.
          DrawLeaf(drawing,x,y,a,.48+jitter.NextDouble()*.65,Leaves[(index+leaf*3)%Leaves.Length]);
        }
        // A larger leaf caps the tip of each vine, aligned with the vine's angle.
        DrawLeaf(drawing,end.X,end.Y,angles[index],.95,Leaves[(index+2)%Leaves.Length]);
      }
      // Draws 24 small dots in the upper area; indices 0, 3, 6 and so on use the moon color.
      for(int star=0;star<24;star++) {
        double x=jitter.Next(-202,285);
        double y=jitter.Next(-282,-27);
        drawing.DrawEllipse(star%3==0
          ?glow
          :Leaves[0],null,new Point(x,y),1.2,1.2);
      }
      // These two Pops undo the scale and the translate, so the fade below is drawn in the
      // element's own pixel space.
      drawing.Pop();
      drawing.Pop();
      // The fade runs from solid backdrop green at 24% of the width to fully transparent at 54%.
      // It covers the left part of the art.
      var fade=new LinearGradientBrush(Color.FromRgb(20,41,34),Color.FromArgb(0,20,41,34),new Point(.24,0),new Point(.54,0));
      drawing.DrawRectangle(fade,null,new Rect(0,0,w,h));
    }
    /// <summary>
    /// The leaf shape is 48 units long and points along +x from its base. It is moved to (x,y),
    /// rotated by angle degrees and scaled by size, and the three Pops undo the three pushes in
    /// reverse order.
    /// </summary>
    private static void DrawLeaf(DrawingContext drawing,double x,double y,double angle,double size,Brush color) {
      drawing.PushTransform(new TranslateTransform(x,y));
      drawing.PushTransform(new RotateTransform(angle));
      drawing.PushTransform(new ScaleTransform(size,size));
      drawing.DrawGeometry(color,null,Leaf);
      drawing.DrawGeometry(null,new Pen(Ui.Brush("#3C614A"),.8),Vein);
      drawing.Pop();
      drawing.Pop();
      drawing.Pop();
    }
  }

  /// <summary>
  /// A stored item. Library serializes the whole object, so each public property name becomes a
  /// JSON key in the entries table.
  /// </summary>
  public class Entry {
    public string Id {get;set;}
    public string Original {get;set;}
    public List<string> Images {get;set;}
    public string Recognition {get;set;}
    public string Title {get;set;}
    public string Category {get;set;}
    public string Tags {get;set;}
    public string Body {get;set;}
    public string Extra {get;set;}
    public string State {get;set;}
    public string Error {get;set;}
    public int Mode {get;set;}
    public int Vision {get;set;}
    public bool ManualCategory {get;set;}
  }

  /// <summary>
  /// Connection and app preferences, saved as one JSON row. SetKey stores the API key
  /// DPAPI-encrypted and Base64-encoded in Secret.
  /// </summary>
  public class Settings {
    public string Url {get;set;}
    public string Model {get;set;}
    public string VisionModel {get;set;}
    public string Secret {get;set;}
    public string OcrLanguage {get;set;}
    public int Mode {get;set;}
    public bool SkipMode {get;set;}
    public string ConsentedUrl {get;set;}
    public bool SetupComplete {get;set;}
    /// <summary>
    /// Returns true only when Secret decrypts to non-blank text. Bad Base64, or data protected
    /// under another Windows account, yields false instead of an exception.
    /// </summary>
    public bool HasUsableKey() {
      try {
        return !string.IsNullOrWhiteSpace(Key());
      } catch(CryptographicException) {
        return false;
      } catch(FormatException) {
        return false;
      }
    }

    /// <summary>
    /// Compares the parsed endpoints rather than the raw strings. If either URL fails to parse, the
    /// result is false.
    /// </summary>
    public bool HasSameEndpoint(string url) {
      try {
        return Processing.Endpoint(Url).Equals(Processing.Endpoint(url));
      } catch(InvalidDataException) {
        return false;
      }
    }
    /// <summary>
    /// The checks run in order: parse the URL, which may throw from Endpoint, then require a model,
    /// then require a key. The key is waived when the endpoint is loopback.
    /// </summary>
    public void ValidateConnection() {
      var endpoint=Processing.Endpoint(Url);
      if(string.IsNullOrWhiteSpace(Model))
        throw new InvalidDataException("请输入文本模型名。");
      if(!endpoint.IsLoopback&&!HasUsableKey())
        throw new InvalidDataException("请输入该服务的 API 密钥。");
    }
    /// <summary>
    /// Turns only InvalidDataException into false; any other exception still propagates.
    /// </summary>
    public bool CanConnect() {
      try {
        ValidateConnection();
        return true;
      } catch(InvalidDataException) {
        return false;
      }
    }
    /// <summary>
    /// Returns "" when no secret is set. It can throw FormatException or CryptographicException,
    /// which HasUsableKey absorbs.
    /// </summary>
    public string Key() {
      if(string.IsNullOrEmpty(Secret))
        return "";
      return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Secret),null,DataProtectionScope.CurrentUser));
    }
    /// <summary>
    /// An empty value clears Secret. CurrentUser scope means only the same Windows account can
    /// decrypt it later.
    /// </summary>
    public void SetKey(string value) {
      Secret=string.IsNullOrEmpty(value)?"":Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));
    }
  }

  /// <summary>
  /// Owns one native SQLite connection handle. Dispose closes it, and every query goes through
  /// Execute.
  /// </summary>
  internal sealed class Library : IDisposable {
    public const string Inbox="待整理";
    public readonly string Root;
    public readonly string Attachments;
    private IntPtr database;
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_open_v2(byte[] path,out IntPtr db,int flags,IntPtr vfs);
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_close(IntPtr db);
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_busy_timeout(IntPtr db,int timeout);
    [DllImport("winsqlite3.dll")]
    private static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_prepare_v2(IntPtr db,byte[] sql,int size,out IntPtr stmt,IntPtr tail);
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_bind_text(IntPtr stmt,int index,byte[] text,int size,IntPtr destroy);
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_step(IntPtr stmt);
    [DllImport("winsqlite3.dll")]
    private static extern IntPtr sqlite3_column_text(IntPtr stmt,int column);
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_column_bytes(IntPtr stmt,int column);
    [DllImport("winsqlite3.dll")]
    private static extern int sqlite3_finalize(IntPtr stmt);
    /// <summary>
    /// A fresh serializer per call. The 64 MiB MaxJsonLength raises the serializer's small default
    /// so large entries still round-trip.
    /// </summary>
    public static JavaScriptSerializer Json() {
      return new JavaScriptSerializer { MaxJsonLength=64*1024*1024 };
    }
    /// <summary>
    /// Creates the attachments folder, then opens or creates forest.sqlite3 and both tables.
    /// </summary>
    public Library(string root) {
      Root=root;
      Attachments=Path.Combine(Root,"attachments");
      Directory.CreateDirectory(Attachments);
      try {
        // Flag 6 is SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, so a missing database file is
        // created.
        Check(sqlite3_open_v2(Utf8(Path.Combine(Root,"forest.sqlite3")),out database,6,IntPtr.Zero));
        // Waits up to 3000 ms on a lock held by another connection before reporting busy.
        Check(sqlite3_busy_timeout(database,3000));
        Execute("CREATE TABLE IF NOT EXISTS entries (id TEXT PRIMARY KEY, data TEXT NOT NULL)");
        Execute("CREATE TABLE IF NOT EXISTS settings (id TEXT PRIMARY KEY, data TEXT NOT NULL)");
      } catch {
        Dispose();
        throw;
      }
    }
    public List<Entry> LoadEntries() {
      // Returns newest rows first. INSERT OR REPLACE deletes and re-inserts a row under a new
      // rowid, so re-saving an entry moves it to the front.
      return Execute("SELECT data FROM entries ORDER BY rowid DESC").Select(Json().Deserialize<Entry>).ToList();
    }
    public Settings LoadSettings() {
      // With no saved row, it returns defaults that only set OcrLanguage.
      var row=Execute("SELECT data FROM settings WHERE id='default'").FirstOrDefault();
      if(row!=null)
        return Json().Deserialize<Settings>(row);
      return new Settings {OcrLanguage="zh-Hans"};
    }
    public void Save(Entry entry) {
      // Id is the primary key, so saving an existing Id overwrites that row.
      Execute("INSERT OR REPLACE INTO entries(id,data) VALUES(?,?)",entry.Id,Json().Serialize(entry));
    }
    public void Save(Settings settings) {
      Execute("INSERT OR REPLACE INTO settings(id,data) VALUES('default',?)",Json().Serialize(settings));
    }
    public string ImagePath(string name) {
      return Path.Combine(Attachments,name);
    }
    /// <summary>
    /// The C API reads strings up to a terminating NUL, so one is appended.
    /// </summary>
    private static byte[] Utf8(string value) {
      return Encoding.UTF8.GetBytes(value+"\0");
    }
    /// <summary>
    /// SQLite returns 0 for OK; any other code becomes an IOException carrying SQLite's own
    /// message.
    /// </summary>
    private void Check(int result) {
      if(result==0)
        return;
      throw new IOException("SQLite 错误 "+result+"。"+ReadText(sqlite3_errmsg(database),-1));
    }
    /// <summary>
    /// A negative length means scan to the NUL terminator; otherwise exactly that many bytes are
    /// copied. A null pointer, for example from a NULL column, gives "".
    /// </summary>
    private static string ReadText(IntPtr ptr,int length) {
      if(ptr==IntPtr.Zero)
        return "";
      if(length<0) {
        length=0;
        while(Marshal.ReadByte(ptr,length)!=0)
          length++;
      }
      var bytes=new byte[length];
      Marshal.Copy(ptr,bytes,0,length);
      return Encoding.UTF8.GetString(bytes);
    }
    private List<string> Execute(string sql,params string[] values) {
      IntPtr stmt;
      // Length -1 tells SQLite to read the SQL up to the NUL.
      Check(sqlite3_prepare_v2(database,Utf8(sql),-1,out stmt,IntPtr.Zero));
      try {
        for(int index=0;index<values.Length;index++) {
          var text=Utf8(values[index]);
          // Parameters are 1-based, and the length excludes the appended NUL. IntPtr(-1) is
          // SQLITE_TRANSIENT, which makes SQLite copy the bytes at once, since the managed array
          // may move or be collected afterwards.
          Check(sqlite3_bind_text(stmt,index+1,text,text.Length-1,new IntPtr(-1)));
        }
        var rows=new List<string>();
        int result;
        // 100 is SQLITE_ROW and 101 is SQLITE_DONE; any other step result goes to Check.
        while((result=sqlite3_step(stmt))==100) {
          // Only column 0 is read, which matches every query selecting just the data column.
          var ptr=sqlite3_column_text(stmt,0);
          // column_bytes is called after column_text so it reports the length of the UTF-8 text
          // just fetched.
          rows.Add(ReadText(ptr,sqlite3_column_bytes(stmt,0)));
        }
        if(result!=101)
          Check(result);
        return rows;
      } finally {
        // The statement is finalized even when binding or stepping throws, so it never outlives
        // the call.
        sqlite3_finalize(stmt);
      }
    }
    /// <summary>
    /// Safe to call more than once, because the handle is zeroed after closing.
    /// </summary>
    public void Dispose() {
      if(database==IntPtr.Zero)
        return;
      sqlite3_close(database);
      database=IntPtr.Zero;
    }
  }

  internal static class Ui {
    public static readonly Brush Pine=Brush("#23483A");
    public static readonly Brush Moss=Brush("#496953");
    public static readonly Brush Cream=Brush("#F2F2EB");
    public static readonly Brush Mist=Brush("#E9EEE5");
    public static readonly Brush Paper=Brush("#FEFDF8");
    public static readonly Brush Muted=Brush("#56675D");
    public static readonly Brush Ink=Brush("#20382D");
    public static readonly Brush Ivory=Brush("#F8F7EB");
    public static readonly Brush Lime=Brush("#D9E8BA");
    public static readonly Brush Line=Brush("#D4DCD1");
    /// <summary>
    /// Clone is returned because the using blocks dispose the loaded icon and the stream. The
    /// caller owns the copy.
    /// </summary>
    public static System.Drawing.Icon LoadIcon() {
      using(var stream=typeof(Ui).Assembly.GetManifestResourceStream("KnowledgeForest.Icon"))
      using(var icon=new System.Drawing.Icon(stream,48,48))
        return (System.Drawing.Icon)icon.Clone();
    }
    /// <summary>
    /// A frozen brush is immutable and can be shared, which lets the static fields above be reused
    /// everywhere.
    /// </summary>
    public static Brush Brush(string color) {
      var brush=(Brush)new BrushConverter().ConvertFromString(color);
      brush.Freeze();
      return brush;
    }
    /// <summary>
    /// Replaces the default template with a rounded Border bound to the button's own Background,
    /// BorderBrush, BorderThickness and Padding. With a custom background the button has no
    /// outline; otherwise it gets a 1px Line border.
    /// </summary>
    public static Button Button(string text,Action action,Brush background=null,Brush foreground=null,double radius=13) {
      var button=new Button {
        Content=text,
        Padding=new Thickness(15,8,15,8),
        MinHeight=37,
        Margin=new Thickness(0,0,8,6),
        Foreground=foreground??Pine,
        Background=background??Paper,
        BorderBrush=Line,
        BorderThickness=background==null?new Thickness(1):new Thickness(0),
        Cursor=Cursors.Hand,
        HorizontalContentAlignment=HorizontalAlignment.Center
      };
      var frame=new FrameworkElementFactory(typeof(Border),"Frame");
      frame.SetValue(Border.CornerRadiusProperty,new CornerRadius(radius));
      frame.SetBinding(Border.BackgroundProperty,Template("Background"));
      frame.SetBinding(Border.BorderBrushProperty,Template("BorderBrush"));
      frame.SetBinding(Border.BorderThicknessProperty,Template("BorderThickness"));
      frame.SetBinding(Border.PaddingProperty,Template("Padding"));
      var presenter=new FrameworkElementFactory(typeof(ContentPresenter));
      presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty,true);
      presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty,Template("HorizontalContentAlignment"));
      presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
      frame.AppendChild(presenter);
      var style=new ControlTemplate(typeof(Button)) { VisualTree=frame };
      var hover=new Trigger { Property=UIElement.IsMouseOverProperty,Value=true };
      // When several triggers hold at once, the later one wins. Pressing implies hovering, so .73
      // overrides .83, and disabled, added last, overrides both with .45.
      hover.Setters.Add(new Setter(UIElement.OpacityProperty,.83,"Frame"));
      style.Triggers.Add(hover);
      var pressed=new Trigger { Property=System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty,Value=true };
      pressed.Setters.Add(new Setter(UIElement.OpacityProperty,.73,"Frame"));
      style.Triggers.Add(pressed);
      var disabled=new Trigger { Property=UIElement.IsEnabledProperty,Value=false };
      disabled.Setters.Add(new Setter(UIElement.OpacityProperty,.45,"Frame"));
      style.Triggers.Add(disabled);
      button.Template=style;
      button.Click+=(_,__)=>action();
      return button;
    }
    /// <summary>
    /// Binds a template part to a property of the control that uses the template.
    /// </summary>
    private static System.Windows.Data.Binding Template(string name) {
      return new System.Windows.Data.Binding(name) { RelativeSource=new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) };
    }
    /// <summary>
    /// PART_ContentHost is the name the TextBox template needs for its editing area. Making it
    /// unfocusable leaves keyboard focus on the text itself, and the trigger turns the border Moss
    /// while focus is inside.
    /// </summary>
    public static void StyleInput(Control input) {
      input.Background=Paper;
      input.Foreground=Ink;
      input.BorderBrush=Line;
      input.BorderThickness=new Thickness(1);
      input.Padding=new Thickness(13,9,13,9);
      input.MinHeight=41;
      input.Margin=new Thickness(0,0,0,10);
      input.VerticalContentAlignment=VerticalAlignment.Center;
      var frame=new FrameworkElementFactory(typeof(Border),"Field");
      frame.SetValue(Border.CornerRadiusProperty,new CornerRadius(11));
      frame.SetBinding(Border.BackgroundProperty,Template("Background"));
      frame.SetBinding(Border.BorderBrushProperty,Template("BorderBrush"));
      frame.SetBinding(Border.BorderThicknessProperty,Template("BorderThickness"));
      var host=new FrameworkElementFactory(typeof(ScrollViewer),"PART_ContentHost");
      host.SetValue(UIElement.FocusableProperty,false);
      frame.AppendChild(host);
      var style=new ControlTemplate(input.GetType()) { VisualTree=frame };
      var focus=new Trigger { Property=UIElement.IsKeyboardFocusWithinProperty,Value=true };
      focus.Setters.Add(new Setter(Border.BorderBrushProperty,Moss,"Field"));
      style.Triggers.Add(focus);
      input.Template=style;
    }
    public static Label FieldLabel(string text,Control target) {
      return new Label {
        Content=text,
        Target=target,
        Foreground=Pine,
        FontWeight=FontWeights.SemiBold,
        FontSize=12,
        Padding=new Thickness(0,1,0,5)
      };
    }
    public static TextBlock Text(string text,int size=14) {
      return new TextBlock { Text=text,FontSize=size,Foreground=Pine,TextWrapping=TextWrapping.Wrap };
    }
    /// <summary>
    /// Adds a label and then the box to the panel, and the label's Target lets its access key focus
    /// the box. Single-line boxes cap at 49 high; multiline ones grow from 78 to 245 and then
    /// scroll. A null value shows as empty.
    /// </summary>
    public static TextBox Field(Panel panel,string label,string value,bool multiline=false,bool readOnly=false) {
      var box=new TextBox {
        Text=value??"",
        MaxHeight=multiline?245:49,
        AcceptsReturn=multiline,
        TextWrapping=TextWrapping.Wrap,
        IsReadOnly=readOnly,
        VerticalScrollBarVisibility=multiline?ScrollBarVisibility.Auto:ScrollBarVisibility.Disabled
      };
      StyleInput(box);
      if(multiline) {
        box.MinHeight=78;
        box.VerticalContentAlignment=VerticalAlignment.Stretch;
      }
      // This runs after StyleInput so Cream overrides the Paper background it set.
      if(readOnly)
        box.Background=Cream;
      panel.Children.Add(FieldLabel(label,box));
      panel.Children.Add(box);
      return box;
    }
    /// <summary>
    /// A selected value of -1 leaves nothing chosen. Unlike Field, the caller must add the box to a
    /// panel itself.
    /// </summary>
    public static ComboBox Choices(IEnumerable<string> choices,int selected) {
      return new ComboBox {
        ItemsSource=choices,
        SelectedIndex=selected,
        MinHeight=40,
        Padding=new Thickness(10,6,10,6),
        Background=Paper,
        BorderBrush=Line,
        Foreground=Ink,
        Margin=new Thickness(0,0,0,12)
      };
    }
  }
}
