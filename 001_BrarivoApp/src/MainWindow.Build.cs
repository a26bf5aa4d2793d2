/*
 * Builds and maintains the main window's tree, preset list and small display helpers. A resize
 * recalculates the detail row height and redraws the Gantt chart. TreeBuilder turns the
 * workspace's projects and schedule items into nested TreeNode collections, carrying over
 * expansion, selection and detailed-plan markers. PresetListContext drives one list of either
 * report templates or style presets. Its add and duplicate actions change the workspace through
 * the store, then call Refresh and Reload so the new entry ends up selected, and it caches one
 * editor per entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Brarivo.Core;
namespace Brarivo.App;
public partial class MainWindow
{
 /// <summary>
 /// Skipped before loading finishes and during a refresh. The row height comes from the density
 /// setting and the current window height.
 /// </summary>
 private void OnWindowSizeChanged(object sender,SizeChangedEventArgs e){if(IsLoaded&&!_refreshing){DetailRow.Height=new GridLength(UiDensityService.GetDetailRowHeight(W.Settings.UiDensity,ActualHeight));DrawGantt();}}
 /// <summary>
 /// Window geometry defaults to 1500 by 950 until other values are assigned.
 /// </summary>
 private sealed class Session{public string LastPath{get;set;} public double Width{get;set;}=1500; public double Height{get;set;}=950; public double Left{get;set;} public double Top{get;set;} public bool Maximized{get;set;}}
 /// <summary>
 /// Keeps only non-blank messages. WriteLine goes through Write, so both kinds of trace output are
 /// recorded the same way.
 /// </summary>
 private sealed class BindingLog:System.Diagnostics.TraceListener{public List<string> Messages{get;}=new();public override void Write(string message){if(!string.IsNullOrWhiteSpace(message))Messages.Add(message);}public override void WriteLine(string message){Write(message);}}
 private void ClearBaseline(Workspace w)=>w.BaselineSnapshotId=null;
 /// <summary>
 /// Depth-first pre-order: each node comes before its descendants. For A with child B, and B with
 /// child C, the result is A, B, C.
 /// </summary>
 internal static IEnumerable<TreeNode> Flatten(IEnumerable<TreeNode> nodes)=>nodes.SelectMany(n=>new[]{n}.Concat(Flatten(n.Children)));
 private bool HasItem(ScheduleRow r)=>r.Item!=null;
 /// <summary>
 /// Precondition: HasItem(r) is true; a null Item throws here.
 /// </summary>
 private Guid GetItemId(ScheduleRow r)=>r.Item!.Id;
 private Guid GetDiffItemId(ScheduleDiff d)=>d.ItemId;
 private string GetRowKey(ScheduleRow r)=>r.Key;
 private Choice<Guid> ToProfileChoice(TimelineProfile p)=>new(p.Id,p.Name);
 private void OpenLandingPage()=>OpenExternal("https://brarivo.example");
 private void OpenSupportPage()=>OpenExternal("https://brarivo.example/support");
 private string GetTrimmedName(Member m)=>m.Name.Trim();
 /// <summary>
 /// Cutoff is 15 days before the current UTC time.
 /// </summary>
 private DateTimeOffset GetUpdateCutoff()=>DateTimeOffset.UtcNow.AddDays(-15);
 private int GetItemSortOrder(ScheduleItem i)=>i.SortOrder;
 private int GetProjectSortOrder(Project p)=>p.SortOrder;
 private Choice<Guid> ToViewChoice(ViewTemplate v)=>new(v.Id,v.Name);
 private Choice<Guid> ToSnapshotChoice(Snapshot s)=>new(s.Id,s.Name);
 private Guid GetViewId(ViewTemplate v)=>v.Id;
 /// <summary>
 /// The layout warning is appended on a new line only when it is non-empty.
 /// </summary>
 private string DescribeBlock(ReportBlock b)=>$"{b.Name}: {b.Slides.Count}ページ / 文字 {b.Layout.FontSize:0.0} / 行高 {b.Layout.RowHeight:0.0} / 推奨 {b.Layout.RecommendedPageCount}ページ"+(b.Layout.Warning.Length>0?"\n"+b.Layout.Warning:"");
 /// <summary>
 /// Day, week and month have their own units; any other scale type is shown as year. The end is
 /// exclusive, so one day is subtracted: a segment ending exclusively on the first of a month shows
 /// the previous month's last day.
 /// </summary>
 private string DescribeSegment(ActualTimelineSegment s){string u=s.Setting.ScaleType switch{TimelineScaleType.Day=>"日",TimelineScaleType.Week=>"週",TimelineScaleType.Month=>"月",_=>"年"};return $"{u}: {s.Start:yyyy/MM/dd} ～ {s.EndExclusive.AddDays(-1):yyyy/MM/dd}";}

 private sealed class TreeBuilder
 {
  /// <summary>
  /// All fields must be set before AddProjects is called; owner supplies the workspace and the
  /// selected item.
  /// </summary>
  public HashSet<Guid> expanded;public HashSet<Guid> relatedItems;public HashSet<Guid> relatedProjects;public Guid profileId;public MainWindow owner;
  internal void AddItems(System.Collections.ObjectModel.ObservableCollection<TreeNode> nodes,Guid project,Guid? parent)
  {
   // A null parent selects the project's top-level items; ordering follows SortOrder.
   foreach(ScheduleItem item in owner.W.ScheduleItems.Where(i=>i.ProjectId==project&&i.ParentId==parent).OrderBy(i=>i.SortOrder))
   {
    TreeNode node=new(){Id=item.Id,ProjectId=project,Name=item.Name,EditName=item.Name,IsGroup=item.Type==ItemType.Group};
    // Items take their project's colour. Single throws if the project id is missing or appears
    // twice.
    node.Color=owner.W.Projects.Single(p=>p.Id==project).Color;node.IsExpanded=expanded.Contains(item.Id);node.IsSelected=item.Id==owner._selected;
    node.HasDetailedPlan=relatedItems.Contains(item.Id);
    // The node's subtree is filled before the node is added to its parent collection.
    AddItems(node.Children,project,item.Id);
    nodes.Add(node);
   }
  }
  internal void AddProjects(System.Collections.ObjectModel.ObservableCollection<TreeNode> nodes,Guid? parent)
  {
   foreach(Project project in owner.W.Projects.Where(p=>p.ParentId==parent).OrderBy(p=>p.SortOrder))
   {
    TreeNode node=new(){Id=project.Id,ProjectId=project.Id,IsProject=true,Name=project.Name,EditName=project.Name,Color=project.Color,IsExpanded=expanded.Contains(project.Id),HasDetailedPlan=relatedProjects.Contains(project.Id),IsSelected=owner.IsSelectedProject(project.Id)};
    // Under each project, child projects come before the project's own top-level items.
    AddProjects(node.Children,project.Id);
    AddItems(node.Children,project.Id,null);
    nodes.Add(node);
   }
  }
  internal bool IsCurrentProfile(TimelineProfile p)=>p.Id==profileId;
 }

 private sealed class ItemParentFilter
 {
  public Guid project;public Guid? parent;
  internal bool IsChildItem(ScheduleItem i)=>i.ProjectId==project&&i.ParentId==parent;
  internal bool IsProject(Project p)=>p.Id==project;
 }
 private sealed class ProjectParentFilter
 {
  public Guid? parent;
  internal bool IsChildProject(Project p)=>p.ParentId==parent;
 }

 private sealed partial class PresetListContext
 {
  public ListBox list;public bool report;public MainWindow owner;public Border editor;
  /// <summary>
  /// When an id is given it is selected by value. Otherwise the first entry is selected, or -1 when
  /// the list is empty.
  /// </summary>
  internal void Reload(Guid? selection=null){list.ItemsSource=report?owner.W.ReportTemplates.Cast<object>().ToList():owner.W.StylePresets.Cast<object>().ToList();if(selection is Guid id)list.SelectedValue=id;else list.SelectedIndex=list.Items.Count>0?0:-1;}
  /// <summary>
  /// Editors are cached under a kind prefix plus the id and are built on a clone of the entry. A
  /// WPF element can have only one parent, so the cached editor is detached from its old Border
  /// before it is shown.
  /// </summary>
  internal void ShowEditor(object item){Guid id=report?((ReportTemplate)item).Id:((StylePreset)item).Id;string key=(report?"レポート/":"スタイル/")+id;if(!owner._presetEditors.TryGetValue(key,out UIElement? e)){e=report?owner.BuildReportEditor(WorkspaceFile.Clone((ReportTemplate)item),key,()=>Reload(id)):owner.BuildStyleEditor(WorkspaceFile.Clone((StylePreset)item),key,()=>Reload(id));owner._presetEditors[key]=e;}if(e is FrameworkElement x&&x.Parent is Border b)b.Child=null;editor.Child=e;}
  internal void Add()=>owner.Run(AddCore);
  /// <summary>
  /// The new id is captured before Execute so that Reload can select the added entry after Refresh.
  /// </summary>
  internal void AddCore(){Guid id;if(report){ReportTemplate t=new(){Name="新しいレポート"};id=t.Id;owner._store.Execute("レポート追加",w=>w.ReportTemplates.Add(t));}else{StylePreset t=new(){Name="新しいスタイル"};id=t.Id;owner._store.Execute("スタイル追加",w=>w.StylePresets.Add(t));}owner.Refresh();Reload(id);}
  internal void Duplicate()=>owner.Run(DuplicateCore);
  /// <summary>
  /// Commits pending page drafts first so the clone carries them. The copy gets a fresh Guid;
  /// keeping the source id would make Single() throw on the next lookup by id. The match reads the
  /// current selection on every call.
  /// </summary>
  internal void DuplicateCore(){if(list.SelectedItem==null)return;owner.CommitPageDrafts();Guid id;if(report){var c=WorkspaceFile.Clone(owner.W.ReportTemplates.Single(IsSelectedReport));c.Id=Guid.NewGuid();c.Name+="（コピー）";id=c.Id;owner._store.Execute("レポート複製",w=>w.ReportTemplates.Add(c));}else{var c=WorkspaceFile.Clone(owner.W.StylePresets.Single(IsSelectedStyle));c.Id=Guid.NewGuid();c.Name+="（コピー）";id=c.Id;owner._store.Execute("スタイル複製",w=>w.StylePresets.Add(c));}owner.Refresh();Reload(id);}
  /// <summary>
  /// Casts the current selection, so it throws if nothing is selected; DuplicateCore checks for
  /// that first.
  /// </summary>
  internal bool IsSelectedReport(ReportTemplate r)=>r.Id==((ReportTemplate)list.SelectedItem).Id;
  internal bool IsSelectedStyle(StylePreset r)=>r.Id==((StylePreset)list.SelectedItem).Id;
  internal void ApplySelected()=>owner.Run(ApplySelectedCore);
 }
}
