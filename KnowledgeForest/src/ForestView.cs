using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace KnowledgeForest {
  /// <summary>
  /// The main area: a header on the canopy that says where the user is, then the branches and
  /// leaves of that place as tiles.
  /// </summary>
  internal sealed class ForestView:DockPanel {
    private readonly Action<string> navigate;
    private readonly Action<Entry> openEntry;
    private readonly WrapPanel trail=new WrapPanel { VerticalAlignment=VerticalAlignment.Center };
    private readonly TextBlock count=Ui.Text("",13);
    private readonly Button inbox;
    private readonly WrapPanel tiles=new WrapPanel { Margin=new Thickness(28,20,28,24) };
    private readonly ScrollViewer scroller;
    public ForestView(Action<string> navigate,Action<Entry> openEntry,Action import,Action paste) {
      this.navigate=navigate;
      this.openEntry=openEntry;
      var header=new Grid { MinHeight=176 };
      header.Children.Add(new Canopy());
      var overlay=new StackPanel { Margin=new Thickness(34,26,34,16),VerticalAlignment=VerticalAlignment.Bottom };
      overlay.Children.Add(trail);
      count.Foreground=Ui.Lime;
      count.Margin=new Thickness(0,4,0,14);
      overlay.Children.Add(count);
      var buttons=new WrapPanel();
      buttons.Children.Add(Ui.Button("导入图片(_I)",import,Ui.Lime,Ui.Pine));
      buttons.Children.Add(Ui.Button("粘贴(_V)",paste,Ui.Ivory,Ui.Pine));
      inbox=Ui.Button("",()=>navigate(Library.Inbox),Ui.Moss,Ui.Ivory);
      buttons.Children.Add(inbox);
      overlay.Children.Add(buttons);
      header.Children.Add(overlay);
      SetDock(header,Dock.Top);
      Children.Add(header);
      scroller=new ScrollViewer { Content=tiles,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,PanningMode=PanningMode.VerticalOnly };
      Children.Add(scroller);
    }
    public void Render(string category,string query,IEnumerable<string> branches,List<Entry> entries,int inboxCount,int total,Func<string,int> countOf,string selectedId,bool resetScroll) {
      trail.Children.Clear();
      if(query.Length>0)
        Place("search","搜索“"+query+"”");
      else if(category==Library.Inbox)
        Place("inbox",Library.Inbox);
      else if(category.Length==0)
        Place("tree","整片森林");
      else {
        Place("tree",null);
        trail.Children.Add(Link("森林",""));
        var parts=category.Split('/');
        for(int depth=1;depth<=parts.Length;depth++) {
          trail.Children.Add(Heading(" / ",18));
          if(depth<parts.Length)
            trail.Children.Add(Link(parts[depth-1],string.Join("/",parts.Take(depth))));
          else
            trail.Children.Add(Heading(parts[depth-1],24));
        }
      }
      count.Text=query.Length>0||category.Length>0?"这里 "+entries.Count+" 片叶子 · 森林共 "+total+" 片":"森林共 "+total+" 片叶子";
      inbox.Content=Library.Inbox+"  "+inboxCount;
      AutomationProperties.SetName(inbox,Library.Inbox+" "+inboxCount+" 片");
      tiles.Children.Clear();
      foreach(var branch in branches)
        tiles.Children.Add(Tile("branch",branch.Substring(branch.LastIndexOf('/')+1),countOf(branch)+" 片叶子",null,false,()=>navigate(branch)));
      foreach(var entry in entries)
        tiles.Children.Add(Tile("leaf",entry.Title,entry.State=="已完成"?null:entry.State,entry.Tags,entry.Id==selectedId,()=>openEntry(entry)));
      if(tiles.Children.Count==0) {
        var empty=Ui.Text(query.Length>0?"没有找到相关的叶片。":category==Library.Inbox?"待整理里没有叶片。":"这里还没有叶片。可以粘贴、拖入或导入图片。",14);
        empty.Foreground=Ui.Muted;
        empty.Margin=new Thickness(6,10,0,0);
        tiles.Children.Add(empty);
      }
      if(resetScroll)
        scroller.ScrollToTop();
    }
    private void Place(string glyph,string title) {
      trail.Children.Add(new ForestGlyph(glyph,Ui.Lime) { Width=26,Height=26,Margin=new Thickness(0,0,10,0),VerticalAlignment=VerticalAlignment.Center });
      if(title!=null)
        trail.Children.Add(Heading(title,24));
    }
    private static TextBlock Heading(string text,int size) {
      var heading=Ui.Text(text,size);
      heading.Foreground=Ui.Ivory;
      heading.FontWeight=FontWeights.SemiBold;
      heading.VerticalAlignment=VerticalAlignment.Center;
      return heading;
    }
    private Button Link(string text,string path) {
      var link=Ui.Button("",()=>navigate(path),Brushes.Transparent,Ui.Lime,8);
      link.Content=new TextBlock { Text=text,FontSize=18 };
      link.Padding=new Thickness(4,2,4,2);
      link.MinHeight=0;
      link.Margin=new Thickness(0);
      link.VerticalAlignment=VerticalAlignment.Center;
      return link;
    }
    private static Button Tile(string glyph,string title,string state,string tags,bool selected,Action open) {
      var content=new StackPanel();
      content.Children.Add(new ForestGlyph(glyph,selected?Ui.Pine:Ui.Moss) { Width=24,Height=24,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,8) });
      var name=Ui.Text(title,15);
      name.FontWeight=FontWeights.SemiBold;
      name.MaxHeight=44;
      name.TextTrimming=TextTrimming.CharacterEllipsis;
      content.Children.Add(name);
      if(state!=null) {
        var mark=Ui.Text(state,12);
        mark.Foreground=Ui.Brush("#795329");
        mark.Margin=new Thickness(0,4,0,0);
        content.Children.Add(mark);
      }
      if(!string.IsNullOrWhiteSpace(tags)) {
        var line=Ui.Text(tags,12);
        line.Foreground=Ui.Muted;
        line.TextWrapping=TextWrapping.NoWrap;
        line.TextTrimming=TextTrimming.CharacterEllipsis;
        line.Margin=new Thickness(0,4,0,0);
        content.Children.Add(line);
      }
      var tile=Ui.Button("",open,selected?Ui.Lime:Ui.Paper,Ui.Pine,16);
      tile.Content=content;
      tile.Width=214;
      tile.MinHeight=112;
      tile.Padding=new Thickness(16,14,16,14);
      tile.Margin=new Thickness(0,0,14,14);
      tile.BorderThickness=new Thickness(1);
      tile.HorizontalContentAlignment=HorizontalAlignment.Stretch;
      AutomationProperties.SetName(tile,title);
      return tile;
    }
  }
}
