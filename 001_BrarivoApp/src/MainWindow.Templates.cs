/*
 * Builds the window's secondary dialogs and the settings page from code: a generic owned dialog,
 * the view editor, the timeline profile editor, serial entry and document viewers. Editors work on
 * clones of workspace objects, and their changes reach the workspace through _store.Execute, so
 * each save becomes one undoable step. The settings page registers a dirty check and a save action
 * in _pageDrafts and keeps its built page in _pageCache, so unsaved edits survive navigation.
 * BuildGantt paints a list of items onto a GanttSurface through a cloned workspace whose active
 * view spans exactly those items.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Brarivo.Core;
namespace Brarivo.App;
static class AppLinks{ /// <summary>No product URL is set, so the bundled guide opens.</summary>
 internal static string? ProductPage=>null;}
public partial class MainWindow
{
	void ManageTimeline(ComboBox timeline,ViewTemplate draft)=>new ViewEditorState{owner=this,draft=draft,timeline=timeline}.EditTimeline();
	/// <summary>
	/// UseShellExecute lets the shell pick the handler for the URL or file; without it,
	/// Process.Start would try to run the string as an executable.
	/// </summary>
	internal static void OpenExternal(string url)=>Process.Start(new ProcessStartInfo(url){UseShellExecute=true});
	/// <summary>
	/// The window is owned by and centred on the main window, and its title gets the app suffix;
	/// callers decide whether to show it modally.
	/// </summary>
	Window Dialog(string title,UIElement content,double width=720,double height=640){var d=new Window{Owner=this,Title=title+" — Brarivo",Width=width,Height=height,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=content};Dialogs.ApplyChrome(d);return d;}
	/// <summary>Shows a document bundled next to the app.</summary>
	void OpenDocument(string file)=>Dialog(System.IO.Path.GetFileNameWithoutExtension(file),new ScrollViewer{Content=new TextBlock{Text=System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory,file)),TextWrapping=TextWrapping.Wrap,Margin=new(18)}}).ShowDialog();
	/// <summary>
	/// d is declared before it is assigned so the close callback can capture it; the editor
	/// receives a clone of V rather than the active view itself.
	/// </summary>
	void OpenViewEditor(bool saveAs){Window? d=null;d=Dialog("表示設定",BuildViewEditor(WorkspaceFile.Clone(V),()=>d!.Close(),saveAs),640,780);d.ShowDialog();}
	void ShowResult(string message,bool success)=>ShowStatus(success?message:"操作を完了できません: "+message);
	void ShowPaywall()=>Dialogs.Show(this,"この操作には Brarivo Pro が必要です。設定の「シリアルキーを入力」から認証できます。","Brarivo Pro",MessageBoxButton.OK,MessageBoxImage.Information);
	private sealed partial class PresetListContext
	{
		/// <summary>Makes the selected preset the active view's style or report template.</summary>
		internal void ApplySelectedCore(){if(list.SelectedValue is not Guid id)return;if(report)owner.V.ReportTemplateId=id;else owner.V.StylePresetId=id;owner.Refresh("表示に適用しました");}
	}
	/// <summary>The timeline profile editor; returns the saved profile's Id, or null when cancelled.</summary>
	Guid? ShowTimelineProfileEditor(Guid? selected,Action<Window>? verify=null)
	{
		// An existing profile keeps its Id; a new one gets a fresh Guid before any editing, so
		// Save and the preview can already refer to it.
		var e=new TimelineProfileEditor{owner=this,selected=selected,id=selected??Guid.NewGuid(),verify=verify!};
		// A new profile starts from the profile currently resolved for the workspace and active
		// view. An existing one is the single profile matched by IsEdited; Single throws when none
		// or more than one matches.
		e.draft=WorkspaceFile.Clone(selected is null?TimelineProfileService.Resolve(W,V):W.TimelineProfiles.Single(e.IsEdited));
		// A new draft gets its own Id, a default name and today as its custom reference date.
		if(selected is null){e.draft.Id=e.id;e.draft.Name="カスタム時間軸";e.draft.CustomReferenceDate=DateTime.Today;}
		// Two equal star columns: the scrolling form on the left and the live preview on the
		// right.
		var root=new Grid{Margin=new(18)};root.ColumnDefinitions.Add(new());root.ColumnDefinitions.Add(new());
		var editor=new StackPanel{Margin=new(0,0,16,0)};root.Children.Add(new ScrollViewer{Content=editor,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
		var right=new StackPanel();var previewScroll=new ScrollViewer{Content=right,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto};Grid.SetColumn(previewScroll,1);root.Children.Add(previewScroll);
		// The preview canvas and feedback note are kept on the editor state so its handlers and
		// UpdatePreview can draw into them.
		right.Children.Add(Heading("ライブプレビュー"));right.Children.Add(e.preview=new Canvas{Height=60});right.Children.Add(e.feedback=Note(""));
		editor.Children.Add(Heading("可変時間軸"));
		e.presets=new ComboBox{ItemsSource=TimelineProfileService.Presets(),DisplayMemberPath="Name"};Field(editor,"標準パターン（選択して読み込み）",e.presets);
		e.name=new TextBox{Text=e.draft.Name};Field(editor,"保存名",e.name);
		e.anchor=new ComboBox();BindChoices<AnchorMode>(e.anchor,[new(AnchorMode.Today,"今日"),new(AnchorMode.ViewStartDate,"表示開始日"),new(AnchorMode.CustomReferenceDate,"指定した基準日")]);e.anchor.SelectedValue=e.draft.AnchorMode;Field(editor,"基準日",e.anchor);
		e.customDate=new DatePicker{SelectedDate=e.draft.CustomReferenceDate};Field(editor,"指定基準日",e.customDate);
		e.useRange=new CheckBox{Content="基準日からの全体表示期間を指定",IsChecked=e.draft.DisplayRange is not null};editor.Children.Add(e.useRange);
		// When the draft has no display range, the box still shows 12 months; useRange decides
		// whether it is used.
		e.rangeValue=new TextBox{Text=(e.draft.DisplayRange?.Value??12).ToString()};e.rangeUnit=DurationChoices(e.draft.DisplayRange?.Unit??DurationUnit.Month);Field(editor,"全体表示期間（未指定時はビューの開始・終了を使用）",e.rangeValue);editor.Children.Add(e.rangeUnit);
		e.week=new ComboBox();BindChoices<DayOfWeek>(e.week,[new(DayOfWeek.Monday,"月曜始まり"),new(DayOfWeek.Sunday,"日曜始まり")]);e.week.SelectedValue=e.draft.WeekStart;Field(editor,"週の開始",e.week);
		e.mode=new ComboBox();BindChoices<ScaleWidthMode>(e.mode,[new(ScaleWidthMode.Fixed,"固定幅（横スクロール）"),new(ScaleWidthMode.AutoFit,"全体を表示幅に合わせる"),new(ScaleWidthMode.Weighted,"比率で表示幅に合わせる")]);e.mode.SelectedValue=e.draft.WidthMode;Field(editor,"列幅の設定",e.mode);
		// Each segment is cloned, so grid edits change copies and not the draft's own segment
		// objects.
		e.segments=new(e.draft.Segments.Select(WorkspaceFile.Clone<TimelineSegment>));
		// Rows cannot be added or deleted in the grid itself; the add and remove buttons below
		// change the segment list.
		e.rows=new DataGrid{ItemsSource=e.segments,AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false,Height=210};
		// Builds a combo column whose selected value is bound to the segment property named by
		// path, showing each choice's Name.
		DataGridComboBoxColumn Combo<T>(string header,string path,params (T Value,string Name)[] c)=>new(){Header=header,ItemsSource=c.Select(x=>new Choice<T>(x.Value,x.Name)).ToList(),DisplayMemberPath="Name",SelectedValuePath="Value",SelectedValueBinding=new Binding(path)};
		e.rows.Columns.Add(Combo("粒度",nameof(TimelineSegment.ScaleType),(TimelineScaleType.Day,"日"),(TimelineScaleType.Week,"週"),(TimelineScaleType.Month,"月"),(TimelineScaleType.Year,"年")));
		e.rows.Columns.Add(new DataGridTextColumn{Header="期間",Binding=new Binding(nameof(TimelineSegment.DurationValue))});
		e.rows.Columns.Add(Combo("単位",nameof(TimelineSegment.DurationUnit),(DurationUnit.Day,"日間"),(DurationUnit.Week,"週間"),(DurationUnit.Month,"か月"),(DurationUnit.Year,"年間")));
		e.rows.Columns.Add(new DataGridCheckBoxColumn{Header="終了まで",Binding=new Binding(nameof(TimelineSegment.IsUntilEnd))});
		e.rows.Columns.Add(new DataGridTextColumn{Header="幅",Binding=new Binding(nameof(TimelineSegment.ColumnWidth))});
		e.rows.Columns.Add(new DataGridTextColumn{Header="比率",Binding=new Binding(nameof(TimelineSegment.WidthWeight))});
		Field(editor,"区間（日→週→月→年 / 期間は各区間の長さ）",e.rows);
		var buttons=new WrapPanel();editor.Children.Add(buttons);
		buttons.Children.Add(ActionButton("＋ 区間を追加",e.AddSegment));buttons.Children.Add(ActionButton("選択区間を削除",e.RemoveSegment));
		buttons.Children.Add(ActionButton("保存して使用",e.Save,true));buttons.Children.Add(ActionButton("別名で保存",e.SaveAsNew));
		// The dialog is created after the buttons that need only e, but before Cancel, which needs
		// e.dialog. Close without a DialogResult makes ShowDialog return false, so the method
		// returns null.
		e.dialog=Dialog("時間軸プロファイル",root,1050,760);buttons.Children.Add(ActionButton("キャンセル",e.dialog.Close));
		e.presets.SelectionChanged+=e.Presets_SelectionChanged;
		foreach(var box in new[]{e.name,e.rangeValue})box.TextChanged+=e.Input_TextChanged;
		foreach(var box in new[]{e.anchor,e.week,e.rangeUnit})box.SelectionChanged+=e.Input_SelectionChanged;
		e.mode.SelectionChanged+=e.Option_SelectionChanged;e.customDate.SelectedDateChanged+=e.Input_SelectionChanged;e.useRange.Click+=e.Input_Click;e.rows.CellEditEnding+=e.Rows_CellEditEnding;
		// Only in test mode, and only with a verify callback, does Verify_Click run once the
		// dialog has loaded.
		if(verify is not null&&_testMode)e.dialog.Loaded+=e.Verify_Click;
		// Draws the preview once before the dialog opens, so it is not blank until the first edit.
		e.UpdatePreview();
		// The result is the editor's selected field as the handlers left it, and only when one of
		// them set DialogResult to true.
		return e.dialog.ShowDialog()==true?e.selected:null;
	}
	/// <summary>
	/// The settings page keeps its unsaved draft while the user visits other pages; a clean page is
	/// rebuilt from the workspace each time.
	/// </summary>
	void ShowSettingsPage()
	{
		OtherPage.Children.Clear();
		// With a dirty draft and a cached page, the cached page is shown again after taking in
		// members added elsewhere since it was built.
		if(_pageDrafts.TryGetValue("設定",out var draft)&&draft.Dirty()&&_pageCache.TryGetValue("設定",out var cached)){_syncSettingsMembers?.Invoke();OtherPage.Children.Add(cached);return;}
		var s=new SettingsPageState{owner=this};var panel=new StackPanel{Margin=new(18),MaxWidth=820,HorizontalAlignment=HorizontalAlignment.Left};
		// The page is cached as soon as it is created, so a later visit can reuse it while it
		// holds unsaved edits.
		var page=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};OtherPage.Children.Add(page);_pageCache["設定"]=page;
		panel.Children.Add(Heading("設定"));
		s.name=new TextBox{Text=W.Name};Field(panel,"ワークスペース名",s.name);
		// If the workspace's interval is not one of these values, nothing is selected and Save
		// keeps the current interval.
		s.autosave=new ComboBox{ItemsSource=new[]{15,30,60,120,300,600},SelectedItem=W.Settings.AutosaveSeconds};Field(panel,"自動保存間隔（秒）",s.autosave);
		s.densityCombo=new ComboBox();BindChoices(s.densityCombo,Densities);s.densityCombo.SelectedValue=W.Settings.UiDensity;Field(panel,"表示密度",s.densityCombo);
		// Members are edited as clones; the Ids present at build time are recorded separately from
		// the edited list.
		s.members=new(W.Members.Select(WorkspaceFile.Clone<Member>));s.initialMemberIds=W.Members.Select(m=>m.Id).ToHashSet();
		s.grid=new DataGrid{ItemsSource=s.members,AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false,Height=220};
		foreach(var (header,path) in new[]{("名前","Name"),("部署","Department"),("チーム","Team"),("色","Color")})s.grid.Columns.Add(new DataGridTextColumn{Header=header,Binding=new Binding(path)});
		// Archiving is not edited in the grid; the button that excludes members from the
		// candidates changes it.
		s.grid.Columns.Add(new DataGridCheckBoxColumn{Header="アーカイブ",Binding=new Binding("IsArchived"),IsReadOnly=true});Field(panel,"メンバー",s.grid);
		var memberButtons=new WrapPanel();panel.Children.Add(memberButtons);
		memberButtons.Children.Add(ActionButton("メンバーを追加",()=>Run(()=>{MemberInput.Show(this,_store);s.AddNewMembers();})));
		memberButtons.Children.Add(ActionButton("選択メンバーを候補から除外",s.ArchiveSelected));
		// Stored so that returning to a cached page can add members created since it was built.
		_syncSettingsMembers=s.AddNewMembers;
		// Members are merged by Id, so members added elsewhere since the page was built are kept.
		void Save(){var name=s.name.Text.Trim();var seconds=(s.autosave.SelectedItem as int?)??W.Settings.AutosaveSeconds;var members=s.members.Select(WorkspaceFile.Clone<Member>).ToList();
			// All changes form one undoable step. Edited members replace the workspace entry at
			// the same index, unknown Ids are appended, and workspace members missing from the
			// list are left in place.
			_store.Execute("設定変更",w=>{w.Name=name;w.Settings.AutosaveSeconds=seconds;foreach(var m in members){int i=w.Members.FindIndex(x=>x.Id==m.Id);if(i<0)w.Members.Add(m);else w.Members[i]=m;}});
			if(s.densityCombo.SelectedValue is UiDensity density)ApplyUiDensity(density);
			// Restarting autosave picks up the new interval; resetting the baseline makes the page
			// clean again.
			StartAutosave();s.baseline=s.Snapshot();Refresh("設定を保存しました");}
		panel.Children.Add(ActionButton("設定を適用",()=>Run(Save),true));
		panel.Children.Add(Heading("表示設定",16));panel.Children.Add(ActionButton("表示設定を編集...",s.OpenViewEditor));
		panel.Children.Add(Heading("ライセンス",16));
		var state=_license.Features.State;
		// The remaining trial days are rounded up: 2.3 days left shows as 3日. The Free text adds
		// the ended note only once TrialEnds has passed.
		panel.Children.Add(Note(state==LicenseState.Pro?"Brarivo Pro（認証済み）":state==LicenseState.Trial?$"Brarivo Pro Trial　Trial残り {Math.Ceiling((_license.TrialEnds-DateTimeOffset.Now).TotalDays)}日　終了日時 {_license.TrialEnds.ToLocalTime():yyyy/MM/dd HH:mm}":"Brarivo Free"+(_license.TrialEnds<DateTimeOffset.Now?"　Pro Trialは終了しました":"")));
		if(state!=LicenseState.Pro)panel.Children.Add(ActionButton("シリアルキーを入力",EnterSerial,true));
		panel.Children.Add(Heading("ドキュメント",16));var docs=new WrapPanel();panel.Children.Add(docs);
		docs.Children.Add(ActionButton("Brarivo Pro について",s.ShowProduct));docs.Children.Add(ActionButton("利用規約",s.ShowTerms));docs.Children.Add(ActionButton("プライバシー",s.ShowPrivacy));
		// The draft is dirty while the snapshot differs from the baseline; CommitPageDrafts and
		// navigation use this pair to save or keep the page.
		s.baseline=s.Snapshot();_pageDrafts["設定"]=(()=>s.Snapshot()!=s.baseline,Save);
	}
	/// <summary>The serial entry of the settings page and of the trial-ended notice; an activation refreshes the window to the new edition.
	/// The serial is checked by LicenseService.Activate; no key is made here.</summary>
	void EnterSerial(){var box=new TextBox();var p=new StackPanel{Margin=new(18)};Field(p,"シリアルキー",box);Window? d=null;p.Children.Add(ActionButton("認証",()=>d!.DialogResult=true,true));d=Dialog("シリアルキーを入力",p,460,220);if(d.ShowDialog()!=true)return;
		// Only the 認証 button sets DialogResult to true; closing the dialog any other way returns
		// before activation.
		bool ok=_license.Activate(box.Text.Trim());Dialogs.Show(this,ok?"Brarivo Pro を認証しました。":"シリアルキーを認証できません。入力内容を確認してください。","Brarivo",MessageBoxButton.OK,ok?MessageBoxImage.Information:MessageBoxImage.Warning);
		// The cached settings page is dropped so it is rebuilt with the new license state, and
		// edition-dependent controls are shown or hidden again.
		if(ok){_pageCache.Remove("設定");ApplyEditionUi();ShowSettingsPage();Refresh();}}
	/// <summary>Runs the action as one undoable step.</summary>
	void ApplyAction(string label,Action action)=>_store.Execute(label,_=>action());
	void Rebuild()=>Refresh();
	/// <summary>Reloads the item detail, whose style choices list the presets; the pages rebuild their own lists when shown.</summary>
	void ReflectPresetLibraries()=>LoadDetail();
	/// <summary>
	/// Uses invariant culture, then clamps to the range: Parse("150", 4, 48) returns 48. Text that
	/// is not a number throws FormatException.
	/// </summary>
	static double Parse(string text,double min,double max)=>Math.Clamp(double.Parse(text,System.Globalization.CultureInfo.InvariantCulture),min,max);
}
/// <summary>Paints the items one row each over their own dates, every bar in the given preset.</summary>
static class BuildGantt{internal static void Paint(GanttSurface s,Workspace w,List<ScheduleItem> items,double width,double rowHeight,StylePreset style){var c=WorkspaceFile.Clone(w);c.Settings.ActiveView=new(){DisplayStart=items.Min(i=>i.StartDate),DisplayEnd=items.Max(i=>i.EndDate)};s.RowHeight=rowHeight;s.SetPreset(style);s.SetData(c,items.ConvertAll(i=>new ScheduleRow(i.Id.ToString(),i.Name,i,"","",0,false,new Project().Color,i.StartDate,i.EndDate,i.Progress)),width);}}
