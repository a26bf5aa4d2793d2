/*
 * Rebuilds what the main window shows from W and V. Refresh fills the tree, view selector,
 * filters, navigation styling and summary labels, then calls RefreshRows, which rebuilds the grid
 * rows and calls DrawGantt to redraw the chart while keeping its scroll position pinned to the
 * same date. The flags _refreshing and _loadingRows stay true while controls are being filled, and
 * finally blocks clear them even if a step throws. QueueCalendarDraw merges repeated redraw
 * requests from splitter drags and resizes into one dispatcher callback. Select moves the
 * selection in the grid, chart and detail pane without a full refresh.
 */
using Microsoft.Win32;
using Brarivo.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    void Refresh(string? message = null, Guid? select = null)
    {
        CaptureUiState();
        // The finally block clears this flag and sets _uiInitialized, even if a later step throws.
        _refreshing = true;
        try
        {
            // Selection comes from the select argument first, then the current _selected, then the
            // saved setting. The next line falls back to the saved setting when the chosen id is
            // not in W.ScheduleItems, but it does not check that setting again.
            _selected = select ?? _selected ?? W.Settings.SelectedItemId;
            if (W.ScheduleItems.All(i => i.Id != _selected)) _selected = W.Settings.SelectedItemId;
            WorkspaceLabel.Text = W.Name;
            // The scale never drops below 1. At FontSize 12 or less it is 1, and at 18 it is 1.5,
            // so a base width of 200 becomes 300.
            double scale = Math.Max(1, FontSize / 12);
            double baseNavWidth = ((GridLength)FindResource("Density.NavigationWidth")).Value;
            double baseDetailWidth = ((GridLength)FindResource("Density.DetailLabelWidth")).Value;
            NavigationColumn.Width = new(baseNavWidth * scale);
            DetailLabelColumn1.Width = new(baseDetailWidth * scale);
            DetailLabelColumn2.Width = new(baseDetailWidth * scale);
            _roots = [];
            // These sets hold item ids that are parents of a plan relation or of a plan's task,
            // and project ids that are parents of a plan. RefreshRows builds the same sets again.
            var expanded = W.Settings.ExpandedTreeIds.ToHashSet();
            var relatedItems = W.PlanRelations.Select(r => r.ParentItemId)
                .Concat(W.ActionPlans.Where(p => p.ParentTaskId != null).Select(p => p.ParentTaskId!.Value)).ToHashSet();
            var relatedProjects = W.ActionPlans.Where(p => p.ParentProjectId != null)
                .Select(p => p.ParentProjectId!.Value).ToHashSet();
            AddTreeNodes(_roots, null, expanded, relatedItems, relatedProjects);
            StructureTree.ItemsSource = _roots;
            // Licenses that are not Pro get an empty list. Favorites come first, and ThenBy keeps
            // the original list order inside each group.
            ViewSelector.ItemsSource = _license.Features.IsPro ? W.ViewTemplates.OrderByDescending(v => v.IsFavorite).ThenBy(v => W.ViewTemplates.IndexOf(v)).ToList() : [];
            var currentView = W.ViewTemplates.FirstOrDefault(v => v.Id == V.Id);
            // The view counts as modified when no template has its Id, or when its serialized form
            // differs from that template's. In that case the selector shows no item and " *" is
            // added to the name.
            bool modified = currentView == null || WorkspaceFile.Serialize(currentView) != WorkspaceFile.Serialize(V);
            ViewSelector.SelectedItem = modified ? null : currentView;
            ViewSelector.Text = V.Name + (modified ? " *" : "");
            FavoriteButton.Content = currentView?.IsFavorite == true ? "★" : "☆";
            // The list starts with a Guid.Empty "all" entry, then non-archived projects, then
            // placeholder entries for target ids that are missing from W.Projects.
            var projects = new[] { new Choice<Guid>(Guid.Empty, "全プロジェクト") }.Concat(W.Projects.Where(p => !p.IsArchived).Select(p => new Choice<Guid>(p.Id, p.Name))).Concat(V.TargetProjects.Where(id => W.Projects.All(p => p.Id != id)).Select(id => new Choice<Guid>(id, "削除されたプロジェクト"))).ToList();
            ProjectFilter.ItemsSource = projects;
            // Only the first target id is shown. An empty target list yields Guid.Empty, which
            // matches the "all" entry. The ?? fallback covers ids with no entry, such as an
            // archived project.
            ProjectFilter.SelectedItem = projects.FirstOrDefault(c => c.Value == V.TargetProjects.FirstOrDefault()) ?? projects[0];
            var members = new[] { new Choice<Guid>(Guid.Empty, "全担当者") }.Concat(W.Members.Select(m => new Choice<Guid>(m.Id, m.Name))).Concat(V.TargetMembers.Where(id => W.Members.All(m => m.Id != id)).Select(id => new Choice<Guid>(id, "削除された担当者"))).ToList();
            MemberFilter.ItemsSource = members;
            MemberFilter.SelectedItem = members.FirstOrDefault(c => c.Value == V.TargetMembers.FirstOrDefault()) ?? members[0];
            SearchBox.Text = V.Filters.Search;
            ImportantFilter.IsChecked = V.Filters.ImportantOnly;
            ScaleSelector.SelectedValue = V.TimelineProfileId == null ? V.TimeScale : null;
            if (V.TimelineProfileId != null) ScaleSelector.Text = "可変時間軸";
            // Single requires exactly one profile with that id; if there are none or several, it
            // throws.
            ScaleSelector.ToolTip = V.TimelineProfileId == null
                ? "日・週・月・年の区間と期間を設定"
                : "使用中: " + W.TimelineProfiles.Single(p => p.Id == V.TimelineProfileId!.Value).Name;
            foreach (var button in Navigation.Children.OfType<Button>())
            {
                // The highlighted background goes to each button whose Tag string equals _page.
                button.Background = Brush(button.Tag?.ToString() == _page ? "#DDE4D8" : "#F6F2E8");
                button.BorderThickness = new(0);
            }
            PageTitle.Text = _page == "日程" ? "ワークスペース / " + V.Name : $"{_page} / Brarivo";
            RefreshRows();
            ProjectCount.Text = W.Projects.Count(p => !p.IsArchived) + " 件";
            MemberCount.Text = W.Members.Count + " 名";
            LateSummary.Content = $"遅延タスク   {W.ScheduleItems.Count(i => ViewEngine.IsLate(i, DateTime.Today))} 件  ›";
            // Both bounds are midnight values built from DateTime.Today, and both ends are
            // inclusive.
            MilestoneSummary.Content = $"今後2週間のマイルストーン   {W.ScheduleItems.Count(i => i.Type == ItemType.Milestone && i.StartDate >= DateTime.Today && i.StartDate <= DateTime.Today.AddDays(14))} 件  ›";
            LateSummary.Foreground = Brush("#B56A5F");
            UpdateModeButtons();
            LoadDetail();
            UpdateStatus(message);
        }
        finally { _refreshing = false; _uiInitialized = true; }
    }
    void RefreshRows()
    {
        _loadingRows = true;
        try
        {
            // The vertical offset is saved before ItemsSource is replaced and restored after the
            // chart is drawn.
            double scrollY = _gridScroll?.VerticalOffset ?? 0;
            var relatedItems = W.PlanRelations.Select(r => r.ParentItemId)
                .Concat(W.ActionPlans.Where(p => p.ParentTaskId != null).Select(p => p.ParentTaskId!.Value)).ToHashSet();
            var relatedProjects = W.ActionPlans.Where(p => p.ParentProjectId != null)
                .Select(p => p.ParentProjectId!.Value).ToHashSet();
            _rows = ViewEngine.Build(W, V, DateTime.Today).Select(r =>
            {
                var row = new GridRow(r);
                // Heading rows with a null Item keep HasDetailedPlan false. A ProjectId of
                // Guid.Empty is never looked up.
                if (r.Item is not null && (relatedItems.Contains(r.Item.Id) ||
                    r.Item.ProjectId != Guid.Empty && relatedProjects.Contains(r.Item.ProjectId))) row.HasDetailedPlan = true;
                return row;
            }).ToList();
            TaskGrid.ItemsSource = _rows;
            // ColumnKeys, DefaultWidths and TaskGrid.Columns are indexed in parallel. Column 0 is
            // always visible.
            for (int i = 0; i < ColumnKeys.Length; i++)
            {
                TaskGrid.Columns[i].Visibility = i == 0 || V.VisibleColumns.Contains(ColumnKeys[i]) ? Visibility.Visible : Visibility.Collapsed;
                double width = W.Settings.ColumnWidths.GetValueOrDefault(ColumnKeys[i], DefaultWidths[i]);
                // The width is clamped and then scaled. For example, a saved 700 at FontSize 15
                // gives 600 × 1.25 = 750.
                TaskGrid.Columns[i].Width = new(Math.Clamp(width, 40, 600) * Math.Max(1, FontSize / 12));
            }
            _columnScale = Math.Max(1, FontSize / 12);
            var selected = _rows.FirstOrDefault(r => r.Id == _selected);
            // If _selected is not among the rows, this clears the grid selection.
            TaskGrid.SelectedItem = selected;
            DrawGantt();
            _gridScroll?.ScrollToVerticalOffset(scrollY);
            SelectionSummary.Text = $"表示: {_rows.Count(r => !r.IsHeading)} 行 / {W.ScheduleItems.Count} タスク\nCtrl/Shiftで複数選択 · Ctrl+C/Vでセル編集";
        }
        finally { _loadingRows = false; }
    }
    static Brush Brush(string color) => (Brush)new BrushConverter().ConvertFromString(color)!;
    void DrawGantt()
    {
        Gantt.SelectedId = _selected; Gantt.UseStandardStyle = !_license.Features.IsPro;
        // A comparison reference is set only when the feature is available, the view asks for it
        // and a baseline id exists.
        Gantt.Reference = _license.Features.IsAvailable(Feature.Snapshot) && V.ShowSnapshot && W.BaselineSnapshotId != null ? ComparisonEngine.At(W, W.BaselineSnapshotId) : null;
        var axis = Gantt.Axis;
        double oldOffset = GanttScroll.HorizontalOffset;
        // The anchor is read from the old axis before SetData replaces it: the date under the left
        // edge, plus the pixel remainder inside that date. It is null when there is no workspace
        // yet or the axis has no cells.
        DateTime? oldDate = Gantt.Workspace is not null && axis.Cells.Count > 0 ? axis.ToDate(oldOffset) : null;
        double offsetInDay = oldDate is null ? 0 : oldOffset - axis.ToX(oldDate.Value);
        Gantt.SetData(W, _rows.Select(r => r.Source).ToList(), GanttScroll.ViewportWidth > 0 ? GanttScroll.ViewportWidth : GanttScroll.ActualWidth);
        var start = TimelineProfileService.ResolveView(W, V, DateTime.Today);
        // The chart jumps to the view's display start on CalendarReset, when there is no anchor,
        // or when the anchor falls outside [Start, EndExclusive). Otherwise it keeps the date.
        // Example: offset 130, with the date at x 120, gives a remainder of 10; if the new axis
        // places that date at 400, the new offset is 410.
        double newOffset = Gantt.CalendarReset || oldDate is null || oldDate < Gantt.Axis.Start || oldDate >= Gantt.Axis.EndExclusive
            ? Gantt.Axis.ToX(start.DisplayStart) : Gantt.Axis.ToX(oldDate.Value) + offsetInDay;
        PopulateAxisHeader(AxisHeader, Gantt.Axis, newOffset);
        // Shifting the header by -newOffset keeps it lined up with the scrolled chart.
        AxisHeader.RenderTransform = new TranslateTransform(-newOffset, 0);
        GanttScroll.ScrollToHorizontalOffset(newOffset);
    }
    void ScheduleSplitterCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        // After a manual drag, automatic sizing stops, and nothing in this code resets the flag.
        _manualScheduleSplit = true;
        QueueCalendarDraw();
    }
    void ScheduleSplitSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_manualScheduleSplit)
        {
            double taskWidth = TaskGrid.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .Sum(c => c.ActualWidth);
            // The ideal width is the visible column widths plus 4, capped at 38% of the split,
            // then clamped to 330–720. A split 1000 wide with 500 of columns gives min(504, 380) =
            // 380; a split 700 wide gives 266, which is raised to 330.
            double ideal = Math.Clamp(
                Math.Min(taskWidth + 4, ScheduleSplit.ActualWidth * 0.38),
                330,
                720);
            TaskPaneColumn.Width = new(ideal);
        }
        if (IsLoaded) QueueCalendarDraw();
    }
    void QueueCalendarDraw()
    {
        // At most one callback is pending at a time. Clearing the flag before drawing lets later
        // requests queue again, and Loaded priority runs after layout.
        if (_calendarDrawQueued) return;
        _calendarDrawQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            _calendarDrawQueued = false;
            DrawGantt();
        });
    }
    void Select(Guid id)
    {
        // This sets both the current selection and the persisted setting.
        _selected = W.Settings.SelectedItemId = id;
        var row = _rows.FirstOrDefault(r => r.Id == id);
        _loadingRows = true;
        TaskGrid.SelectedItem = row;
        _loadingRows = false;
        // The view scrolls only when the id has a row. The chart is invalidated instead of being
        // rebuilt with DrawGantt.
        if (row is not null) TaskGrid.ScrollIntoView(row);
        Gantt.SelectedId = id; Gantt.InvalidateVisual(); LoadDetail();
    }
}
