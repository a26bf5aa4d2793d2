/*
 * Keeps the main window's task detail panel and task grid in step with the workspace store.
 * LoadDetail fills the detail controls from the selected schedule item and keeps a clone of it in
 * _detailOriginal. CommitDetail builds a draft from that clone plus the control values, passes it
 * to the store, and then re-clones the stored item. Grid cell edits go through SetCell inside a
 * store Execute call that replaces the item in the workspace list. Grid navigation and edit starts
 * commit the detail panel first, so pending detail edits are saved or rejected before the
 * selection moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    void LoadDetail()
    {
        // The flag makes change handlers such as DetailProjectChanged ignore these programmatic
        // assignments; the finally block clears it even if loading throws.
        _detailLoading=true;
        try
        {
            var item=W.ScheduleItems.FirstOrDefault(i=>i.Id==_selected);
            // This snapshot is the baseline CommitDetail builds on; null makes CommitDetail return
            // true without writing anything.
            _detailOriginal=item==null?null:WorkspaceFile.Clone(item);
            DetailForm.IsEnabled=item!=null;
            DetailTabs.IsEnabled=item!=null;
            DetailTitle.Text=item?.Name??"タスクを選択してください";
            // With no item, only the name, memo and custom fields are cleared; the other controls
            // keep their old values but are disabled above.
            if(item==null){EditName.Text="";EditMemo.Text="";LoadCustomFields(null);return;}
            EditName.Text=item.Name;EditType.SelectedValue=item.Type;
            // First throws if the item's project or any assignee id has no match in the workspace
            // lists.
            EditProject.ItemsSource=W.Projects;EditProject.SelectedItem=W.Projects.First(p=>p.Id==item.ProjectId);
            SetParentChoices(item.ProjectId,item.ParentId);
            EditAssignee.ItemsSource=W.Members.Where(m=>!m.IsArchived).Select(m=>m.Name).ToList();
            EditAssignee.Text=string.Join("、",item.AssigneeIds.Select(id=>W.Members.First(m=>m.Id==id).Name));
            EditCategory.Text=item.Category;EditProgress.Text=item.Progress.ToString();
            EditStart.SelectedDate=item.StartDate;EditEnd.SelectedDate=item.EndDate;EditStatus.SelectedValue=item.Status;
            EditTags.Text=string.Join("、",item.Tags);EditImportant.IsChecked=item.IsImportant;EditReport.IsChecked=item.IsReportVisible;EditExternal.IsChecked=item.IsExternalVisible;
            EditMemo.Text=item.Memo;EditReason.Text=item.ChangeReason;
            LoadCustomFields(item);
            var style=new[]{new Choice<Guid?>(null,"表示の既定スタイル")}.Concat(W.StylePresets.Select(s=>new Choice<Guid?>(s.Id,s.Name))).ToList();
            // Entry 0 stands for the default style and is the fallback when the item's preset id
            // is not among the presets.
            EditStyle.ItemsSource=style;EditStyle.SelectedItem=style.FirstOrDefault(c=>c.Value==item.StylePresetId)??style[0];
            EditDepartment.Text=item.Department;EditTeam.Text=item.Team;EditPriority.Text=item.Priority;
            EditProcess.Text=item.Process;EditIssue.Text=item.IssueCategory;
            // Candidates exclude the item itself and phases; those already in PredecessorIds are
            // then preselected.
            DependencyList.ItemsSource=W.ScheduleItems.Where(i=>i.Id!=item.Id&&i.Type!=ItemType.Phase).ToList();
            foreach(ScheduleItem dependency in DependencyList.Items.OfType<ScheduleItem>())
                if(item.PredecessorIds.Contains(dependency.Id))DependencyList.SelectedItems.Add(dependency);
            // Each assignee gets a block with name, department and team, a count of non-phase
            // items across all projects, and a workload percent over the display range, shown with
            // no decimals.
            ResourceText.Text=string.Join("\n",item.AssigneeIds.Select(id=>
            {
                var member=W.Members.Single(m=>m.Id==id);
                var assignments=W.ScheduleItems.Where(i=>i.AssigneeIds.Contains(id));
                return $"{member.Name} / {member.Department} / {member.Team}\n全プロジェクト横断 {assignments.Count(i=>i.Type!=ItemType.Phase)}件 · 簡易稼働 {ViewEngine.Workload(assignments,V.DisplayStart,V.DisplayEnd):0}%";
            }));
            HistoryText.Text=$"作成: {item.CreatedAt.ToLocalTime():yyyy/MM/dd HH:mm}\n更新: {item.UpdatedAt.ToLocalTime():yyyy/MM/dd HH:mm}\n現在セッションの編集は Ctrl+Z / Ctrl+Y で取り消し・やり直しできます。";
        }
        finally{_detailLoading=false;}
    }
    void SetParentChoices(Guid project,Guid? parent)
    {
        // Only groups can hold items; the selected item's descendants are left out so a group
        // cannot be placed under itself or its own children.
        var excluded=_selected.HasValue?_store.Descendants(_selected.Value):new HashSet<Guid>();
        var choices=new[]{new Choice<Guid?>(null,"プロジェクト直下")}.Concat(W.ScheduleItems.Where(i=>i.ProjectId==project&&i.Type==ItemType.Group&&!excluded.Contains(i.Id)).Select(i=>new Choice<Guid?>(i.Id,i.Name))).ToList();
        // If the current parent is not offered (another project or an excluded group), the choice
        // falls back to the project root.
        EditParent.ItemsSource=choices;EditParent.SelectedItem=choices.FirstOrDefault(c=>c.Value==parent)??choices[0];
    }
    /// <summary>
    /// A new project invalidates the old project's groups, so the parent is reset to the project
    /// root; this is skipped while the panel is loading.
    /// </summary>
    void DetailProjectChanged(object sender,SelectionChangedEventArgs e)
    {if(!_detailLoading&&EditProject.SelectedItem is Project p)SetParentChoices(p.Id,null);}
    /// <summary>
    /// Returns true when there is nothing to commit and false on any failure, showing the error
    /// unless silent is set; refresh redraws the view after a successful save.
    /// </summary>
    bool CommitDetail(bool refresh=false,bool silent=false)
    {
        if(_detailLoading||_detailOriginal==null)return true;
        try
        {
            // Starting from a clone keeps every field the panel does not edit.
            var draft=WorkspaceFile.Clone(_detailOriginal);
            draft.Name=EditName.Text.Trim();draft.Type=EditType.SelectedValue is ItemType type?type:draft.Type;
            draft.ProjectId=(EditProject.SelectedItem as Project)?.Id??draft.ProjectId;
            draft.ParentId=(EditParent.SelectedItem as Choice<Guid?>)?.Value;
            draft.Category=EditCategory.Text.Trim();
            // Non-integer text throws here; the catch below turns that into a false return.
            if(!int.TryParse(EditProgress.Text,out int progress))throw new InvalidDataException("進捗は0〜100の整数で入力してください。");
            draft.Progress=progress;
            // Both pickers must hold a date and their text must parse, or the commit fails.
            if(EditStart.SelectedDate==null||EditEnd.SelectedDate==null||!DateTime.TryParse(EditStart.Text,out DateTime start)||!DateTime.TryParse(EditEnd.Text,out DateTime end))throw new InvalidDataException("開始日と終了日を入力してください。");
            draft.StartDate=start.Date;draft.EndDate=end.Date;
            // Milestones, events and manufacturing starts are single-day items: the end date is
            // forced to the start date whatever the end picker holds.
            if(draft.Type==ItemType.Milestone||draft.Type==ItemType.Event||draft.Type==ItemType.ManufacturingStart)draft.EndDate=draft.StartDate;
            draft.Status=EditStatus.SelectedValue is ItemStatus status?status:draft.Status;
            draft.Tags=GridRow.Split(EditTags.Text);draft.IsImportant=EditImportant.IsChecked==true;draft.IsReportVisible=EditReport.IsChecked==true;draft.IsExternalVisible=EditExternal.IsChecked==true;
            draft.Memo=EditMemo.Text;draft.ChangeReason=EditReason.Text;
            // Without the licensed feature, the preset and custom fields keep their cloned values.
            if(_license.Features.IsAvailable(Feature.CustomStylePreset))draft.StylePresetId=(EditStyle.SelectedItem as Choice<Guid?>)?.Value;
            if(_license.Features.IsAvailable(Feature.CustomField))draft.CustomFields=ReadCustomFields();
            draft.Department=EditDepartment.Text.Trim();draft.Team=EditTeam.Text.Trim();draft.Priority=EditPriority.Text.Trim();
            draft.Process=EditProcess.Text.Trim();draft.IssueCategory=EditIssue.Text.Trim();
            var names=GridRow.Split(EditAssignee.Text);
            var currentNames=_detailOriginal.AssigneeIds.Select(id=>W.Members.Single(m=>m.Id==id).Name);
            // Assignees are resolved only when the typed names differ, ignoring case and keeping
            // order, from the current ones; otherwise the assignee list is left untouched.
            if(!names.SequenceEqual(currentNames,StringComparer.OrdinalIgnoreCase))_store.Execute("担当者登録",w=>draft.AssigneeIds=MemberDirectory.Resolve(w,names));
            _store.UpdateItem(draft);
            // Re-cloning from the store makes the next commit build on what was actually saved.
            _detailOriginal=WorkspaceFile.Clone(W.ScheduleItems.Single(i=>i.Id==draft.Id));
            if(refresh)Refresh("詳細を更新しました",draft.Id);
            return true;
        }
        catch(Exception ex){if(!silent)Error(ex);return false;}
    }

    /// <summary>
    /// Flushes every pending edit in order: search timer, grid cell, grid row, tree rename, then
    /// detail panel. It stops at the first failure, and the search text reaches the filter only
    /// when all succeed and no refresh is running.
    /// </summary>
    bool CommitPending()
    {
        _searchTimer.Stop();
        if(!TaskGrid.CommitEdit(DataGridEditingUnit.Cell,true))return false;
        if(!TaskGrid.CommitEdit(DataGridEditingUnit.Row,true))return false;
        if(!CommitTreeRename())return false;
        if(!CommitDetail())return false;
        if(!_refreshing)V.Filters.Search=SearchBox.Text;
        return true;
    }

    void ApplyDetailClick(object sender,RoutedEventArgs e)=>CommitDetail(true);
    void ApplyReasonClick(object sender,RoutedEventArgs e)=>CommitDetail(true);
    void ApplyDependenciesClick(object sender,RoutedEventArgs e)=>Run(()=>
    {
        // Committing the detail first makes the predecessor update start from the saved item.
        if(!CommitDetail()||_selected==null)return;
        var item=WorkspaceFile.Clone(W.ScheduleItems.Single(i=>i.Id==_selected));
        item.PredecessorIds=DependencyList.SelectedItems.OfType<ScheduleItem>().Select(i=>i.Id).ToList();
        _store.UpdateItem(item);Refresh("前後関係を更新しました",null);
    });

    void GridSelectionChanged(object sender,SelectionChangedEventArgs e)
    {if(!_refreshing&&!_loadingRows)UpdateStatus(null);}

    void GridCurrentCellChanged(object sender,EventArgs e)
    {
        if(_refreshing||_loadingRows)return;
        var row=TaskGrid.CurrentCell.Item as GridRow;
        if(row?.Id==null||row.Id==_selected)return;
        // When the detail commit fails, the previous row is reselected under _loadingRows so this
        // handler does not re-enter, and _selected stays unchanged.
        if(!CommitDetail()){_loadingRows=true;var previous=_rows.FirstOrDefault(r=>r.Id==_selected);TaskGrid.SelectedItem=previous;if(previous!=null)TaskGrid.CurrentCell=new DataGridCellInfo(previous,TaskGrid.Columns[0]);_loadingRows=false;return;}
        _selected=row.Id;LoadDetail();Gantt.SelectedId=_selected;Gantt.InvalidateVisual();
    }

    void GridBeginningEdit(object sender,DataGridBeginningEditEventArgs e)
    {
        // Heading rows are never editable, and no edit may begin while the detail panel holds
        // values that cannot be committed.
        if(((GridRow)e.Row.Item).IsHeading){e.Cancel=true;return;}
        if(!CommitDetail())e.Cancel=true;
    }

    /// <summary>
    /// Maps a grid column index to a field; column 1 and any index past 8 throw. Parse errors
    /// propagate to the caller. For example, "75%" in column 6 trims to "75", giving progress 75.
    /// Column 7 is true only for true, 1, ○ or はい; any other text gives false.
    /// </summary>
    void SetCell(Workspace workspace,ScheduleItem item,int column,string value)
    {
        switch(column)
        {
            case 0:item.Name=value.Trim();break;
            case 2:item.AssigneeIds=MemberDirectory.Resolve(workspace,GridRow.Split(value));break;
            case 3:item.Category=value.Trim();break;
            case 4:item.StartDate=DateTime.Parse(value,CultureInfo.CurrentCulture).Date;
                // For single-day types, editing the start also moves the end; editing the end in
                // column 5 leaves the start alone.
                if(item.Type==ItemType.Milestone||item.Type==ItemType.Event||item.Type==ItemType.ManufacturingStart)item.EndDate=item.StartDate;break;
            case 5:item.EndDate=DateTime.Parse(value,CultureInfo.CurrentCulture).Date;break;
            case 6:item.Progress=int.Parse(value.TrimEnd('%'));break;
            case 7:item.IsImportant=value.Equals("true",StringComparison.OrdinalIgnoreCase)||value=="1"||value=="○"||value=="はい";break;
            case 8:item.Tags=GridRow.Split(value);break;
            default:throw new InvalidDataException("プロジェクト列は参照専用です。所属変更は詳細またはツリーで行ってください。");
        }
    }

    void GridCellEditEnding(object sender,DataGridCellEditEndingEventArgs e)
    {
        if(e.EditAction!=DataGridEditAction.Commit)return;
        // Only committed edits on rows with an item id are applied.
        var row=(GridRow)e.Row.Item;if(row.Id==null)return;
        try
        {
            var draft=WorkspaceFile.Clone(W.ScheduleItems.Single(i=>i.Id==row.Id));
            var value=EditingValue(e.EditingElement);
            _store.Execute("セル編集",w=>
            {
                SetCell(w,draft,TaskGrid.Columns.IndexOf(e.Column),value);
                draft.UpdatedAt=DateTime.UtcNow;
                // The edited clone replaces the stored item at its index inside the same Execute
                // call.
                w.ScheduleItems[w.ScheduleItems.FindIndex(i=>i.Id==draft.Id)]=draft;
            });
            foreach(var bound in _rows.Where(r=>r.Id==draft.Id))bound.UpdateSource(draft);
            // Clearing the baseline stops CommitDetail from writing stale panel values over this
            // cell change before the detail is reloaded.
            _detailOriginal=null;
            // Deferred to Background priority so it runs after the grid finishes ending the edit.
            // If a cell is still in edit mode, only the Gantt chart, detail and status are redrawn
            // instead of a full Refresh.
            Dispatcher.BeginInvoke(DispatcherPriority.Background,new Action(()=>
            {
                if(HasEditingCell()){DrawGantt();LoadDetail();UpdateStatus("セルを更新しました");}
                else Refresh("セルを更新しました",draft.Id);
            }));
        }
        catch(Exception ex){e.Cancel=true;Error(ex);}
    }

    /// <summary>
    /// Merges ids from selected cells and selected rows, drops rows without an id, and removes
    /// duplicates.
    /// </summary>
    List<Guid> SelectedIds() => TaskGrid.SelectedCells.Select(c=>(c.Item as GridRow)?.Id)
        .Concat(TaskGrid.SelectedItems.OfType<GridRow>().Select(r=>r.Id))
        .Where(i=>i!=null).Select(i=>i.Value).Distinct().ToList();

    void GridKeyDown(object sender,KeyEventArgs e)
    {
        // Paste and Delete are left to a focused TextBox so in-cell text editing keeps them;
        // Delete does not check modifiers, and Ctrl+D always duplicates.
        if(e.Key==Key.V&&Keyboard.Modifiers==ModifierKeys.Control&&!(Keyboard.FocusedElement is TextBox)){e.Handled=true;Run(PasteCells);return;}
        if(e.Key==Key.Delete&&!(Keyboard.FocusedElement is TextBox)){e.Handled=true;DeleteClick(sender,e);return;}
        if(e.Key==Key.D&&Keyboard.Modifiers==ModifierKeys.Control){e.Handled=true;DuplicateClick(sender,e);}
    }

    void PasteCells()
    {
        // Pending edits are flushed before pasting; nothing happens if that fails or the clipboard
        // has no text.
        if(!CommitPending()||!Clipboard.ContainsText())return;
        PasteCellText(Clipboard.GetText());
    }
}
