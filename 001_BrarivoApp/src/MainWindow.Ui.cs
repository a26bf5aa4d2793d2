/*
 * Builds the two editor panes for style presets and report templates, each with a scrolling form
 * seeded from a draft on the left and a live preview on the right. Each builder hands its controls
 * to a form object and records a serialized baseline of the starting values. It then registers
 * that object's dirty check and save in _pageDrafts under the given key. Text, selection and click
 * changes on the form are routed to the form object's preview handlers, and the preview is painted
 * once before the pane is returned.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Brarivo.Core;
using static System.Math;
namespace Brarivo.App;
public partial class MainWindow
{
	/// <summary>
	/// Items stay the raw strings from choices, so SelectedItem reads back the stored value while
	/// the item template shows a label. The TextBlock binding has no path, so it binds to the item
	/// itself and passes it through OptionLabelConverter. SelectedItem is set after ItemsSource in
	/// the initializer, so selected is matched against choices.
	/// </summary>
	static ComboBox Options(string[] choices,string selected){FrameworkElementFactory text=new(typeof(TextBlock));text.SetBinding(TextBlock.TextProperty,new Binding(){Converter=new OptionLabelConverter()});ComboBox combo=new(){ItemsSource=choices,SelectedItem=selected};combo.ItemTemplate=new DataTemplate(){VisualTree=text};return combo;}
	/// <summary>
	/// Adds the box to panel before returning it, so callers keep the reference only to read
	/// IsChecked later.
	/// </summary>
	static CheckBox Toggle(Panel panel,string name,bool value){CheckBox box=new(){Content=name,IsChecked=value};panel.Children.Add(box);return box;}
	/// <summary>
	/// Uses a fixed 430-unit form column and a star column for the preview. The preview sits in a
	/// DockPanel, with its heading docked to the top and a scrolling viewer filling the rest.
	/// Numeric fields are written with the invariant culture, so a line width of 1.5 shows as "1.5"
	/// whatever the locale. The field labels state the ranges that Current passes to Parse: 0 to 5
	/// for line width and 6 to 24 for font size.
	/// </summary>
	UIElement BuildStyleEditor(StylePreset draft,string key,Action done){Grid root=new();root.ColumnDefinitions.Add(new(){Width=new(430)});root.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});StackPanel form=new(){Margin=new(15)};ScrollViewer formScroll=new(){Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};root.Children.Add(formScroll);GanttSurface preview=new();DockPanel previewHost=new(){Margin=new(15)};Grid.SetColumn(previewHost,1);root.Children.Add(previewHost);TextBlock note=Heading("記号のライブプレビュー",16);DockPanel.SetDock(note,Dock.Top);previewHost.Children.Add(note);previewHost.Children.Add(new ScrollViewer(){Content=preview,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});form.Children.Add(Heading("スタイルプリセット",16));TextBox name=new(){Text=draft.Name};Field(form,"名前",name);ComboBox shape=Options(StyleEngine.Shapes,draft.Shape);Field(form,"形状",shape);TextBox fill=new(){Text=draft.Fill};Field(form,"塗り #RRGGBB",fill);CheckBox projectColor=Toggle(form,"プロジェクト色を使う",draft.UseProjectColor);TextBox border=new(){Text=draft.Border};Field(form,"枠線色",border);TextBox width=new(){Text=draft.BorderWidth.ToString(CultureInfo.InvariantCulture)};Field(form,"線幅（0〜5）",width);ComboBox line=Options(["Solid","Dash","Dot"],draft.LineStyle);Field(form,"線種",line);ComboBox start=Options(StyleEngine.Markers,draft.StartMarker);Field(form,"始点記号",start);ComboBox end=Options(StyleEngine.Markers,draft.EndMarker);Field(form,"終点記号",end);TextBox font=new(){Text=draft.Font};Field(form,"フォント",font);TextBox size=new(){Text=draft.FontSize.ToString(CultureInfo.InvariantCulture)};Field(form,"文字サイズ（6〜24）",size);CheckBox bold=Toggle(form,"太字",draft.Bold);TextBox textColor=new(){Text=draft.TextColor};Field(form,"文字色",textColor);ComboBox label=Options(["Inside","Outside","Above","None"],draft.LabelPosition);Field(form,"ラベル位置",label);ComboBox dates=Options(["None","Inside","Outside"],draft.DatePosition);Field(form,"日付位置",dates);TextBox icon=new(){Text=draft.Icon};Field(form,"ラベルの先頭記号（8文字以内）",icon);CheckBox visible=Toggle(form,"PowerPointに記号を出力",draft.PowerPointVisible);
	// Baseline is the serialized form state when the editor opens, so the draft counts as dirty
	// only while the current values differ from it. Save validates through StyleEngine.Validate.
	StylePresetForm f=new(){draft=draft,name=name,shape=shape,fill=fill,projectColor=projectColor,border=border,width=width,line=line,start=start,end=end,font=font,size=size,bold=bold,textColor=textColor,label=label,dates=dates,icon=icon,visible=visible,owner=this,done=done,preview=preview,previewHost=previewHost};f.baseline=WorkspaceFile.Serialize(f.Read());_pageDrafts[key]=(f.IsDirty,f.Save);form.Children.Add(ActionButton("スタイルを保存",f.SaveClick,true));
	// Builds a new preset from the controls on each call instead of changing draft, and keeps
	// draft.Id so the result still refers to the preset being edited. Combo values are cast
	// straight to string because Options keeps the raw choice strings as items. A check box counts
	// as set only when IsChecked is true, so an indeterminate state reads as false.
	StylePreset Current()=>new(){Id=draft.Id,Name=name.Text,Shape=(string)shape.SelectedItem,Fill=fill.Text,Border=border.Text,BorderWidth=Parse(width.Text,0,5),LineStyle=(string)line.SelectedItem,StartMarker=(string)start.SelectedItem,EndMarker=(string)end.SelectedItem,Font=font.Text,FontSize=Parse(size.Text,6,24),Bold=bold.IsChecked==true,TextColor=textColor.Text,LabelPosition=(string)label.SelectedItem,DatePosition=(string)dates.SelectedItem,Icon=icon.Text,UseProjectColor=projectColor.IsChecked==true,PowerPointVisible=visible.IsChecked==true};
	// Sizes the surface from StyleEngine.PreviewSize, then paints one fixed sample bar whose
	// StylePresetId is the draft's Id. It passes the surface width, 48 and the unsaved Current()
	// values to BuildGantt.Paint.
	void update(){(preview.Width,preview.Height)=StyleEngine.PreviewSize();ScheduleItem sample=new(){Name="記号プレビュー",StartDate=new DateTime(2026,5,1),EndDate=new DateTime(2026,5,5),StylePresetId=draft.Id};BuildGantt.Paint(preview,W,[sample],preview.Width,48,Current());}
	// Text boxes refresh on TextChanged, so the preview follows each keystroke.
	foreach(TextBox box in new[]{name,fill,border,width,font,size,textColor,icon})box.TextChanged+=f.PreviewText_Changed;
	foreach(ComboBox combo in new[]{shape,line,start,end,label,dates})combo.SelectionChanged+=f.PreviewSelection_Changed;
	// Check boxes use Click, which fires on user clicks but not when IsChecked is set in code.
	foreach(CheckBox check in new[]{projectColor,bold,visible})check.Click+=f.PreviewToggle_Changed;
	// The initial refresh paints the preview before the first layout, and the SizeChanged
	// handler repaints it after resizing.
	previewHost.SizeChanged+=f.PreviewHost_SizeChanged;f.RefreshPreview();return root;}
	/// <summary>
	/// The Viewbox scales the preview slide uniformly to fit its column. Header and footer are
	/// shown after ReportEngine.WithoutDefaultBranding removes the default branding. The table
	/// width field shows the stored ratio times 100, so .4 appears as 40.
	/// </summary>
	UIElement BuildReportEditor(ReportTemplate draft,string key,Action done){Grid root=new();root.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});root.ColumnDefinitions.Add(new(){Width=new(1.1,GridUnitType.Star)});StackPanel form=new(){Margin=new(15)};root.Children.Add(new ScrollViewer(){Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Viewbox preview=new(){Stretch=Stretch.Uniform,Margin=new(15),VerticalAlignment=VerticalAlignment.Top};Grid.SetColumn(preview,1);root.Children.Add(preview);form.Children.Add(Heading("レポートテンプレート",16));TextBox name=new(){Text=draft.Name};Field(form,"名前",name);ComboBox size=Options(["16:9","4:3","A4横"],draft.SlideSize);Field(form,"スライドサイズ",size);ComboBox title=Options(["Top","Bottom"],draft.TitleArea);Field(form,"タイトル位置",title);TextBox header=new(){Text=ReportEngine.WithoutDefaultBranding(draft.Header)};Field(form,"ヘッダー",header);TextBox tableWidth=new(){Text=(draft.TaskTableWidth*100).ToString(CultureInfo.InvariantCulture)};Field(form,"一覧幅（20〜65% / 残りはガント）",tableWidth);TextBox font=new(){Text=draft.Font};Field(form,"フォント",font);TextBox fontSize=new(){Text=draft.FontSize.ToString(CultureInfo.InvariantCulture)};Field(form,"文字サイズ（6〜24）",fontSize);TextBox row=new(){Text=draft.RowHeight.ToString(CultureInfo.InvariantCulture)};Field(form,"行高（18〜48 pt）",row);CheckBox legend=Toggle(form,"凡例",draft.Legend);CheckBox number=Toggle(form,"ページ番号",draft.PageNumber);TextBox footer=new(){Text=ReportEngine.WithoutDefaultBranding(draft.Footer)};Field(form,"フッター",footer);PaginationEditor pagination=new(draft.PaginationPolicy,W);Field(form,"標準のページ分割設定",pagination);
	// Baseline and dirty check work as in the style editor; save validates through StyleEngine.Validate.
	ReportTemplateForm f=new(){draft=draft,name=name,slideSize=size,title=title,header=header,tableWidth=tableWidth,font=font,fontSize=fontSize,row=row,legend=legend,number=number,footer=footer,pagination=pagination,owner=this,done=done,preview=preview};f.baseline=WorkspaceFile.Serialize(f.Read());_pageDrafts[key]=(f.IsDirty,f.Save);form.Children.Add(ActionButton("レポートテンプレートを保存",f.SaveClick,true));
	// The pagination editor is not a text box, combo or check box, so its own Changed event is
	// wired to the preview refresh.
	pagination.Changed+=f.RefreshPreview;
	// PaginationPolicy is passed through WorkspaceFile.Clone instead of using the editor's Policy
	// object directly. IsBuiltIn is carried over from draft because the form has no control for
	// it.
	ReportTemplate Current()=>new(){Id=draft.Id,Name=name.Text,TitleArea=(string)title.SelectedItem,SlideSize=(string)size.SelectedItem,Header=header.Text,TaskTableWidth=Parse(tableWidth.Text,.2,.65),Font=font.Text,FontSize=Parse(fontSize.Text,6,24),RowHeight=Parse(row.Text,18,48),Legend=legend.IsChecked==true,PageNumber=number.IsChecked==true,Footer=footer.Text,PaginationPolicy=WorkspaceFile.Clone(pagination.Policy),IsBuiltIn=draft.IsBuiltIn};
	// ReportEngine.Build scales the slide to the chosen size and splits it between table and Gantt:
	// with a table ratio of .4 the Gantt gets the other .6.
	void update(){double tableRatio=Parse(tableWidth.Text,.2,.65);ReportTemplate t=Current();t.GanttWidth=1-tableRatio;preview.Child=new ReportCanvas(ReportEngine.Build(W,W.ViewTemplates.FirstOrDefault(),t,new ReportOptions{Title="レポートプレビュー",Summary=false,Milestones=false})[0]);}
	// Routes events as the style editor does, then paints the preview once.
	foreach(TextBox box in new[]{name,header,tableWidth,font,fontSize,row,footer})box.TextChanged+=f.PreviewText_Changed;foreach(ComboBox combo in new[]{size,title})combo.SelectionChanged+=f.PreviewSelection_Changed;foreach(CheckBox check in new[]{legend,number})check.Click+=f.PreviewToggle_Changed;f.RefreshPreview();return root;}
}
