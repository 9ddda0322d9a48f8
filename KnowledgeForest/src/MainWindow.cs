/*
 * Main window of a desktop note collector. It loads entries and settings from a Library and shows
 * the entries as a category forest with a sliding reader panel. New material arrives by drag-drop,
 * paste or file import and flows through Receive, Submit, an optional Confirm dialog and the
 * saving of image files and the entry. From there Run performs local OCR and/or model organization
 * asynchronously, keeping one CancellationTokenSource per entry id in jobs. The entries list,
 * selectedCategory, selectedEntryId and editingEntryId are shared state; RefreshForest reads them
 * to re-render both the forest and the reader, and most mutations call it afterwards.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace KnowledgeForest {
    /// <summary>
    /// Closing the window only hides it, so running jobs keep going; only Exit really shuts the
    /// application down.
    /// </summary>
    sealed class MainWindow : Window {
        readonly Library library;
        Settings settings;
        readonly List<Entry> entries;
        /// <summary>
        /// Keyed by entry id. A key is present only while a Run for that entry is in flight. Run
        /// and Retry use it to refuse duplicates, and ShowDetail uses it to decide whether a cancel
        /// button can be offered.
        /// </summary>
        readonly Dictionary<string, CancellationTokenSource> jobs = new Dictionary<string, CancellationTokenSource>();
        readonly ForestView forest;
        readonly Border reader;
        readonly Button closeReader;
        /// <summary>
        /// editingEntryId selects which entry ShowDetail renders as editable fields; it only
        /// matters when it equals the entry being shown.
        /// </summary>
        string selectedEntryId, editingEntryId;
        readonly TextBox search = new TextBox();
        readonly StackPanel detail = new StackPanel();
        readonly TextBlock notice = Ui.Text("", 14);
        /// <summary>
        /// The empty string means the root view. Library.Inbox is a virtual view that also lists
        /// unfinished entries from any category.
        /// </summary>
        string selectedCategory = "";
        /// <summary>
        /// Set only by Exit. It lets Closing proceed and makes Run's finally block skip saving and
        /// UI updates.
        /// </summary>
        bool exit;
        /// <summary>
        /// True while a Confirm dialog is open. Receive and Submit return early on it, so drops or
        /// pastes arriving during the modal dialog are ignored instead of stacking dialogs.
        /// </summary>
        bool confirming;

        public MainWindow(Library library) {
            // At construction no job can be running yet, so an entry still marked "处理中" was left
            // by an interrupted run. It is reset to "待处理" with an explanatory error and saved
            // again.
            this.library=library; settings=library.LoadSettings(); entries=library.LoadEntries(); foreach(var e in entries.Where(e=>e.State=="处理中")){e.State="待处理";e.Error="上次处理因应用关闭而中断，可继续重试。";library.Save(e);}
            // The native icon handle is disposed once it has been copied into a BitmapSource.
            // Freezing makes that bitmap immutable so it can be reused by the header image and by
            // every dialog.
            Title="拾枝集";using(var iconHandle = Ui.LoadIcon()) {Icon = Imaging.CreateBitmapSourceFromHIcon(iconHandle.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(48, 48));Icon.Freeze();}
            // The preview drag handlers accept only data that Capture.Supports, and only when the
            // source allows Copy. Because the drop is handled at the window's preview stage, child
            // controls never receive it. Closing is cancelled and turned into Hide unless exit is
            // set.
            Width=1190;Height=800;MinWidth=690;MinHeight=490;Background=Ui.Cream;UseLayoutRounding=true;TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);FontFamily=new FontFamily("Microsoft YaHei UI");FontSize=14;WindowStartupLocation=WindowStartupLocation.CenterScreen;AllowDrop=true;PreviewDragOver+=(sender,e)=>{if(Capture.Supports(e.Data)&&(e.AllowedEffects&DragDropEffects.Copy)!=0){e.Effects=DragDropEffects.Copy;e.Handled=true;}};PreviewDrop+=(sender,e)=>{if(Capture.Supports(e.Data)&&(e.AllowedEffects&DragDropEffects.Copy)!=0){e.Effects=DragDropEffects.Copy;e.Handled=true;ReceiveDrop(e.Data);}};Closing+=(sender,e)=>{if(!exit){e.Cancel=true;Hide();}};
            var root=new DockPanel();Content=root;
            var top=new DockPanel{Margin=new Thickness(34,12,34,13)};DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
            var mark=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
            mark.Children.Add(new Image{Source=Icon,Height=34,Width=34,Margin=new Thickness(0,0,9,0)});
            var title=Ui.Text("拾枝集",18);title.FontWeight=FontWeights.SemiBold;title.VerticalAlignment=VerticalAlignment.Center;mark.Children.Add(title);
            // The brand button navigates to the root category "" and shows the icon and title
            // instead of its text.
            var brand=Ui.Button("拾枝集",()=>Navigate(""),Brushes.Transparent,Ui.Pine,10);brand.Content=mark;brand.Padding=new Thickness(0,0,9,0);brand.Margin=new Thickness(0);AutomationProperties.SetName(brand,"拾枝集首页");DockPanel.SetDock(brand,Dock.Left);top.Children.Add(brand);
            var settingsButton=Ui.Button("设置(_S)",SettingsDialog,Ui.Mist,Ui.Pine,18);settingsButton.Margin=new Thickness(15,0,0,0);DockPanel.SetDock(settingsButton,Dock.Right);top.Children.Add(settingsButton);
            var searchBox=new Border{Background=Ui.Paper,BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(18),Padding=new Thickness(10,0,9,0),Margin=new Thickness(14,0,0,0),MaxWidth=360,HorizontalAlignment=HorizontalAlignment.Right,MinHeight=37};
            // Column 0 holds the search glyph. The hint and the transparent TextBox share column
            // 1, so the hint stays visible behind the empty box.
            var searchGrid=new Grid();searchGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(25)});searchGrid.ColumnDefinitions.Add(new ColumnDefinition{MinWidth=163});searchBox.Child=searchGrid;
            searchGrid.Children.Add(new ForestGlyph("search",Ui.Muted){Width=20,Height=20,VerticalAlignment=VerticalAlignment.Center});
            // Hit testing is disabled so clicks on the hint reach the TextBox underneath.
            var hint=Ui.Text("搜索资料",13);hint.Foreground=Ui.Muted;hint.VerticalAlignment=VerticalAlignment.Center;hint.IsHitTestVisible=false;hint.Margin=new Thickness(3,0,0,0);Grid.SetColumn(hint,1);searchGrid.Children.Add(hint);
            search.Padding=new Thickness(3,7,5,6);search.BorderThickness=new Thickness(0);search.Background=Brushes.Transparent;search.Foreground=Ui.Ink;AutomationProperties.SetName(search,"搜索资料");Grid.SetColumn(search,1);searchGrid.Children.Add(search);
            top.Children.Add(searchBox);
            notice.Margin=new Thickness(32,5,30,8);notice.Foreground=Ui.Muted;notice.FontSize=12;DockPanel.SetDock(notice,Dock.Bottom);root.Children.Add(notice);
            var main=new Grid();root.Children.Add(main);
            // ForestView receives callbacks, so its navigation, opening, import and paste all
            // route back into this window.
            forest=new ForestView(Navigate,OpenEntry,Import,Paste);main.Children.Add(forest);
            var side=new DockPanel();var header=new DockPanel{Margin=new Thickness(22,0,18,0)};var shell=new Border{Child=header,BorderBrush=Ui.Line,BorderThickness=new Thickness(0,0,0,1),Padding=new Thickness(0,12,0,10),Margin=new Thickness(0,0,0,18)};DockPanel.SetDock(shell,Dock.Top);side.Children.Add(shell);
            var sideTitle=Ui.Text("叶片详情",15);sideTitle.FontWeight=FontWeights.SemiBold;sideTitle.Foreground=Ui.Muted;sideTitle.VerticalAlignment=VerticalAlignment.Center;DockPanel.SetDock(sideTitle,Dock.Left);header.Children.Add(sideTitle);
            closeReader=Ui.Button("关闭阅读 ×",CloseEntry,Ui.Cream,Ui.Pine,16);closeReader.HorizontalAlignment=HorizontalAlignment.Right;closeReader.Margin=new Thickness(0);header.Children.Add(closeReader);
            var scroller=new ScrollViewer{Content=detail,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,PanningMode=PanningMode.VerticalOnly};detail.Margin=new Thickness(23,0,23,24);side.Children.Add(scroller);
            // The reader sits in the same grid cell as the forest and overlays its right side. It
            // stays collapsed until ShowDetail is given an entry.
            reader=new Border{Child=side,Background=Ui.Paper,BorderBrush=Ui.Line,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(22),Visibility=Visibility.Collapsed,Width=453,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,7,24,8),Effect=new DropShadowEffect{BlurRadius=34,Opacity=.16,ShadowDepth=6,Color=Color.FromRgb(26,50,38)}};main.Children.Add(reader);
            // Any change to the search text drops the open entry and re-renders with the scroll
            // reset. The hint is shown only while the box is empty.
            search.TextChanged+=(_, __)=>{hint.Visibility=search.Text.Length==0?Visibility.Visible:Visibility.Collapsed;selectedEntryId=null;RefreshForest(null,resetScroll:true);};
            // Escape closes the reader only when it is visible. Ctrl+V imports into the library
            // only when focus is not in a TextBox, so ordinary text pasting still works. The
            // Modifiers check requires exactly Control, so Ctrl+Shift+V is not intercepted.
            PreviewKeyDown+=(sender,e)=>{if(e.Key==Key.Escape&&reader.IsVisible){CloseEntry();e.Handled=true;}else if((Keyboard.Modifiers==ModifierKeys.Control)&&e.Key==Key.F){search.Focus();e.Handled=true;}else if((Keyboard.Modifiers==ModifierKeys.Control)&&e.Key==Key.V&&!(Keyboard.FocusedElement is TextBox)){Paste();e.Handled=true;}};
            // Initial render of the root view with no entry selected.
            RefreshForest(null);
        }

        public void Open() {
            Show();
            // Show alone does not restore a minimized window, so the state is reset before
            // Activate.
            if(WindowState==WindowState.Minimized)WindowState=WindowState.Normal;
            Activate();
        }

        public void Exit() {
            // exit is set before Shutdown so that the Closing handler lets the window close.
            // Cancelled jobs will see exit in their finally block and skip their UI work.
            exit=true;foreach(var job in jobs.Values)job.Cancel();Application.Current.Shutdown();
        }

        /// <summary>
        /// Expands every category path into all of its prefixes. For example, "a/b/c" yields "a",
        /// "a/b" and "a/b/c". Blank categories and the Inbox are excluded, duplicates are removed
        /// and the result is sorted.
        /// </summary>
        string[] Categories() {return entries.Select(x=>x.Category).Where(x=>!string.IsNullOrWhiteSpace(x)&&x!=Library.Inbox).SelectMany(path=>{var parts=path.Split('/');return Enumerable.Range(1,parts.Length).Select(depth=>string.Join("/",parts.Take(depth)));}).Distinct().OrderBy(x=>x).ToArray();}

        void Navigate(string category) {
            selectedCategory=category;selectedEntryId=null;
            // Clearing the search raises TextChanged, which already refreshes with the scroll
            // reset, so the explicit refresh only runs when the box was already empty.
            if(search.Text.Length>0)search.Clear();else RefreshForest(null,resetScroll:true);
        }

        void OpenEntry(Entry entry) {
            // Entering an entry always leaves edit mode. RefreshForest with the id selects the
            // entry and fills the reader.
            editingEntryId=null;selectedEntryId=entry.Id;RefreshForest(entry.Id);
            // Slides the reader in from 17 units to the right over 190 ms.
            reader.RenderTransform=new TranslateTransform();reader.RenderTransform.BeginAnimation(TranslateTransform.XProperty,new DoubleAnimation(17,0,TimeSpan.FromMilliseconds(190)));
            // The casts rely on the layout built in the constructor: reader.Child is the side
            // DockPanel, whose child 0 is the header border and child 1 is the ScrollViewer.
            var shellFrame=(DockPanel)reader.Child;var scroller=(ScrollViewer)shellFrame.Children[1];scroller.ScrollToTop();closeReader.Focus();
        }

        void CloseEntry() {selectedEntryId=null;RefreshForest(null);search.Focus();}

        /// <summary>
        /// An empty category matches everything. The Inbox matches entries filed in it plus every
        /// entry not in "已完成". Any other category matches itself and its descendants, and the
        /// appended "/" keeps "a" from matching "ab".
        /// </summary>
        static bool MatchesCategory(Entry entry, string category) {
            if(category.Length==0)return true;
            if(category==Library.Inbox)return entry.Category==Library.Inbox||entry.State!="已完成";
            return entry.Category==category||entry.Category.StartsWith(category+"/",StringComparison.Ordinal);
        }

        /// <summary>
        /// A non-null entryId forces that entry to be selected. preserveDetail leaves the reader
        /// contents untouched, and resetScroll is forwarded to the forest.
        /// </summary>
        void RefreshForest(string entryId, bool preserveDetail=false, bool resetScroll=false) {
            // If no entry carries the selected category any more, for example after the last one
            // was moved, the view falls back to the root. The virtual Inbox is exempt from this
            // check.
            var categories=Categories();if(selectedCategory.Length>0&&selectedCategory!=Library.Inbox&&!categories.Contains(selectedCategory))selectedCategory="";
            // If the requested entry would not match the current view, the view switches to that
            // entry's own category.
            if(entryId!=null&&entries.FirstOrDefault(x=>x.Id==entryId) is Entry selected&&!MatchesCategory(selected,selectedCategory))selectedCategory=selected.Category;
            if(entryId!=null)selectedEntryId=entryId;
            var query=search.Text.Trim();
            var prefix=selectedCategory.Length==0?"":selectedCategory+"/";
            // Branches are the direct children of the current category, and are only shown when
            // there is no search and the view is not the Inbox. With prefix "a/", "a/b" qualifies
            // but "a/b/c" does not because another "/" follows the prefix.
            var branches=query.Length==0&&selectedCategory!=Library.Inbox?categories.Where(x=>x.StartsWith(prefix,StringComparison.Ordinal)&&x.IndexOf('/',prefix.Length)<0):Enumerable.Empty<string>();
            IEnumerable<Entry> matching=entries;
            // A search scans all entries across their joined text fields, case-insensitively in
            // the current culture, and ignores the category. Without a search, the Inbox uses
            // MatchesCategory, and any other view lists only entries whose category is exactly the
            // selected one, not descendants.
            if(query.Length>0)matching=matching.Where(x=>string.Join("\n",new[]{x.Title,x.Tags,x.Original,x.Recognition,x.Body,x.Extra,x.Category}).IndexOf(query,StringComparison.CurrentCultureIgnoreCase)>=0);
            else if(selectedCategory==Library.Inbox)matching=matching.Where(x=>MatchesCategory(x,Library.Inbox));
            else matching=matching.Where(x=>x.Category==selectedCategory);
            // This may be null when nothing is selected or the id is stale; ShowDetail then hides
            // the reader.
            var current=entries.FirstOrDefault(x=>x.Id==selectedEntryId);
            if(entryId!=null&&current!=null&&query.Length==0&&selectedCategory!=Library.Inbox&&current.Category!=selectedCategory){selectedCategory=current.Category;RefreshForest(entryId,preserveDetail);return;}
            var branchCounts=new Dictionary<string,int>();int inbox=0;
            // Each non-Inbox entry increments the count of every prefix of its path, so "a/b" adds
            // one to "a" and one to "a/b". The inbox counter uses MatchesCategory, so an
            // unfinished entry is counted both there and in its own branches.
            foreach(var item in entries){if(MatchesCategory(item,Library.Inbox))inbox++;if(item.Category==Library.Inbox)continue;var path="";foreach(var part in item.Category.Split('/')){path=path.Length==0?part:path+"/"+part;int count;branchCounts.TryGetValue(path,out count);branchCounts[path]=count+1;}}
            // The count callback returns the inbox tally for the Inbox key, the cached branch
            // count for other keys, and 0 for unknown paths.
            var results=matching.ToList();forest.Render(selectedCategory,query,branches,results,inbox,entries.Count,key=>key==Library.Inbox?inbox:branchCounts.TryGetValue(key,out var cached)?cached:0,selectedEntryId,resetScroll:resetScroll);
            if(!preserveDetail)ShowDetail(current);
        }

        void ShowDetail(Entry entry) {
            // The panel is rebuilt from scratch on every call, which is how the edit and cancel
            // buttons switch modes.
            detail.Children.Clear();reader.Visibility=entry==null?Visibility.Collapsed:Visibility.Visible;if(entry==null)return;
            var heading=Ui.Text(entry.Title,29);heading.FontWeight=FontWeights.SemiBold;heading.Margin=new Thickness(0,0,0,10);detail.Children.Add(heading);
            var meta=Ui.Text(entry.Category.Replace("/","  /  ")+"  ·  "+entry.State,12);meta.Foreground=Ui.Muted;detail.Children.Add(meta);
            if(!string.IsNullOrWhiteSpace(entry.Error)){var err=Ui.Text(entry.Error,13);err.Margin=new Thickness(0,9,0,0);err.Foreground=Ui.Brush("#795329");detail.Children.Add(err);}
            var actions=new WrapPanel{Margin=new Thickness(0,12,0,3)};detail.Children.Add(actions);
            var processing=entry.State=="处理中";
            // Cancel is offered only when a job exists for the entry. Entries that are neither
            // processing nor "已完成" get a plain retry and a retry that reopens the mode and vision
            // choices.
            if(processing){if(jobs.ContainsKey(entry.Id))actions.Children.Add(Ui.Button("取消处理",()=>jobs[entry.Id].Cancel()));}
            else if(entry.State!="已完成"){actions.Children.Add(Ui.Button("重试",()=>Retry(entry,false),Ui.Pine,Ui.Ivory));actions.Children.Add(Ui.Button("调整整理方式",()=>Retry(entry,true)));}
            if(!processing&&editingEntryId==entry.Id){
                var title=Ui.Field(detail,"标题",entry.Title,false);
                var category=Ui.Field(detail,"分类路径（以 / 分隔）",entry.Category,false);
                var tags=Ui.Field(detail,"标签（以逗号分隔）",entry.Tags,false);
                var body=Ui.Field(detail,"整理正文",entry.Body,true);
                // The supplement field exists only when Mode is nonzero, matching SaveEdits, which
                // blanks Extra for mode 0.
                var extra=entry.Mode==0?null:Ui.Field(detail,"AI 补充",entry.Extra,true);
                actions.Children.Add(Ui.Button("保存修改",()=>SaveEdits(entry,title.Text,category.Text,tags.Text,body.Text,extra==null?"":extra.Text),Ui.Pine,Ui.Ivory));
                actions.Children.Add(Ui.Button("取消编辑",()=>{editingEntryId=null;ShowDetail(entry);}));title.Focus();
            }else{
                if(!processing)actions.Children.Add(Ui.Button("编辑叶片",()=>{editingEntryId=entry.Id;ShowDetail(entry);}));
                // Tags are split on the ASCII comma, the full-width comma and the enumeration
                // comma, and blank pieces are dropped. For example, "a，b、 c" becomes three chips.
                if(!string.IsNullOrWhiteSpace(entry.Tags)){var tags=new WrapPanel{Margin=new Thickness(0,6,0,6)};foreach(var tag in entry.Tags.Split(new[]{',','，','、'},StringSplitOptions.RemoveEmptyEntries))if(!string.IsNullOrWhiteSpace(tag))tags.Children.Add(new Border{Child=Ui.Text(tag.Trim(),12),Background=Ui.Cream,CornerRadius=new CornerRadius(9),Padding=new Thickness(8,3,8,4),Margin=new Thickness(0,0,5,5)});detail.Children.Add(tags);}
                ReadingSection(detail,"整理正文",entry.Body);
                ReadingSection(detail,"AI 补充",entry.Extra);
            }
            var hasSources=!string.IsNullOrWhiteSpace(entry.Original)||!string.IsNullOrWhiteSpace(entry.Recognition)||entry.Images.Count>0;
            if(!hasSources)return;
            var sources=new StackPanel{Margin=new Thickness(11,0,0,3)};
            // The sources section starts expanded when there is no organized body yet, since the
            // raw material is then the only content.
            detail.Children.Add(new Expander{Header="原始资料与识别结果",Content=sources,IsExpanded=string.IsNullOrWhiteSpace(entry.Body),Foreground=Ui.Pine,Margin=new Thickness(0,10,0,0)});
            // Vision 1 means the recognition came from local OCR; the other image modes are
            // labelled as vision-model output.
            ReadingSection(sources,"原文",entry.Original);ReadingSection(sources,entry.Vision==1?"本机 OCR 结果":"视觉识别结果",entry.Recognition);
            // Each stored image is decoded at width 480 and capped at 320 units high; unreadable
            // files become a text placeholder via Preview.
            if(entry.Images.Count>0){var imageTitle=Ui.Text("原图",15);imageTitle.Margin=new Thickness(0,9,0,6);sources.Children.Add(imageTitle);foreach(var name in entry.Images)sources.Children.Add(Preview(()=>File.OpenRead(library.ImagePath(name)),480,320));}
        }

        /// <summary>
        /// Blank values add nothing. A read-only borderless TextBox is used instead of a TextBlock,
        /// so the text can be selected and copied.
        /// </summary>
        static void ReadingSection(Panel panel, string label, string value) {
            if(string.IsNullOrWhiteSpace(value))return;
            var heading=Ui.Text(label,16); heading.FontWeight=FontWeights.SemiBold; heading.Margin=new Thickness(0,11,0,6); panel.Children.Add(heading);
            var body=new TextBox{Text=value,FontSize=14,Foreground=Ui.Ink,Background=Brushes.Transparent,BorderThickness=new Thickness(0),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Padding=new Thickness(0),Margin=new Thickness(0,0,0,6)};
            body.SetValue(TextBlock.LineHeightProperty,24.0);AutomationProperties.SetName(body,label);panel.Children.Add(body);
        }

        /// <summary>
        /// Validation rules: the title must be non-blank and at most 250 characters after trimming.
        /// The category must have 1 to 6 trimmed segments, each 1 to 80 characters and without
        /// newlines. The Inbox may stand alone but cannot be the root of a deeper path. For
        /// example, " a / b " normalizes to "a/b", while "a//b" fails on the empty middle segment.
        /// </summary>
        void SaveEdits(Entry entry,string title,string category,string tags,string body,string extra) {
            var parts=category.Split('/');var normalized=parts.Select(x=>x.Trim()).ToArray();
            if(string.IsNullOrWhiteSpace(title)||title.Trim().Length>250||normalized.Length>6||normalized.Any(x=>x.Length>80||x.Contains("\n")||x.Length==0)||(normalized.Length>1&&normalized[0]==Library.Inbox)){notice.Text="请填写标题（最多 250 字）及有效的分类路径（最多 6 级）。";return;}
            // The entry is deep-copied through a JSON round trip, so a failed Save leaves the
            // in-memory entry unchanged; the list slot is replaced only after the save succeeds.
            var next=Library.Json().Deserialize<Entry>(Library.Json().Serialize(entry));
            // ManualCategory is sticky. It becomes true once the user changes the category and
            // then stays true, which stops Run from overwriting the category with the model's
            // choice.
            next.Title=title.Trim();next.Category=string.Join("/",normalized);next.ManualCategory=entry.ManualCategory||next.Category!=entry.Category;next.Tags=tags.Trim();next.Body=body;next.Extra=entry.Mode==0?"":extra;
            try{library.Save(next);}catch(Exception error){MessageBox.Show(this,error.Message,"保存失败");return;}
            entries[entries.IndexOf(entry)]=next;editingEntryId=null;RefreshForest(next.Id);notice.Text="修改已保存。";
        }

        static FrameworkElement Preview(Func<Stream> open, int size, int height) {
            // The stream is disposed after decoding; any exception, from opening or decoding,
            // yields a text placeholder instead of an image.
            try{using(var stream=open())return new Image{Source=Capture.Decode(stream,size),MaxHeight=height,Stretch=Stretch.Uniform,Margin=new Thickness(0,4,0,8),HorizontalAlignment=HorizontalAlignment.Left};}catch(Exception){return Ui.Text("图片预览无法读取。",14);}
        }

        /// <summary>
        /// Drops are deferred to Background priority so the drop handler returns before any modal
        /// confirmation dialog is shown.
        /// </summary>
        public void ReceiveDrop(IDataObject data) {Receive(()=>Capture.Read(data),true);}

        void Paste() {Receive(() => Capture.Read(Clipboard.GetDataObject()),false);}

        void Import() {
            var picker=new OpenFileDialog{Multiselect=true,Title="导入图片",Filter="图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|所有文件|*.*"};if(picker.ShowDialog(this)!=true)return;
            // The file paths are read inside the callback, so read failures go through Receive's
            // error handling like the other sources.
            Receive(()=>{var capture=new Capture();capture.ReadFiles(picker.FileNames);return capture;},false);
        }

        void Receive(Func<Capture> read, bool defer) {
            if(confirming)return;Capture capture;
            // Read failures are not thrown on. They become an empty Capture carrying the message,
            // which Submit then reports in the notice line.
            try {capture=read();} catch(Exception e){capture=new Capture();capture.Issues.Add("读取失败。 "+e.Message);}
            if(defer)Dispatcher.BeginInvoke(new Action(()=>Submit(capture)),DispatcherPriority.Background);else Submit(capture);
        }

        void Submit(Capture capture) {
            // Checked again because a deferred Submit can run after another Confirm dialog has
            // opened.
            if(confirming)return;
            // When nothing usable was captured, the window is brought forward and shows the
            // capture's issues, or a hint when there are none.
            if(capture.Images.Count==0&&string.IsNullOrWhiteSpace(capture.Text)){Open();notice.Text=capture.Issues.Count>0?string.Join("  ",capture.Issues):"未读取到文字或图片，可尝试粘贴或导入。";return;}
            // The id is a GUID in 32-digit "N" form. The title is the first line of the text, or a
            // fixed label for image-only captures. Images default to Vision 1 (local OCR) and
            // text-only captures to 0; the mode comes from the settings.
            var entry=new Entry{Id=Guid.NewGuid().ToString("N"),Original=capture.Text,Images=new List<string>(),Title=string.IsNullOrWhiteSpace(capture.Text)?"图片资料":capture.Text.Trim().Split('\n')[0].Trim(),Category=Library.Inbox,State="待处理",Mode=settings.Mode,Vision=capture.Images.Count>0?1:0};
            if(entry.Title.Length>72)entry.Title=entry.Title.Substring(0,72);
            var writtenImages=new List<string>();
            try{
                // The dialog is skipped only when SkipMode is on and the capture has no images and
                // no issues. With SkipMode on, it still appears for images or issues, but without
                // the mode choice. Declining returns before any file is written.
                if(!settings.SkipMode||capture.Images.Count>0||capture.Issues.Count>0)if(!Confirm(entry,capture,!settings.SkipMode,true))return;
                // Files are named "<id>-<n>.img", with n taken from the count before adding (0, 1,
                // …). Each path is recorded before writing so a failure can roll it back.
                foreach(var bytes in capture.Images){var relative=entry.Id+"-"+entry.Images.Count+".img";var path=library.ImagePath(relative);writtenImages.Add(path);File.WriteAllBytes(path,bytes);entry.Images.Add(relative);}
                library.Save(entry);
            }
            catch(Exception error){
                // Written images are deleted on failure, ignoring IO and permission errors, and
                // the entry is never added to the list.
                foreach(var written in writtenImages){try{File.Delete(written);}catch(IOException){}catch(UnauthorizedAccessException){}}
                Open();notice.Text="保存原始资料失败。 "+error.Message;return;
            }
            // The entry is inserted at the front of the list. Clearing the search refreshes once;
            // RefreshForest then selects the new entry. Run starts processing without being
            // awaited.
            entries.Insert(0,entry);search.Clear();RefreshForest(entry.Id);notice.Text="原始资料已保存。";Run(entry);
        }

        void Retry(Entry entry, bool choose) {
            // Confirm may throw, for example from building the dialog; such failures are shown in
            // a message box. Failures inside Run are recorded on the entry instead.
            if(jobs.ContainsKey(entry.Id))return;
            try {if(choose&&!Confirm(entry,null,true,false))return;Run(entry);}catch(Exception e){MessageBox.Show(this,e.Message,"无法重试");}
        }

        Window Dialog(string title,out StackPanel panel,out WrapPanel actions) {
            // The dialog is borderless and transparent so the rounded border and shadow can be
            // drawn. When the main window is visible the dialog is owned by it and centered on it;
            // otherwise it is centered on the screen and shown in the taskbar.
            var dialog=new Window{Title=title,Width=604,MaxHeight=Math.Min(730,SystemParameters.WorkArea.Height-26),SizeToContent=SizeToContent.Height,WindowStyle=WindowStyle.None,AllowsTransparency=true,Background=Brushes.Transparent,FontFamily=FontFamily,FontSize=14,UseLayoutRounding=true,WindowStartupLocation=IsVisible?WindowStartupLocation.CenterOwner:WindowStartupLocation.CenterScreen,ShowInTaskbar=!IsVisible,ResizeMode=ResizeMode.NoResize,Icon=Icon};if(IsVisible)dialog.Owner=this;
            // When the height changes after loading, for example when an expander opens, the
            // dialog keeps its old vertical center but is clamped inside the monitor's working
            // area. The working-area edges are converted from screen pixels to dialog units
            // through PointFromScreen relative to Top.
            void keepPopupOnWorkingArea(object sender, SizeChangedEventArgs change) {
                if(!dialog.IsLoaded||!change.HeightChanged||change.PreviousSize.Height<=0)return;
                var handle=new WindowInteropHelper(dialog).Handle;if(handle==IntPtr.Zero||double.IsNaN(dialog.Top))return;
                var workingArea=System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
                var workingTop=dialog.Top+dialog.PointFromScreen(new Point(workingArea.Left,workingArea.Top)).Y;
                var workingBottom=dialog.Top+dialog.PointFromScreen(new Point(workingArea.Left,workingArea.Bottom)).Y;
                // For example, growing from 400 to 600 moves the preferred top up by 100. The Min
                // then keeps the bottom within the working area, and the Max keeps the top from
                // going above it; the top wins if the dialog is taller than the area.
                var preferredTop=dialog.Top+(change.PreviousSize.Height-change.NewSize.Height)/2;
                dialog.Top=Math.Max(workingTop,Math.Min(preferredTop,workingBottom-change.NewSize.Height));
            }
            dialog.SizeChanged+=keepPopupOnWorkingArea;
            var root=new DockPanel();
            // Dragging by the header is needed because WindowStyle.None removes the system title
            // bar; DragMove is called only while the left button is down.
            var header=new DockPanel();var close=Ui.Button("×",dialog.Close,Ui.Mist,Ui.Pine,15);close.MinHeight=30;close.Width=33;close.Padding=new Thickness(0);close.Margin=new Thickness(8,0,0,0);close.FontSize=18;close.ToolTip="关闭";AutomationProperties.SetName(close,"关闭"+title);DockPanel.SetDock(close,Dock.Right);header.Children.Add(close);var icon=new Image{Source=Icon,Width=24,Height=24,Margin=new Thickness(0,0,9,0)};DockPanel.SetDock(icon,Dock.Left);header.Children.Add(icon);var heading=Ui.Text(title,13);heading.Foreground=Ui.Muted;heading.FontWeight=FontWeights.SemiBold;heading.VerticalAlignment=VerticalAlignment.Center;header.Children.Add(heading);header.MouseLeftButtonDown+=(sender,e)=>{if(e.LeftButton==MouseButtonState.Pressed)dialog.DragMove();};var headerBorder=new Border{Child=header,Background=Ui.Mist,CornerRadius=new CornerRadius(18,18,0,0),Padding=new Thickness(20,11,17,10)};DockPanel.SetDock(headerBorder,Dock.Top);root.Children.Add(headerBorder);
            actions=new WrapPanel();var actionsBorder=new Border{Child=actions,Padding=new Thickness(23,13,18,7),BorderBrush=Ui.Line,BorderThickness=new Thickness(0,1,0,0),Background=Ui.Paper,CornerRadius=new CornerRadius(0,0,18,18)};DockPanel.SetDock(actionsBorder,Dock.Bottom);root.Children.Add(actionsBorder);
            panel=new StackPanel{Margin=new Thickness(26,18,26,15)};root.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,PanningMode=PanningMode.VerticalOnly});
            // The 18-unit margin leaves room inside the transparent window for the drop shadow.
            dialog.Content=new Border{Child=root,Background=Ui.Paper,BorderThickness=new Thickness(1),BorderBrush=Ui.Line,CornerRadius=new CornerRadius(19),Margin=new Thickness(18),Effect=new DropShadowEffect{BlurRadius=24,ShadowDepth=4,Opacity=.27,Color=Color.FromRgb(20,44,33)}};
            return dialog;
        }

        /// <summary>
        /// The entry is changed only after the dialog returns true. The finally block clears
        /// confirming even when building or saving throws.
        /// </summary>
        bool Confirm(Entry entry, Capture capture, bool chooseMode, bool allowRemember) {
            confirming=true;
            try{
                var dialog=Dialog(capture==null?"调整整理方式":"确认捕获",out var panel,out var actions);
                if(capture!=null&&capture.Issues.Count>0)panel.Children.Add(Ui.Text(string.Join("\n",capture.Issues),14));
                ComboBox modes=null, visions=null;CheckBox remember=null;
                if(chooseMode){panel.Children.Add(Ui.Text("整理模式",17));modes=Ui.Choices(Processing.Modes,entry.Mode);panel.Children.Add(modes);if(allowRemember){remember=new CheckBox{Content="下次不再弹出选择",Margin=new Thickness(0,0,0,14)};panel.Children.Add(remember);}}
                // The selected index maps to Vision minus 1: index 0 is local OCR (1), index 1 is
                // the vision model (2), and index 2 keeps the entry pending (3). The choice only
                // appears when the entry has images.
                if(entry.Vision>0){panel.Children.Add(Ui.Text("识图方式",17));visions=Ui.Choices(new[]{"仅识别图片文字（本机 OCR）","识别图片文字和画面（视觉模型）","保留待处理"},entry.Vision-1);panel.Children.Add(visions);}
                if(!string.IsNullOrWhiteSpace(entry.Original))Ui.Field(panel,"原文预览",entry.Original,true,true);
                if(capture!=null)foreach(var bytes in capture.Images)panel.Children.Add(Preview(()=>new MemoryStream(bytes),340,130));
                var yes=Ui.Button("确认",()=>dialog.DialogResult=true,Ui.Pine,Ui.Ivory);yes.IsDefault=true;actions.Children.Add(yes);
                var no=Ui.Button("取消",()=>dialog.DialogResult=false);no.IsCancel=true;actions.Children.Add(no);
                if(dialog.ShowDialog()!=true)return false;
                // Switching the recognition method discards the old Recognition so a stale result
                // from the other method is not kept.
                if(visions!=null&&entry.Vision!=visions.SelectedIndex+1)entry.Recognition="";
                if(visions!=null)entry.Vision=visions.SelectedIndex+1;
                // Only the Mode assignment depends on modes; the Extra clearing applies whenever
                // the resulting Mode is 0.
                if(modes!=null)entry.Mode=modes.SelectedIndex;if(entry.Mode==0)entry.Extra="";
                // "Remember" persists the chosen mode and turns on SkipMode, so later text-only
                // captures skip this dialog.
                if(remember!=null&&remember.IsChecked==true){settings.Mode=entry.Mode;settings.SkipMode=true;library.Save(settings);}return true;
            }finally{confirming=false;}
        }

        /// <summary>
        /// The endpoint is normalized through Processing.Endpoint before comparing, so an
        /// already-consented endpoint never prompts. On approval, consent is written only into the
        /// passed config; the caller decides whether to persist it.
        /// </summary>
        bool Consent(Settings config, bool image, bool test, Window owner = null) {
            if(config.ConsentedUrl==Processing.Endpoint(config.Url).AbsoluteUri)return true;
            var text="服务地址："+Processing.Endpoint(config.Url).AbsoluteUri+"\n\n整理时会发送捕获的文字、本机 OCR 结果（若选择仅 OCR）及已有分类名称。\n选择视觉识别时会另外发送供模型识别的图片副本。仅 OCR 模式的图片文件保存在本机。";
            if(test)text+="\n\n本次连接检测仅发送测试消息。";else text+=image?"\n\n本次使用视觉识别。":"\n\n本次请求只包含文字。";
            // The prompt is owned by the explicit owner, else by the main window if it is visible,
            // else shown without an owner.
            var result = (owner ?? (IsVisible ? this : null)) is Window confirmationOwner ? MessageBox.Show(confirmationOwner,text,"允许连接模型服务",MessageBoxButton.YesNo,MessageBoxImage.Question) : MessageBox.Show(text,"允许连接模型服务",MessageBoxButton.YesNo,MessageBoxImage.Question);
            if(result!=MessageBoxResult.Yes)return false;
            config.ConsentedUrl=Processing.Endpoint(config.Url).AbsoluteUri;return true;
        }

        /// <summary>
        /// Runs on the UI thread. Settings are deep-copied so edits made in the settings dialog
        /// during the awaits do not affect this run.
        /// </summary>
        async void Run(Entry entry) {
            if(jobs.ContainsKey(entry.Id))return;
            var tokenSource=new CancellationTokenSource();jobs.Add(entry.Id,tokenSource);var token=tokenSource.Token;
            var config=Library.Json().Deserialize<Settings>(Library.Json().Serialize(settings));
            try {
                // Vision 3 returns before anything is saved here; the finally block still saves
                // the entry and refreshes the view.
                if(entry.Vision==3){entry.State="待处理";entry.Error="已保留原图，可调整识图方式后重试。";return;}
                // The processing state is saved before the first await. If the app stops mid-run,
                // the constructor finds it and resets it to pending.
                entry.State="处理中";entry.Error="";library.Save(entry);RefreshEntry(entry);notice.Text=entry.Vision==1?"正在执行本机 OCR…":"正在准备整理…";
                if(entry.Vision==1){
                    var lines=new List<string>();
                    // Images are processed one at a time, and only images that yield text are
                    // listed. For example, if only the second of two images has text, the result
                    // is "图片 2" followed by its text.
                    foreach(var image in entry.Images){var text=await Processing.Ocr(library.ImagePath(image),config.OcrLanguage,token);if(text.Length>0)lines.Add("图片 "+(entry.Images.IndexOf(image)+1)+"\n"+text);}
                    // The (possibly empty) recognition is saved before the check. An empty result
                    // throws, and the general catch turns that into the failed state.
                    entry.Recognition=string.Join("\n\n",lines);library.Save(entry);if(lines.Count==0)throw new InvalidDataException("图片没有可识别文字。可调整为视觉识别，也可以保留待处理。");
                }
                token.ThrowIfCancellationRequested();
                var model=entry.Vision==2?config.VisionModel:config.Model;
                // Without a URL or a model for the chosen path, the entry stays pending and no
                // request is sent.
                if(string.IsNullOrWhiteSpace(config.Url)||string.IsNullOrWhiteSpace(model)){entry.State="待处理";entry.Error=entry.Vision==2?"请配置支持视觉的模型，或改用仅 OCR。":"配置文本模型后可重试。";return;}
                if(!Consent(config,entry.Vision==2,false)){entry.State="待处理";entry.Error="已保留原始资料。需要时可重新尝试连接模型服务。";return;}
                // Consent given on the snapshot is copied into the live settings only if the URL
                // has not changed meanwhile, so consent is never attached to a different endpoint.
                if(config.Url==settings.Url&&config.ConsentedUrl!=settings.ConsentedUrl){settings.ConsentedUrl=config.ConsentedUrl;library.Save(settings);}
                token.ThrowIfCancellationRequested();notice.Text="正在等待模型整理结果…";
                var categories=Categories();
                // Organize runs on the thread pool and receives the existing categories as
                // candidates.
                var result=await Task.Run(()=>Processing.Organize(library,config,entry,categories,token),token);
                // The result is applied in order: a category under the Inbox is rejected, and a
                // manual category is kept. Tags are trimmed, deduplicated and joined with a
                // full-width comma. Extra is blanked for mode 0, and Recognition is replaced only
                // in vision-model mode.
                token.ThrowIfCancellationRequested();var chosenCategory=result.Validate(entry);if(chosenCategory.StartsWith(Library.Inbox+"/",StringComparison.Ordinal))throw new InvalidDataException("模型返回了保留分类下的分支，请重试。");if(!entry.ManualCategory)entry.Category=chosenCategory;entry.Title=result.title.Trim();entry.Tags=string.Join("，",result.tags.Select(x=>x.Trim()).Distinct());entry.Body=result.body;entry.Extra=entry.Mode==0?"":result.supplement;if(entry.Vision==2)entry.Recognition=result.recognition;entry.State="已完成";notice.Text="整理完成。";
            }catch(OperationCanceledException) {
                // If this run's own token was cancelled, the user cancelled. Any other
                // cancellation exception is reported as a model request timeout.
                entry.State="待处理";entry.Error=token.IsCancellationRequested?"处理已取消，原始资料已保留。":"模型请求超时，可重试。";
            }catch(Exception error) {entry.State="失败";entry.Error=error.Message;}
            finally{
                // The job is always removed and its token source disposed. During exit, saving is
                // skipped, so the entry keeps its saved processing state for the constructor to
                // reset.
                jobs.Remove(entry.Id);tokenSource.Dispose();
                if(!exit){
                    // Entries that did not finish show their error text in the notice line.
                    try{library.Save(entry);if(entry.State!="已完成")notice.Text=entry.Error;}catch(Exception error){notice.Text="无法保存处理状态。 "+error.Message;}
                    RefreshEntry(entry);
                }
            }
        }

        /// <summary>
        /// If the reader shows this entry, its detail is rebuilt. If it shows another entry, the
        /// detail is preserved so an edit in progress is not wiped. With nothing open, the view
        /// simply refreshes.
        /// </summary>
        void RefreshEntry(Entry entry) {var preserveDetail=selectedEntryId!=null&&selectedEntryId!=entry.Id;RefreshForest(selectedEntryId==entry.Id?entry.Id:null,preserveDetail:preserveDetail);}

        public void ConfigureOnFirstOpen() {
            // The dialog is skipped once setup is complete and the library is either local-only
            // (no URL) or connectable. A connectable configuration without the flag is marked
            // complete silently.
            if(settings.SetupComplete&&(string.IsNullOrWhiteSpace(settings.Url)||settings.CanConnect()))return;
            if(settings.CanConnect()){
                settings.SetupComplete=true;library.Save(settings);
            }else Configure(true);
        }

        void SettingsDialog() {Configure(false);}

        void Configure(bool firstOpen) {
            var dialog=Dialog(firstOpen?"首次设置":"设置",out var panel,out var actions);
            var title=Ui.Text(firstOpen?"连接你的模型":"模型与资料库",29);title.FontWeight=FontWeights.SemiBold;panel.Children.Add(title);
            var subtitle=Ui.Text("模型用于整理资料和理解图片。API 密钥加密保存在当前 Windows 用户的本机资料库。",13);subtitle.Foreground=Ui.Muted;subtitle.Margin=new Thickness(0,7,0,17);subtitle.LineHeight=21;panel.Children.Add(subtitle);
            var url=Ui.Field(panel,"Base URL",settings.Url,false);url.ToolTip="填入服务商提供的兼容 API 地址。";var model=Ui.Field(panel,"文本模型",settings.Model,false);
            var password=new PasswordBox();Ui.StyleInput(password);var hasKey=settings.HasUsableKey();panel.Children.Add(Ui.FieldLabel(hasKey?"API 密钥（已保存，留空沿用）":"API 密钥",password));panel.Children.Add(password);
            if(!hasKey&&!string.IsNullOrWhiteSpace(settings.Secret))panel.Children.Add(Ui.Text("已保存的凭据无法解锁，请重新输入。",12));
            var advanced=new Expander{Header="视觉模型、OCR 和整理模式",Foreground=Ui.Pine,Margin=new Thickness(0,6,0,10)};
            var advancedPanel=new StackPanel{Margin=new Thickness(14,6,0,0)};advanced.Content=advancedPanel;
            panel.Children.Add(new Border{Child=advanced,Background=Ui.Mist,CornerRadius=new CornerRadius(12),Padding=new Thickness(12,3,12,1),Margin=new Thickness(0,3,0,4)});
            var vision=Ui.Field(advancedPanel,"视觉模型（可选）",settings.VisionModel,false);var language=Ui.Field(advancedPanel,"本机 OCR 语言",settings.OcrLanguage,false);
            var mode=Ui.Choices(Processing.Modes,settings.Mode);advancedPanel.Children.Add(Ui.FieldLabel("默认整理模式",mode));advancedPanel.Children.Add(mode);
            var ask=new CheckBox{Content="每次询问整理模式",IsChecked=!settings.SkipMode,Margin=new Thickness(0,0,0,10)};advancedPanel.Children.Add(ask);
            var status=Ui.Text("",13);status.Foreground=Ui.Muted;status.Margin=new Thickness(0,6,0,0);panel.Children.Add(status);
            // Builds a fresh Settings object from the fields on every call. An invalid OCR
            // language throws; for example, "zh-Hans" and "en-US" pass but "z" fails.
            Func<Settings> read = () => {
                var next=new Settings{Url=url.Text.Trim(),Model=model.Text.Trim(),VisionModel=vision.Text.Trim(),OcrLanguage=language.Text.Trim(),Mode=mode.SelectedIndex,SkipMode=ask.IsChecked!=true,SetupComplete=true};
                if(!Regex.IsMatch(next.OcrLanguage,"^[A-Za-z]{2,8}(-[A-Za-z0-9]{1,8})*$"))throw new InvalidDataException("请输入有效的 OCR 语言代码，例如 zh-Hans。");
                // Consent and the stored secret are carried over only for the same endpoint, and
                // the secret only if it is still usable. A new endpoint therefore needs fresh
                // consent and a re-entered key.
                if(next.Url.Length>0&&settings.HasSameEndpoint(next.Url)){next.ConsentedUrl=settings.ConsentedUrl;if(hasKey)next.Secret=settings.Secret;}
                if(password.Password.Length>0)next.SetKey(password.Password.Trim());return next;
            };
            // testedConsent remembers an endpoint approved during a test in this dialog, so saving
            // reuses that approval. testCancellation aborts an in-flight test when the dialog
            // closes.
            Button save=null,test=null;string testedConsent=null;var testCancellation=new CancellationTokenSource();
            dialog.Closed+=(sender,e)=>{testCancellation.Cancel();testCancellation.Dispose();};
            // Both buttons are disabled during the test. Status updates are guarded by IsVisible
            // because the test can finish after the dialog has closed. The request times out after
            // 25 seconds, or earlier if the dialog closes.
            test=Ui.Button("检测连接",async()=>{
                test.IsEnabled=false;save.IsEnabled=false;
                try{
                    var candidate=read();candidate.ValidateConnection();var endpoint=Processing.Endpoint(candidate.Url).AbsoluteUri;
                    if(testedConsent==endpoint)candidate.ConsentedUrl=testedConsent;
                    if(!Consent(candidate,false,true,dialog)){status.Text="检测已取消。";return;}
                    testedConsent=candidate.ConsentedUrl;
                    status.Text="正在检测连接…";
                    using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(testCancellation.Token)){timeout.CancelAfter(TimeSpan.FromSeconds(25));await Processing.Test(candidate,timeout.Token);}
                    if(dialog.IsVisible)status.Text="文本连接可用。";
                }catch(OperationCanceledException){if(dialog.IsVisible)status.Text="连接检测超时。";}catch(Exception e){if(dialog.IsVisible)status.Text=e.Message;}
                finally{test.IsEnabled=true;save.IsEnabled=true;}
            });
            save=Ui.Button(firstOpen?"保存并开始":"保存设置",()=>{
                try{var next=read();
                    // Connection validation applies on first open or whenever a URL or model is
                    // entered. An empty URL then clears the secret and the vision model.
                    if(firstOpen||next.Url.Length>0||next.Model.Length>0){next.ValidateConnection();if(testedConsent==Processing.Endpoint(next.Url).AbsoluteUri)next.ConsentedUrl=testedConsent;}
                    if(next.Url.Length==0)next.Secret=next.VisionModel="";
                    // settings is replaced only after the library has saved the new values; any
                    // error stays in the dialog's status line.
                    library.Save(next);settings=next;dialog.DialogResult=true;}catch(Exception e){status.Text=e.Message;}},Ui.Pine,Ui.Ivory);save.IsDefault=true;actions.Children.Add(save);
            actions.Children.Add(test);
            // Local-only mode clears every connection field but keeps the OCR language, mode and
            // prompt preference entered in the form.
            if(firstOpen)actions.Children.Add(Ui.Button("仅使用本地资料库",()=>{try{var next=read();next.Url=next.Model=next.VisionModel=next.Secret=next.ConsentedUrl="";library.Save(next);settings=next;dialog.DialogResult=true;}catch(Exception e){status.Text=e.Message;}},Brushes.Transparent,Ui.Pine));
            else{var cancel=Ui.Button("取消",()=>dialog.DialogResult=false,Brushes.Transparent,Ui.Pine);cancel.IsCancel=true;actions.Children.Add(cancel);}
            // The dialog's result is not used; save and local-only assign settings themselves
            // before closing.
            dialog.ShowDialog();
        }
    }
}
