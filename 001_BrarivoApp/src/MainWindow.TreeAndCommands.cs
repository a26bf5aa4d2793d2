/*
 * Handles the main window's task-grid paste and scroll mirroring, the structure tree's selection,
 * drag-and-drop, inline rename and add/duplicate/delete commands, and view, time-scale and density
 * switches. Most commands first call CommitPending and stop when it returns false, then change the
 * workspace through _store.Execute, Move or Duplicate, and finish with Refresh, a status message
 * and optionally an id to reselect. The grid and Gantt scroll handlers share the _syncScroll flag,
 * so each copies the other's vertical offset without echoing it back. The tree mouse handlers
 * share _treeDown, _pressedNode and _treeWasSelected across down, move and up events to tell a
 * drag apart from a slow second click that starts _renameTimer.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Brarivo.Core;
using Task = System.Threading.Tasks.Task;

namespace Brarivo.App;

public partial class MainWindow
{
    /// <summary>
    /// Pastes newline-separated lines of tab-separated values, starting at the current cell. Each
    /// line fills one item row from the current row downward, and each value fills the next visible
    /// column in display order. Edits go to clones kept in changes, and the clones are written back
    /// into w.ScheduleItems only after every line has been applied.
    /// </summary>
    private void PasteCellText(string text)
    {
        var cell = TaskGrid.CurrentCell;
        if (cell.Item is not GridRow row || row.Id is null)
        {
            throw new InvalidDataException("貼り付け先のタスクセルを選択してください。");
        }

        var startRow = _rows.IndexOf(row);
        var startColumn = TaskGrid.Columns.IndexOf(cell.Column);
        // Carriage returns are dropped and trailing newlines trimmed, so "a\tb\r\nc\r\n" gives two
        // lines, "a\tb" and "c", rather than a third empty line.
        var lines = text.Replace("\r", "").TrimEnd('\n').Split('\n');
        // Rows with a null Id are skipped, so lines land only on item rows; with 3 lines but only
        // 2 such rows from the start row on, the paste is refused before anything changes.
        var targets = _rows.Skip(startRow).Where(item => item.Id is not null).ToList();
        if (lines.Length > targets.Count)
        {
            throw new InvalidDataException("貼り付け先のタスク行が不足しています。先にタスクを追加してください。");
        }
        var changes = new Dictionary<Guid, ScheduleItem>();
        _store.Execute("セル貼り付け", w =>
        {
            for (var rowOffset = 0; rowOffset < lines.Length; rowOffset++)
            {
                var id = targets[rowOffset].Id!.Value;
                // If an id were reached twice, its earlier clone is reused so both edits
                // accumulate; otherwise a fresh clone of the workspace item is taken.
                var item = changes.GetValueOrDefault(id) ?? WorkspaceFile.Clone(W.ScheduleItems.Single(i => i.Id == id));
                var values = lines[rowOffset].Split('\t');
                var visible = TaskGrid.Columns.Where(column => column.Visibility == Visibility.Visible)
                    .OrderBy(column => column.DisplayIndex).ToList();
                // startColumn indexes TaskGrid.Columns in declaration order, so it is mapped to
                // its position among visible columns sorted by DisplayIndex. If the current cell
                // is the 2nd visible column (position 1) and a line has 3 values, at least 4
                // visible columns are needed.
                var firstVisibleColumn = visible.IndexOf(TaskGrid.Columns[startColumn]);
                if (firstVisibleColumn + values.Length > visible.Count)
                {
                    throw new InvalidDataException("貼り付ける列数が表示列を超えています。");
                }
                for (var valueIndex = 0; valueIndex < values.Length; valueIndex++)
                {
                    // SetCell takes an index into TaskGrid.Columns, so the visible position is
                    // mapped back to that index.
                    SetCell(w, item, TaskGrid.Columns.IndexOf(visible[firstVisibleColumn + valueIndex]), values[valueIndex]);
                }
                changes[id] = item;
            }
            // Each replaced item gets a new UpdatedAt and takes the place of the entry with the
            // same id in the list.
            foreach (var (id, item) in changes)
            {
                item.UpdatedAt = DateTime.UtcNow;
                w.ScheduleItems[w.ScheduleItems.FindIndex(i => i.Id == id)] = item;
            }
        });
        _detailOriginal = null;
        // The message reports how many distinct items changed, and the start row stays selected.
        Refresh($"{changes.Count}件に貼り付けました", row.Id);
    }
    private void GridLoaded(object sender, RoutedEventArgs e)
    {
        // Finds the ScrollViewer inside the grid; when one exists, its vertical offset is copied
        // to GanttScroll. _syncScroll stops the copy from coming back through GanttScrollChanged.
        _gridScroll = FindVisual<ScrollViewer>(TaskGrid);
        if (_gridScroll is not null)
        {
            _gridScroll.ScrollChanged += (_, args) =>
            {
                if (_syncScroll || args.VerticalChange == 0) return;
                _syncScroll = true;
                GanttScroll.ScrollToVerticalOffset(_gridScroll.VerticalOffset);
                _syncScroll = false;
            };
        }
    }
    /// <summary>
    /// Reads the text an editing control holds. A DatePicker with a string Tag throws, with the tag
    /// in the message. A CheckBox gives "True" or "False", with an unset state read as false, and
    /// any other element gives an empty string.
    /// </summary>
    private static string EditingValue(FrameworkElement element) => element switch
    {
        TextBox box => box.Text,
        DatePicker { Tag: string tag } => throw new InvalidDataException("日付が不正です: " + tag),
        DatePicker picker => picker.Text,
        ComboBox combo => combo.Text,
        CheckBox check => check.IsChecked.GetValueOrDefault().ToString(),
        _ => ""
    };
    private bool HasEditingCell()
    {
        var cell = TaskGrid.CurrentCell;
        if (cell.Item is not GridRow || cell.Column is null) return false;
        var content = cell.Column.GetCellContent(cell.Item);
        // True when the current cell shows a TextBox or DatePicker, or when its content sits in a
        // DataGridCell that is in edit mode.
        return content is TextBox or DatePicker || content?.Parent is DataGridCell current && current.IsEditing;
    }

    private void GanttScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // A change in viewport width queues a calendar redraw, so the newly visible area gets
        // drawn.
        if (e.ViewportWidthChange != 0 && IsLoaded) { QueueCalendarDraw(); }
        if (e.HorizontalChange != 0)
        {
            // The header is rebuilt for the new offset and shifted left by that offset, so it
            // stays aligned with the chart below it.
            PopulateAxisHeader(AxisHeader, Gantt.Axis, GanttScroll.HorizontalOffset);
            AxisHeader.RenderTransform = new TranslateTransform(-GanttScroll.HorizontalOffset, 0);
            // Less than half a viewport of content is left on the left, so the calendar is
            // extended earlier unless its start is already at or before 1900-01-01. For example, a
            // viewport of 800 and an offset of 300 give 300 < 400.
            if (GanttScroll.HorizontalOffset < GanttScroll.ViewportWidth / 2 && Gantt.Axis.Start > new DateTime(1900,1,1))
            {
                Gantt.ExtendCalendar(true);
                QueueCalendarDraw();
            }
            else if (GanttScroll.ExtentWidth - GanttScroll.HorizontalOffset - GanttScroll.ViewportWidth < GanttScroll.ViewportWidth / 2 && Gantt.Axis.EndExclusive <= new DateTime(2200,12,31))
            {
                // Mirror case on the right: an extent of 5000, an offset of 3900 and a viewport of
                // 800 leave 300 < 400, so the calendar is extended later while its end is at or
                // before 2200-12-31.
                Gantt.ExtendCalendar(false);
                QueueCalendarDraw();
            }
        }
        // Vertical movement is copied to the grid under the same _syncScroll guard that the grid's
        // handler uses.
        if (_syncScroll || e.VerticalChange == 0) return;
        _syncScroll = true;
        _gridScroll?.ScrollToVerticalOffset(GanttScroll.VerticalOffset);
        _syncScroll = false;
    }
    private void TreeSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Ignored while a refresh rebuilds the tree, and ignored when the pending edit cannot be
        // committed.
        if (_refreshing || e.NewValue is not TreeNode node || !CommitPending()) return;
        UpdateDetailedPlanMenu(node);
        if (!node.IsProject) { Select(node.Id); return; }
        // Selecting a project makes it the only target project of the active view. Other nodes
        // only move the selection. With no item selected, the rebuilt tree selects that project
        // again (IsSelectedProject), and that selection changes nothing.
        if (IsSelectedProject(node.Id)) return;
        V.TargetProjects = [node.ProjectId];
        _detailOriginal = null; _selected = null;
        Refresh("プロジェクトを表示しました");
    }
    /// <summary>
    /// True only when no item is selected and the target projects are exactly this one id.
    /// </summary>
    bool IsSelectedProject(Guid id) => _selected == null && V.TargetProjects.SequenceEqual([id]);
    private void TreeMouseDown(object sender, MouseButtonEventArgs e)
    {
        _renameTimer.Stop();
        _treeDown = e.GetPosition(StructureTree);
        _pressedNode = NodeFrom(e.OriginalSource as DependencyObject);
        // True only for a single click on a node that was already selected; TreeMouseUp starts the
        // rename timer only in that case.
        _treeWasSelected = _pressedNode?.IsSelected is true && e.ClickCount == 1;
    }
    private void TreeMouseUp(object sender, MouseButtonEventArgs e)
    {
        // The TextBox check keeps clicks inside the open rename editor from restarting the timer.
        if (_treeWasSelected && _pressedNode?.IsEditing == false && e.OriginalSource is not TextBox)
        {
            _renameTimer.Start();
        }
    }
    private void TreeRightDown(object sender, MouseButtonEventArgs e)
    {
        _renameTimer.Stop();
        var node = NodeFrom(e.OriginalSource as DependencyObject);
        if (node is not null)
        {
            // Selects the node under the pointer, so context-menu commands act on the node that
            // was right-clicked.
            node.IsSelected = true;
            UpdateDetailedPlanMenu(node);
        }
    }
    /// <summary>
    /// Commands count as tree commands when the tree has keyboard focus or the sender is one of its
    /// context-menu items; DuplicateClick then uses the tree selection instead of _selected.
    /// </summary>
    private bool IsTreeCommand(object sender) =>
        StructureTree.IsKeyboardFocusWithin
        || sender is MenuItem item && StructureTree.ContextMenu.Items.Contains(item);
    private void MoveToRootClick(object sender, RoutedEventArgs e) =>
        Run(() => { if (CommitPending() && StructureTree.SelectedItem is TreeNode node)
        {
            if (node.IsProject)
            {
                // A project moves to the top level by clearing its ParentId. An item stays in its
                // project and moves there with no parent group.
                _store.Execute("プロジェクト移動", w => w.Projects.Single(p => p.Id == node.Id).ParentId = null);
            }
            else
            {
                _store.Move(node.Id, node.ProjectId, null);
            }

            Refresh("最上位へ移動しました", node.IsProject ? null : node.Id);
        } });
    private static TreeNode? NodeFrom(DependencyObject? source)
    {
        while (source is not null)
        {
            // Walks up from the hit element to the nearest TreeViewItem and returns its
            // DataContext. Visual parents are used for Visual and Visual3D elements and logical
            // parents for the rest, such as text content elements. The result is null when no
            // TreeViewItem is found.
            if (source is TreeViewItem item) return item.DataContext as TreeNode;
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return null;
    }
    private void TreeMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _pressedNode is null || _pressedNode.IsEditing) return;
        var position = e.GetPosition(StructureTree);
        // A drag begins only after the pointer moves at least the system minimum drag distance on
        // either axis.
        if (Math.Abs(position.X - _treeDown.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _treeDown.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _renameTimer.Stop();
        _treeWasSelected = false;
        if (!CommitPending()) return;
        // DoDragDrop returns only when the drag ends, and the pressed node is then cleared so a
        // later move does not start a second drag.
        DragDrop.DoDragDrop(StructureTree, _pressedNode, DragDropEffects.Move);
        _pressedNode = null;
    }
    private void TreeDragOver(object sender, DragEventArgs e)
    {
        var target = NodeFrom(e.OriginalSource as DependencyObject);
        // A drop is allowed only when a TreeNode is being dragged over a group or project node.
        e.Effects = e.Data.GetDataPresent(typeof(TreeNode)) && target is { IsGroup: true } or { IsProject: true }
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }
    private void TreeDrop(object sender, DragEventArgs e) => Run(() =>
    {
        if (e.Data.GetData(typeof(TreeNode)) is not TreeNode source
            || NodeFrom(e.OriginalSource as DependencyObject) is not { } target
            || !(target.IsGroup || target.IsProject)) return;
        if (source.IsProject)
        {
            // A project can only become a child of another project. An item moves into the
            // target's project, either under the target group or at the top level when dropped on
            // a project.
            if (!target.IsProject) throw new InvalidDataException("プロジェクトはプロジェクト配下に移動してください。");
            _store.Execute("プロジェクト移動", w => w.Projects.Single(p => p.Id == source.Id).ParentId = target.Id);
        }
        else
        {
            _store.Move(source.Id, target.ProjectId, target.IsProject ? null : target.Id);
        }

        // The target is expanded so the moved node is visible after the refresh.
        target.IsExpanded = true;
        Refresh("階層と所属プロジェクトを更新しました", source.IsProject ? null : source.Id);
        e.Handled = true;
    });
    private void TreeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2) { RenameTreeClick(sender, e); e.Handled = true; }
        else if (e.Key == Key.Delete) { DeleteClick(sender, e); e.Handled = true; }
    }
    private void RenameTreeClick(object sender, RoutedEventArgs e)
    {
        if (StructureTree.SelectedItem is TreeNode node && CommitPending())
        {
            // The editor starts from the current name.
            node.EditName = node.Name;
            node.IsEditing = true;
        }
    }
    private void TreeRenameVisible(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is TextBox { IsVisible: true } box)
        {
            // Focus and select-all are queued through the dispatcher, after the visibility change
            // finishes, so typing replaces the whole name.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                box.Focus();
                box.SelectAll();
            }));
        }
    }
    /// <summary>
    /// Commits whichever node is being edited and returns true when none is. The name is trimmed
    /// and checked first, and the workspace changes only when the name differs. On any exception
    /// the error is shown and false is returned, with the node still in edit mode.
    /// </summary>
    private bool CommitTreeRename()
    {
        var node = AllNodes().FirstOrDefault(n => n.IsEditing);
        if (node is null)
        {
            return true;
        }
        try
        {
            var name = node.EditName.Trim();
            WorkspaceFile.CheckName(name);
            if (node.Name != name)
            {
                _store.Execute("名前変更", w =>
                {
                    if (node.IsProject)
                    {
                        w.Projects.Single(project => project.Id == node.Id).Name = name;
                    }
                    else
                    {
                        w.ScheduleItems.Single(item => item.Id == node.Id).Name = name;
                    }
                });
            }
            node.Name = name;
            node.IsEditing = false;
            // Grid rows, and the detail pane when this item is selected, are updated without a
            // full Refresh; focus goes back to the tree at Background priority.
            RefreshRows();
            if (node.Id == _selected)
            {
                LoadDetail();
            }
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                StructureTree.Focus();
            }));
            return true;
        }
        catch (Exception exception)
        {
            Error(exception);
            return false;
        }
    }
    private void TreeRenameLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // A commit on lost focus is skipped during a refresh, when the tree is being rebuilt.
        if (!_refreshing && sender is TextBox { DataContext: TreeNode node } && node.IsEditing)
        {
            CommitTreeRename();
        }
    }
    private void TreeRenameKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: TreeNode node })
        {
            return;
        }
        if (e.Key == Key.Enter)
        {
            CommitTreeRename();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape restores the shown name and leaves edit mode without touching the workspace.
            node.EditName = node.Name;
            node.IsEditing = false;
            e.Handled = true;
        }
    }
    private void AddTaskClick(object sender, RoutedEventArgs e) => AddItem(ItemType.Task);
    private void AddGroupClick(object sender, RoutedEventArgs e) => AddItem(ItemType.Group);
    private void AddItem(ItemType type) => Run(() =>
    {
        if (ShownNode is not TreeNode node || !CommitPending())
        {
            return;
        }
        var projectId = node.ProjectId;
        // Only groups hold items, so a selected task gets a sibling under its own parent.
        var parent = node.IsProject ? null : node.IsGroup ? node.Id : W.ScheduleItems.Single(i => i.Id == node.Id).ParentId;
        // The new item goes after its siblings: with sort orders 0, 1 and 4 it gets 5, and with no
        // siblings DefaultIfEmpty(-1) gives 0.
        var order = W.ScheduleItems.Where(i => i.ProjectId == projectId && i.ParentId == parent).Select(i => i.SortOrder)
            .DefaultIfEmpty(-1).Max() + 1;
        // Filled inside the Execute callback, so exactly one of item and group is set afterwards,
        // matching type.
        ScheduleItem? item = null;
        ScheduleItem? group = null;
        _store.Execute(type == ItemType.Group ? "グループ追加" : "タスク追加", w =>
        {
            if (type == ItemType.Group)
            {
                group = new ScheduleItem { Type = ItemType.Group, ProjectId = projectId, ParentId = parent, Name = "新しいグループ", StartDate = V.DisplayStart, EndDate = V.DisplayStart, SortOrder = order };
                w.ScheduleItems.Add(group);
            }
            else
            {
                item = new ScheduleItem { ProjectId = projectId, ParentId = parent, Name = "新しいタスク", StartDate = V.DisplayStart, EndDate = V.DisplayStart, SortOrder = order };
                w.ScheduleItems.Add(item);
            }
        });
        // The parent group node is expanded; for a top-level add, or when that node is not found,
        // the selected node is expanded instead.
        var parentNode = parent is null ? node : AllNodes().FirstOrDefault(n => n.Id == parent) ?? node;
        parentNode.IsExpanded = true;
        Refresh(type == ItemType.Group ? "グループを追加しました" : "タスクを追加しました", item?.Id);
        // After Refresh rebuilds the tree, the new node is selected and put straight into rename
        // mode.
        var inlineNode = AllNodes().First(n => n.Id == (item?.Id ?? group!.Id));
        inlineNode.IsSelected = true;
        inlineNode.IsEditing = true;
    });
    private void AddProjectClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (!CommitPending()) return;
        var project = new Project
        {
            Name = "新しいプロジェクト",
            SortOrder = W.Projects.Count,
            StartDate = V.DisplayStart,
            EndDate = V.DisplayEnd
        };
        _store.Execute("プロジェクト追加", w => w.Projects.Add(project));
        Refresh("プロジェクトを追加しました");
        var node = AllNodes().First(n => n.Id == project.Id);
        node.IsSelected = true;
        node.IsEditing = true;
    });
    private void TreeAddMenuClick(object sender, RoutedEventArgs e)
    {
        // A new menu is built on each click and opened at the clicked button.
        var menu = new ContextMenu();
        AddMenu(menu, "プロジェクトを追加", () => AddProjectClick(this, new RoutedEventArgs()));
        AddMenu(menu, "グループを追加", () => AddItem(ItemType.Group));
        AddMenu(menu, "タスクを追加", () => AddItem(ItemType.Task));
        menu.PlacementTarget = (Button)sender;
        menu.IsOpen = true;
    }
    private static void AddMenu(ContextMenu menu, string label, Action action)
    {
        var item = new MenuItem { Header = label };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    private void DuplicateClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (!CommitPending()) return;
        var selectedNode = IsTreeCommand(sender) ? StructureTree.SelectedItem as TreeNode : null;
        // From the tree, a non-project node is duplicated; otherwise _selected is used, and with
        // neither an error is thrown.
        var source = selectedNode is { IsProject: false } ? selectedNode.Id : _selected;
        if (source is null) throw new InvalidDataException("複製するタスクまたはグループを選択してください。");
        var id = _store.Duplicate(source.Value);
        Refresh("子階層と属性を複製しました", id); Select(id);
    });
    private void DeleteClick(object sender, RoutedEventArgs e) => Run(() => DeleteSelectedCommand(sender));
    /// <summary>
    /// In test mode this returns false without showing a dialog.
    /// </summary>
    private bool Confirm(string message) => !_testMode
        && Dialogs.Show(this, message, "Brarivo", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    private void UndoClick(object sender, RoutedEventArgs e) =>
        Run(() => { if (CommitPending()) { _store.Undo(); _detailOriginal = null; ApplyUiDensity(W.Settings.UiDensity, false); Refresh("変更を元に戻しました"); RefreshAdvancedAfterHistory(); } });
    private void RedoClick(object sender, RoutedEventArgs e) =>
        Run(() => { if (CommitPending()) { _store.Redo(); _detailOriginal = null; ApplyUiDensity(W.Settings.UiDensity, false); Refresh("変更をやり直しました"); RefreshAdvancedAfterHistory(); } });
    private void SavedViewChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || ViewSelector.SelectedItem is not ViewTemplate view || !CommitPending()) return;
        // UI state is captured before the active view is replaced by a clone, so later edits leave
        // the template itself unchanged.
        CaptureUiState();
        W.Settings.ActiveView = WorkspaceFile.Clone(view);
        Refresh("表示テンプレートを適用しました");
    }
    private void QuickViewClick(object sender, RoutedEventArgs e)
    {
        if (!CommitPending()) return;
        CaptureUiState();
        var tag = ((Button)sender).Tag.ToString()!;
        // Without Pro, the Executive and IssueCategory buttons do nothing.
        if (!_license.Features.IsPro && tag is "Executive" or "IssueCategory") return;
        if (tag == "Executive")
        {
            var preset = W.ViewTemplates.FirstOrDefault(v => v.Name == "役員報告");
            if (preset is not null)
            {
                W.Settings.ActiveView = WorkspaceFile.Clone(preset);
            }
            else
            {
                // With no saved template of that name, the current view is changed in place:
                // grouped by project only, filters cleared and then limited to important and
                // report items.
                V.Name = "役員報告"; V.GroupBy1 = GroupAxis.Project; V.GroupBy2 = GroupAxis.None;
                V.Filters = ClearedFilters(V.Filters); V.Filters.ImportantOnly = true; V.Filters.ReportOnly = true;
            }
        }
        else { V.GroupBy1 = Enum.Parse<GroupAxis>(tag); V.GroupBy2 = GroupAxis.None; V.Name = ((Button)sender).Content.ToString()!;
            V.Filters.ImportantOnly = V.Filters.MilestoneOnly = V.Filters.ReportOnly = V.Filters.LateOnly = false;
            if (V.GroupBy1 == GroupAxis.Member && !V.VisibleColumns.Contains("Project")) V.VisibleColumns.Insert(1, "Project");
            if (V.GroupBy1 == GroupAxis.Project) V.VisibleColumns.Remove("Project"); }
        Refresh("表示を切り替えました");
    }
    private void ScaleChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || ScaleSelector.SelectedValue is not TimeScale scale || !CommitPending()) return;
        // Picking a scale clears TimelineProfileId.
        V.TimeScale = scale; V.TimelineProfileId = null; Refresh("時間軸を切り替えました");
    }
    public void ApplyUiDensity(UiDensity density, bool recordHistory = true)
    {
        UiDensityService.Apply(density);
        UiDensityService.SaveDensity(density);
        // The settings are written only when the density actually changes.
        if (W.Settings.UiDensity != density)
        {
            // recordHistory set to false writes the setting directly, without an undo entry, for
            // example when restoring state; a clean workspace stays clean.
            if (recordHistory) _store.Execute("表示密度変更", w => w.Settings.UiDensity = density);
            else { var clean = !_store.IsDirty; W.Settings.UiDensity = density; if (clean) _store.MarkSaved(); }
        }
        if (DensityQuickSelector is not null && DensityQuickSelector.SelectedValue as UiDensity? != density)
        {
            // _updatingDensityQuick stops DensityQuickChanged from treating this programmatic
            // change as a user choice.
            _updatingDensityQuick = true;
            DensityQuickSelector.SelectedValue = density;
            _updatingDensityQuick = false;
        }
        TaskGrid.RowHeight = UiDensityService.GetRowHeight(density);
        TaskGrid.ColumnHeaderHeight = UiDensityService.GetColumnHeaderHeight(density);
        Gantt.RowHeight = UiDensityService.GetRowHeight(density);
        AxisHeaderRow.Height = new(UiDensityService.GetColumnHeaderHeight(density));
        DetailRow.Height = new(UiDensityService.GetDetailRowHeight(density, ActualHeight));
        // Compact gets a minimum of 115, Comfortable 135, and every other density 170.
        DetailRow.MinHeight = density == UiDensity.Compact ? 115 : density == UiDensity.Comfortable ? 135 : 170;
        if (_actionPlanControl is not null)
            _actionPlanControl.UpdateDensity(density);
        // Rows and the chart are redrawn only once the window is loaded and no refresh is running.
        if (IsLoaded && !_refreshing) { RefreshRows(); DrawGantt(); UpdateLayout(); }
    }
    private void DensityQuickChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingDensityQuick || _refreshing || DensityQuickSelector.SelectedValue is not UiDensity density || W.Settings.UiDensity == density) return;
        // When the pending edit cannot be committed, the selector goes back to the current setting
        // under the same guard, and nothing else changes.
        if (!CommitPending()) { _updatingDensityQuick = true; DensityQuickSelector.SelectedValue = W.Settings.UiDensity; _updatingDensityQuick = false; return; }
        ApplyUiDensity(density);
        UpdateStatus($"表示密度を「{density}」に変更しました");
    }
}
