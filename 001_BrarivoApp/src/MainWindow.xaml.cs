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
	/// Drops cached editors and drafts only for pages whose draft is not dirty, so an unsaved edit
	/// survives undo or redo while clean editors are rebuilt from the restored workspace. Keys are
	/// split by prefix; a template key whose suffix does not parse as a Guid is left in place. The
	/// other tab index is read before the rebuild and clamped afterwards, because the rebuilt tab
	/// control may hold fewer tabs.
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
	readonly Dictionary<Guid,Action> _templatePreviewActions=new();
	Guid? _currentTemplateEditor;
	readonly ObservableCollection<CustomFieldRow> _customFields=new();
	DataGrid _customFieldsGrid;
	WorkspaceStore _store;
	ActionPlanControl _actionPlanControl;
	string _path;
	bool _refreshing,_detailLoading,_syncScroll;
	/// <summary>
	/// Builds a two-column library: a list of saved items with New, Duplicate and Delete on the
	/// left, and the editor for the selected item on the right. The report flag chooses report
	/// templates over style presets.
	/// </summary>
	UIElement BuildPresetLibrary(bool report){Grid root=new();root.ColumnDefinitions.Add(new(){Width=new(235)});root.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});DockPanel left=new();left.Margin=new(8);Border editor=new(){Margin=new(10),Background=Brush("#FCFAF5")};Grid.SetColumn(editor,1);root.Children.Add(Card(left));root.Children.Add(editor);WrapPanel buttons=new();DockPanel.SetDock(buttons,Dock.Top);left.Children.Add(buttons);ListBox list=new(){DisplayMemberPath="Name",SelectedValuePath="Id"};left.Children.Add(list);PresetListContext c=new(){list=list,report=report,owner=this,editor=editor};buttons.Children.Add(ActionButton("新規",c.Add,false));buttons.Children.Add(ActionButton("複製",c.Duplicate,false));buttons.Children.Add(ActionButton("削除",()=>Run(()=>DeletePreset(list,report,editor,c.Reload)),false));buttons.Children.Add(ActionButton("表示に適用",c.ApplySelected,false));list.SelectionChanged+=(_,_)=>{if(list.SelectedItem!=null)c.ShowEditor(list.SelectedItem);};c.Reload();return root;}
	readonly Dictionary<Guid,UIElement> _templateEditorCache=new();
	readonly Dictionary<string,(Func<bool>Dirty,Action Cancel)> _pageDrafts=new();

	bool _loadingRows,_uiInitialized;
	double _columnScale;
	Guid? _selected;
	ScheduleItem _detailOriginal;
	List<GridRow> _rows;
	ObservableCollection<TreeNode> _roots;
	ScrollViewer _gridScroll;
	Point _treeDown;
	TreeNode _dragNode;
	bool _treeWasSelected;
	readonly DispatcherTimer _renameTimer=new(){Interval=TimeSpan.FromMilliseconds(500)},_autosave=new(),_timelineClock=new(){Interval=TimeSpan.FromMinutes(1)};
	DateTime _timelineDate=DateTime.Today;
	readonly DispatcherTimer _searchTimer=new(){Interval=TimeSpan.FromMilliseconds(300)};
	readonly string _dataFolder;
	readonly LicenseService _license;
	readonly string _recoveryFile;
	string _restoredRecovery;
	readonly string[] _args;
	readonly bool _testMode;
	string _page="日程";
	readonly Dictionary<string,UIElement> _pageCache=new();
	string _lastAutosave,_settingsMemberBaseline;
	Action _syncSettingsMembers;
	bool _manualScheduleSplit,_calendarDrawQueued,_updatingDensityQuick;
}
