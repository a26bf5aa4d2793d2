/*
 * Holds the window's page, editor and timer state, refreshes the advanced pages after a history
 * change, and builds the list-and-editor panes for style presets and report templates. Editors are
 * cached per item, and their dirty checks and saves live in _pageDrafts under matching string
 * keys. RefreshAdvancedAfterHistory uses those keys to discard only editors without unsaved
 * changes. The local add, duplicate and delete functions run through ApplyAction, whose action
 * updates the workspace lists, reflects the preset libraries and reloads the list.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brarivo.Core;
namespace Brarivo.App;
public partial class MainWindow : Window
{
	/// <summary>
	/// Records the selected tab first so it can be restored after the page is rebuilt. Only drafts
	/// whose Dirty check returns false are dropped, so an editor with unsaved edits survives. The
	/// keys are copied with ToList because entries are removed during the loop. Style and report
	/// keys clear _presetEditors, and テンプレート/{guid} keys clear that template's cached editor and
	/// preview action. The template page cache is always dropped, then the open page is rebuilt.
	/// The restored tab index is clamped, so a saved index of 4 with three tabs becomes 2.
	/// </summary>
	readonly Dictionary<string,UIElement> _presetEditors=new();void RefreshAdvancedAfterHistory(){int otherTab=FindVisual<TabControl>(OtherPage)?.SelectedIndex??0;foreach(string key in _pageDrafts.Where(d=>!d.Value.Dirty()).Select(d=>d.Key).ToList())if(key.StartsWith("スタイル/")||key.StartsWith("レポート/")){_presetEditors.Remove(key);_pageDrafts.Remove(key);}else if(key.StartsWith("テンプレート/")&&Guid.TryParse(key["テンプレート/".Length..],out Guid id)){_templateEditorCache.Remove(id);_templatePreviewActions.Remove(id);_pageDrafts.Remove(key);}_pageCache.Remove("テンプレート");if(_page=="テンプレート"){ShowTemplatePage();if(FindVisual<TabControl>(OtherPage) is TabControl tabs)tabs.SelectedIndex=Math.Clamp(otherTab,0,tabs.Items.Count-1);}else if(_page=="比較")ShowComparisonPage();else if(_page=="出力")ShowOutputPage();else if(_page=="サマリー")ShowResourcePage();else if(_page=="行動計画")_actionPlanControl.Refresh();}
	Guid? _comparisonOld,_comparisonNew;
	ReportOptions _outputOptions=new();
	Guid? _outputView,_outputTemplate;
	List<ReportSlide> _outputSlides;
	int _outputSlideIndex;
	string _outputSize;
	Guid? _outputStyle;
	string _snapshotName="",_snapshotAuthor="",_snapshotMemo="";
	readonly GanttSurface _templatePreview=new();
	readonly Canvas _templateHeader=new();
	/// <summary>
	/// Preview repaint actions per template id, removed together with that template's cached
	/// editor.
	/// </summary>
	readonly Dictionary<Guid,Action> _templatePreviewActions=new();
	Guid? _currentTemplateEditor;
	readonly ObservableCollection<CustomFieldRow> _customFields=new();
	DataGrid _customFieldsGrid;
	WorkspaceStore _store;
	ActionPlanControl _actionPlanControl;
	string _path;
	bool _refreshing,_detailLoading,_syncScroll;
	/// <summary>
	/// The left column is fixed at 235, with the buttons docked above the list, and the right
	/// Border holds whichever editor is shown. The list displays Name and uses Id as its selected
	/// value, which the functions below read through SelectedValue.
	/// </summary>
	UIElement BuildPresetLibrary(bool report){Grid root=new();root.ColumnDefinitions.Add(new(){Width=new(235)});root.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});DockPanel left=new();left.Margin=new(8);Border editor=new(){Margin=new(10),Background=Brush("#FCFAF5")};Grid.SetColumn(editor,1);root.Children.Add(Card(left));root.Children.Add(editor);WrapPanel buttons=new();DockPanel.SetDock(buttons,Dock.Top);left.Children.Add(buttons);ListBox list=new(){DisplayMemberPath="Name",SelectedValuePath="Id"};left.Children.Add(list);PresetListContext c=new(){list=list,report=report,owner=this,editor=editor};buttons.Children.Add(ActionButton("新規",c.Add,false));buttons.Children.Add(ActionButton("複製",c.Duplicate,false));buttons.Children.Add(ActionButton("削除",()=>Run(()=>DeletePreset(list,report,editor,c.Reload)),false));buttons.Children.Add(ActionButton("表示に適用",c.ApplySelected,false));list.SelectionChanged+=(_,_)=>{if(list.SelectedItem!=null)c.ShowEditor(list.SelectedItem);};c.Reload();return root;
// Keeps keep selected if it still exists after the reload, otherwise selects the first item. An
// empty list leaves nothing selected.
void Show(Guid? keep=null){IEnumerable<SavedItem> items=report?W.ReportTemplates:W.StylePresets;list.ItemsSource=items;if(keep is Guid id&&items.Any(i=>i.Id==id))list.SelectedValue=id;else if(list.Items.Count>0)list.SelectedIndex=0;}
// Null clears the pane. Otherwise the editor comes from _presetEditors, or is built once and
// stored there on a WorkspaceFile.Clone of the stored item. The cache key, such as スタイル/ followed
// by the id, is also the key the editor registers in _pageDrafts.
void ShowEditor(Guid? id){editor.Child=id is not Guid key?null:_presetEditors.GetValueOrDefault(report?"レポート/"+key:"スタイル/"+key)??(_presetEditors[report?"レポート/"+key:"スタイル/"+key]=report?BuildReportEditor(WorkspaceFile.Clone(W.ReportTemplates.Find(t=>t.Id==key)!),"レポート/"+key,()=>{ReflectPresetLibraries();RefreshAdvancedAfterHistory();}):BuildStyleEditor(WorkspaceFile.Clone(W.StylePresets.Find(i=>i.Id==key)!),"スタイル/"+key,()=>{ReflectPresetLibraries();RefreshAdvancedAfterHistory();}));}
// The action adds the item as one undoable step. Only report templates get a fresh Id here.
void New(){SavedItem item=report?new ReportTemplate(){Name="新しいレポート"}:new StylePreset();if(item is ReportTemplate r){r.Id=Guid.NewGuid();r.IsBuiltIn=false;ApplyAction("レポートテンプレートを追加",()=>{W.ReportTemplates.Add(r);ReflectPresetLibraries();Show(r.Id);Rebuild();});}else{StylePreset p=(StylePreset)item;p.IsBuiltIn=false;ApplyAction("スタイルプリセットを追加",()=>{W.StylePresets.Add(p);ReflectPresetLibraries();Show(p.Id);Rebuild();});}Show(item.Id);}
// Copies the selected item, gives the copy a new Id, appends 複製 to its name and clears IsBuiltIn
// before adding it.
void Duplicate(){if(list.SelectedValue is not Guid sourceId)return;SavedItem item=report?WorkspaceFile.Clone(W.ReportTemplates.Find(t=>t.Id==sourceId)!):WorkspaceFile.Clone(W.StylePresets.Find(i=>i.Id==sourceId)!);item.Id=Guid.NewGuid();item.Name+=" 複製";if(item is ReportTemplate r){r.IsBuiltIn=false;ApplyAction("レポートテンプレートを複製",()=>{W.ReportTemplates.Add(r);ReflectPresetLibraries();Show(r.Id);Rebuild();});}else{StylePreset p=(StylePreset)item;p.IsBuiltIn=false;ApplyAction("スタイルプリセットを複製",()=>{W.StylePresets.Add(p);ReflectPresetLibraries();Show(p.Id);Rebuild();});}Show(item.Id);}
// Because && binds tighter than ||, the report flag gates only the calendar template check. Slide
// and pagination-link references are checked for style presets too.
bool Has(Guid id)=>report&&W.CalendarTemplates.Any(t=>t.ReportTemplateId==id)||W.Slides.Any(s=>s.ReportTemplateId==id)||W.ReportTemplates.Exists(t=>t.PaginationLinkedPresetId==id);
// Stops when nothing is selected, when only one report template is left, or when Has reports a
// reference, and otherwise asks for confirmation. For a style preset the action also clears its id
// from schedule items, memos and bar chart settings. styled is computed before removal, so the
// view is rebuilt only when something used the preset.
void Delete(){if(list.SelectedValue is not Guid id)return;if(report&&W.ReportTemplates.Count<=1){ShowStatus("最後のレポートテンプレートは削除できません");return;}if(Has(id)){ShowStatus("使用中のレポート／ページ分割設定はまず確認してください");return;}string n=(list.SelectedItem as SavedItem)?.Name??"プリセット";if(MessageBox.Show(this,$"「{n}」を削除しますか？", "確認",MessageBoxButton.OKCancel)!=MessageBoxResult.OK)return;if(report){ReportTemplate item=W.ReportTemplates.FirstOrDefault(t=>t.Id==id)!,copy=WorkspaceFile.Clone(item);ApplyAction("レポートテンプレートを削除",()=>{W.ReportTemplates.RemoveAll(t=>t.Id==id);ReflectPresetLibraries();Show();Rebuild();});}else{StylePreset item=W.StylePresets.Find(s=>s.Id==id)!,copy=WorkspaceFile.Clone(item);bool styled=W.ScheduleItems.Any(i=>i.StylePresetId==id)||W.Memos.Any(m=>m.StyleId==id)||W.BarChartSettings.StylePresetId==id;ApplyAction("スタイルプリセットを削除",()=>{W.StylePresets.RemoveAll(s=>s.Id==id);foreach(ScheduleItem i in W.ScheduleItems.Where(i=>i.StylePresetId==id))i.StylePresetId=null;foreach(MemoDocument m in W.Memos.Where(m=>m.StyleId==id))m.StyleId=null;if(W.BarChartSettings.StylePresetId==id)W.BarChartSettings.StylePresetId=null;ReflectPresetLibraries();Show();if(styled)Rebuild();});}Show();ShowEditor(null);}}
	readonly Dictionary<Guid,UIElement> _templateEditorCache=new();
	/// <summary>
	/// Keyed by draft, as スタイル/{id}, レポート/{id} or テンプレート/{id}. Each entry pairs the form's dirty
	/// check with its save.
	/// </summary>
	readonly Dictionary<string,(Func<bool>Dirty,Action Save)> _pageDrafts=new();

	bool _loadingRows,_uiInitialized;
	double _columnScale;
	Guid? _selected;
	ScheduleItem _detailOriginal;
	List<GridRow> _rows;
	ObservableCollection<TreeNode> _roots;
	ScrollViewer _gridScroll;
	Point _treeDown;
	TreeNode _pressedNode;
	bool _treeWasSelected,_closeDiscards;
	/// <summary>
	/// The rename timer waits 500 ms and the timeline clock ticks each minute. _autosave gets no
	/// interval here.
	/// </summary>
	readonly DispatcherTimer _renameTimer=new(){Interval=TimeSpan.FromMilliseconds(500)},_autosave=new(),_timelineClock=new(){Interval=TimeSpan.FromMinutes(1)};
	DateTime _timelineDate=DateTime.Today;
	readonly DispatcherTimer _searchTimer=new(){Interval=TimeSpan.FromMilliseconds(300)};
	readonly string _dataFolder;
	readonly LicenseService _license;
	readonly string _recoveryFile;
	string _restoredRecovery;
	readonly string[] _args;
	readonly bool _testMode;
	/// <summary>
	/// Current page name, compared with names such as テンプレート and 比較 when rebuilding after a history
	/// change.
	/// </summary>
	string _page="日程";
	/// <summary>
	/// Built pages by name. RefreshAdvancedAfterHistory drops the テンプレート entry so that page is
	/// built again.
	/// </summary>
	readonly Dictionary<string,UIElement> _pageCache=new();
	string _lastAutosave,_settingsMemberBaseline;
	Action _syncSettingsMembers;
	bool _manualScheduleSplit,_calendarDrawQueued,_updatingDensityQuick;
}
