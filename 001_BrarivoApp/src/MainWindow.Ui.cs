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
	static ComboBox Options(string[] choices,string selected){FrameworkElementFactory text=new(typeof(TextBlock));text.SetBinding(TextBlock.TextProperty,new Binding(){Converter=new OptionLabelConverter()});ComboBox combo=new(){ItemsSource=choices,SelectedItem=selected};combo.ItemTemplate=new DataTemplate(){VisualTree=text};return combo;}
	static CheckBox Toggle(Panel panel,string name,bool value){CheckBox box=new(){Content=name,IsChecked=value};panel.Children.Add(box);return box;}
	/// <summary>
	/// The form on the left edits the draft; the preview on the right is repainted from the form
	/// values on every change.
	/// </summary>
	UIElement BuildStyleEditor(StylePreset draft,string key,Action done){Grid root=new();root.ColumnDefinitions.Add(new(){Width=new(430)});root.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});StackPanel form=new(){Margin=new(15)};ScrollViewer formScroll=new(){Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};root.Children.Add(formScroll);GanttSurface preview=new();DockPanel previewHost=new(){Margin=new(15)};Grid.SetColumn(previewHost,1);root.Children.Add(previewHost);TextBlock note=Heading("記号のライブプレビュー",16);DockPanel.SetDock(note,Dock.Top);previewHost.Children.Add(note);previewHost.Children.Add(new ScrollViewer(){Content=preview,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});form.Children.Add(Heading("スタイルプリセット",16));TextBox name=new(){Text=draft.Name};Field(form,"名前",name);ComboBox shape=Options(StyleEngine.Shapes,draft.Shape);Field(form,"形状",shape);TextBox fill=new(){Text=draft.Fill};Field(form,"塗り #RRGGBB",fill);CheckBox projectColor=Toggle(form,"プロジェクト色を使う",draft.UseProjectColor);TextBox border=new(){Text=draft.Border};Field(form,"枠線色",border);TextBox width=new(){Text=draft.BorderWidth.ToString(CultureInfo.InvariantCulture)};Field(form,"線幅（0〜5）",width);ComboBox line=Options(["Solid","Dash","Dot"],draft.LineStyle);Field(form,"線種",line);ComboBox start=Options(StyleEngine.Markers,draft.StartMarker);Field(form,"始点記号",start);ComboBox end=Options(StyleEngine.Markers,draft.EndMarker);Field(form,"終点記号",end);TextBox font=new(){Text=draft.Font};Field(form,"フォント",font);TextBox size=new(){Text=draft.FontSize.ToString(CultureInfo.InvariantCulture)};Field(form,"文字サイズ（6〜24）",size);CheckBox bold=Toggle(form,"太字",draft.Bold);TextBox textColor=new(){Text=draft.TextColor};Field(form,"文字色",textColor);ComboBox label=Options(["Inside","Outside","Above","None"],draft.LabelPosition);Field(form,"ラベル位置",label);ComboBox dates=Options(["None","Inside","Outside"],draft.DatePosition);Field(form,"日付位置",dates);TextBox icon=new(){Text=draft.Icon};Field(form,"ラベルの先頭記号（8文字以内）",icon);CheckBox visible=Toggle(form,"PowerPointに記号を出力",draft.PowerPointVisible);
	// Baseline is the serialized form state when the editor opens, so the draft counts as dirty
	// only while the current values differ from it. On save, Name must be non-empty and unique
	// among presets, colours must be seven characters long, and the choice fields must not be
	// empty.
	string baseline=WorkspaceFile.Serialize(Current());_pageDrafts[key]=(()=>WorkspaceFile.Serialize(Current())!=baseline,()=>name.Text=draft.Name);form.Children.Add(ActionButton("スタイルを保存",()=>{draft=Current();if(!IsId(draft.Id)||draft.Name.Length==0||W.StylePresets.Any(s=>s.Name==draft.Name&&s.Id!=draft.Id)||draft.Fill.Length!=7||draft.Border.Length!=7||draft.LineStyle.Length==0||draft.StartMarker.Length==0||draft.EndMarker.Length==0||draft.Font.Length==0||draft.LabelPosition.Length==0||draft.DatePosition.Length==0){ShowStatus("スタイル値も資産名の重複もありません");return;}replace(W.StylePresets,draft.DeepCopy(),draft.Name+"を保存");done();Rebuild();ShowStatus("Undo可能");},true));
	// Builds a fresh preset from the form controls each time; numbers are clamped by Parse, width
	// to 0–5 and font size to 6–24.
	StylePreset Current()=>new(){Id=draft.Id,Name=name.Text,Shape=(string)shape.SelectedItem,Fill=fill.Text,Border=border.Text,BorderWidth=Parse(width.Text,0,5),LineStyle=(string)line.SelectedItem,StartMarker=(string)start.SelectedItem,EndMarker=(string)end.SelectedItem,Font=font.Text,FontSize=Parse(size.Text,6,24),Bold=bold.IsChecked==true,TextColor=textColor.Text,LabelPosition=(string)label.SelectedItem,DatePosition=(string)dates.SelectedItem,Icon=icon.Text,UseProjectColor=projectColor.IsChecked==true,PowerPointVisible=visible.IsChecked==true};
	// Paints a fixed five-day sample task, 1 to 5 May 2026, at 48 units high, using the current
	// form values in place of the saved preset.
	void update(){(preview.Width,preview.Height)=StyleEngine.PreviewSize();ScheduleItem sample=new(){Name="記号プレビュー",Start=new DateOnly(2026,5,1),End=new DateOnly(2026,5,5),StyleOverride=new TaskStyle{PresetId=draft.Id}};BuildGantt.Paint(preview,W,[sample],Theme(),SelectedColumnDate,preview.Width,48,Current());}
	foreach(TextBox box in new[]{name,fill,border,width,font,size,textColor,icon})box.TextChanged+=(_,_)=>update();
	foreach(ComboBox combo in new[]{shape,line,start,end,label,dates})combo.SelectionChanged+=(_,_)=>update();
	foreach(CheckBox check in new[]{projectColor,bold,visible})check.Click+=(_,_)=>update();
	// The initial update call paints the preview before the first layout, and the SizeChanged
	// handler repaints it after resizing.
	previewHost.SizeChanged+=(_,_)=>update();update();return root;}
	UIElement BuildReportEditor(ReportTemplate draft,string key,Action done){Grid root=new();root.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});root.ColumnDefinitions.Add(new(){Width=new(1.1,GridUnitType.Star)});StackPanel form=new(){Margin=new(15)};root.Children.Add(new ScrollViewer(){Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Viewbox preview=new(){Stretch=Stretch.Uniform,Margin=new(15),VerticalAlignment=VerticalAlignment.Top};Grid.SetColumn(preview,1);root.Children.Add(preview);form.Children.Add(Heading("レポートテンプレート",16));TextBox name=new(){Text=draft.Name};Field(form,"名前",name);ComboBox size=Options(["16:9","4:3","A4横"],draft.SlideSize);Field(form,"スライドサイズ",size);ComboBox title=Options(["Top","Bottom"],draft.TitleArea);Field(form,"タイトル位置",title);TextBox header=new(){Text=ReportEngine.WithoutDefaultBranding(draft.Header)};Field(form,"ヘッダー",header);TextBox tableWidth=new(){Text=(draft.TaskTableWidth*100).ToString(CultureInfo.InvariantCulture)};Field(form,"一覧幅（20〜65% / 残りはガント）",tableWidth);TextBox font=new(){Text=draft.Font};Field(form,"フォント",font);TextBox fontSize=new(){Text=draft.FontSize.ToString(CultureInfo.InvariantCulture)};Field(form,"文字サイズ（6〜24）",fontSize);TextBox row=new(){Text=draft.RowHeight.ToString(CultureInfo.InvariantCulture)};Field(form,"行高（18〜48 pt）",row);CheckBox legend=Toggle(form,"凡例",draft.Legend);CheckBox number=Toggle(form,"ページ番号",draft.PageNumber);TextBox footer=new(){Text=ReportEngine.WithoutDefaultBranding(draft.Footer)};Field(form,"フッター",footer);PaginationEditor pagination=new(draft.PaginationPolicy,W);Field(form,"標準のページ分割設定",pagination);
	// Baseline and dirty check work as in the style editor; on save only the Id, a non-empty name
	// and name uniqueness among templates are validated.
	string baseline=WorkspaceFile.Serialize(Current());_pageDrafts[key]=(()=>WorkspaceFile.Serialize(Current())!=baseline,()=>name.Text=draft.Name);form.Children.Add(ActionButton("レポートテンプレートを保存",()=>{draft=Current();if(!IsId(draft.Id)||draft.Name.Length==0||W.ReportTemplates.Any(t=>t.Name==draft.Name&&t.Id!=draft.Id))ShowStatus("完全な値か資産名を確認してください");else{replace(W.ReportTemplates,draft.DeepCopy(),draft.Name+"を保存");done();Rebuild();ShowStatus("Undo可能");}},true));
	pagination.Changed+=update;
	// The table width is typed as a percentage but parsed with bounds .2 to .65, so the text is
	// read against those fractional bounds. The pagination policy is deep-copied so the saved
	// template does not share it with the live editor.
	ReportTemplate Current()=>new(){Id=draft.Id,Name=name.Text,TitleArea=(string)title.SelectedItem,SlideSize=(string)size.SelectedItem,Header=header.Text,TaskTableWidth=Parse(tableWidth.Text,.2,.65),Font=font.Text,FontSize=Parse(fontSize.Text,6,24),RowHeight=Parse(row.Text,18,48),Legend=legend.IsChecked==true,PageNumber=number.IsChecked==true,Footer=footer.Text,PaginationPolicy=pagination.Policy.DeepCopy(),IsBuiltIn=draft.IsBuiltIn};
	// The slide width is scaled by the chosen aspect ratio and split between table and Gantt. With
	// 16:9 and a table ratio of .4, the table gets SlideW×1.78×.4 and the Gantt gets
	// SlideW×1.78×.6. The first project stands in when the workspace has none.
	void update(){double aspect=size.SelectedItem.ToString()=="4:3"?4.0/3:size.SelectedItem.ToString()=="A4横"?PptxWriter.SlideSize.A4LandscapeAspect:16.0/9;double tableRatio=Parse(tableWidth.Text,.2,.65);preview.Child=MainWindow.ReportPreview(new ReportInput{Template=Current(),Project=W.Projects.FirstOrDefault()??new Project(),View=W.SavedViews.FirstOrDefault(),Theme=Theme()},PptxWriter.SlideW*aspect*tableRatio,PptxWriter.SlideW*aspect*(1-tableRatio),PptxWriter.SlideW*aspect);}
	foreach(TextBox box in new[]{name,header,tableWidth,font,fontSize,row,footer})box.TextChanged+=(_,_)=>update();foreach(ComboBox combo in new[]{size,title})combo.SelectionChanged+=(_,_)=>update();foreach(CheckBox check in new[]{legend,number})check.Click+=(_,_)=>update();update();return root;}
}
