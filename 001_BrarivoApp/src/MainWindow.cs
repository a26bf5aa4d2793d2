/*
 * Drives the main window without a user, for screenshot runs and calendar checks.
 * RunAutomationAsync reads a JSON state file and sets the window size. For each listed shot it
 * then puts the schedule, comparison, output, template or summary page into a fixed state, waits
 * for layout, captures the window, and finally writes a result JSON and shuts the application
 * down. VerifyContinuousCalendar scrolls the Gantt view to both edges at every time scale to check
 * that the calendar grows, then saves captures at several window widths and split widths.
 * ShowComparisonPage builds the snapshot and comparison page and hands its controls and event
 * handlers to a ComparisonState instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Markup;
using System.IO;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Data;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the state JSON, then renders and captures each entry of "shots" in array order, so
    /// later shots see changes earlier ones made to the plan (snapshots, baseline, moved dates).
    /// Each entry is recorded as id, path and pixel size in a result object. That object is written
    /// to resultPath, and then the application exits with code 0, so nothing after this call runs.
    /// </summary>
    public async Task RunAutomationAsync(string statePath)
    {
        var full = System.IO.Path.GetFullPath(statePath);
        var baseDir = System.IO.Path.GetDirectoryName(full) ?? Environment.CurrentDirectory;
        var json = await File.ReadAllTextAsync(full);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var resultName = root.TryGetProperty("resultPath", out var rp) ? rp.GetString() ?? "result.json" : "result.json";
        // Relative names are resolved against the state file's folder, not the working directory:
        // with the state file at run/state.json, "out/r.json" becomes run/out/r.json.
        var resultPath = System.IO.Path.IsPathRooted(resultName) ? resultName : System.IO.Path.Combine(baseDir, resultName);
        if (root.TryGetProperty("window", out var windowProp))
        {
            // Width and height are optional and independent; a missing one keeps the window's
            // current size.
            if (windowProp.TryGetProperty("width", out var w)) Width = w.GetDouble();
            if (windowProp.TryGetProperty("height", out var h)) Height = h.GetDouble();
        }
        // Every shot renders under the evaluation license state, so edition-dependent UI looks the
        // same from run to run; a Free edition stays Free.
        if (_license.Features.IsPro) _license.Features.SetState(LicenseState.Trial);
        ApplyEditionUi();
        var shots = new List<object>();
        if (root.TryGetProperty("shots", out var shotsElem))
            foreach (var s in shotsElem.EnumerateArray())
            {
                // An entry without an id is treated as PL-01, and its screenshot name then
                // defaults to the id plus ".png", for example PL-01.png next to the state file.
                var id = s.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "PL-01" : "PL-01";
                var tab = s.TryGetProperty("tab", out var tabProp) ? tabProp.GetString() ?? "" : "";
                var screenshot = s.TryGetProperty("screenshot", out var shotProp) ? shotProp.GetString() ?? id + ".png" : id + ".png";
                var outPath = System.IO.Path.IsPathRooted(screenshot) ? screenshot : System.IO.Path.Combine(baseDir, screenshot);
                // The target folder is created first, so a screenshot name with subfolders needs
                // no folders made beforehand.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outPath)!);
                // Each case first clears filters and cached pages, then sets up its screen and
                // waits so layout finishes before the capture. Unknown ids fall to the default
                // case, which shows the schedule page.
                switch (id)
                {
                    // Plain schedule grouped by project on a month scale, with filters and member
                    // and project targets emptied so earlier shots don't narrow it.
                    case "PL-01": _page = "日程"; OtherPage.Visibility = Visibility.Collapsed; SchedulePage.Visibility = Visibility.Visible; V.Filters = new(); V.TargetMembers = new(); V.TargetProjects = new(); V.GroupBy1 = GroupAxis.Project; V.TimeScale = TimeScale.Month; Refresh(); await WaitForUi(350); break;
                    // A new Button carrying Tag "Member" is passed as the sender, so the member
                    // quick view is applied the same way as from the toolbar.
                    case "PL-02": _page = "日程"; OtherPage.Visibility = Visibility.Collapsed; SchedulePage.Visibility = Visibility.Visible; V.Filters = new(); V.TargetMembers = new(); V.TargetProjects = new(); QuickViewClick(new Button { Tag = "Member", Content = "担当者別" }, new RoutedEventArgs()); await WaitForUi(350); break;
                    case "PL-03": _page = "日程"; OtherPage.Visibility = Visibility.Collapsed; SchedulePage.Visibility = Visibility.Visible; V.Filters = new(); V.TargetMembers = new(); V.TargetProjects = new(); V.GroupBy1 = GroupAxis.Project; V.TimeScale = TimeScale.Mixed; Refresh(); await WaitForUi(350); break;
                    case "PL-04":
                        // Takes the first existing timeline profile, or else the first preset, and
                        // adds it to the workspace if it isn't there so the view's profile Id
                        // resolves. The display range then runs from today to twelve months ahead.
                        var profile = W.TimelineProfiles.FirstOrDefault() ?? TimelineProfileService.Presets().First();
                        if (!W.TimelineProfiles.Any(p => p.Id == profile.Id)) W.TimelineProfiles.Add(profile);
                        V.TimelineProfileId = profile.Id;
                        V.DisplayStart = DateTime.Today;
                        V.DisplayEnd = DateTime.Today.AddMonths(12);
                        V.Filters = new();
                        _page = "日程"; OtherPage.Visibility = Visibility.Collapsed; SchedulePage.Visibility = Visibility.Visible;
                        Refresh();
                        await WaitForUi(350); break;
                    case "PL-05":
                        // Snapshots are cleared before the capture, so this shot always compares
                        // against exactly one fresh baseline. The later edits go through
                        // _store.Execute as named steps.
                        W.Snapshots.Clear();
                        var snapshot = ComparisonEngine.Capture(W, "正式ベースライン計画", "プロジェクト管理者", "初期承認版");
                        _store.Execute("Snapshot保存", w => w.Snapshots.Add(snapshot));
                        _store.Execute("Baseline指定", w => w.BaselineSnapshotId = snapshot.Id);
                        // Only the first task is changed: its end moves 5 days later, so the
                        // comparison has one date difference with a reason.
                        var taskToChange = W.ScheduleItems.FirstOrDefault(i => i.Type == ItemType.Task);
                        if (taskToChange != null)
                        {
                            _store.Execute("比較用日程変更", w =>
                            {
                                var t = w.ScheduleItems.Single(i => i.Id == taskToChange.Id);
                                t.EndDate = t.EndDate.AddDays(5);
                                t.ChangeReason = "部品納入遅延による日程調整";
                            });
                        }
                        _detailOriginal = null;
                        Refresh();
                        NavigateClick(new Button { Tag = "比較" }, new RoutedEventArgs());
                        ShowComparisonPage();
                        await WaitForUi(350); break;
                    case "PL-06":
                        // A baseline is captured only when none is set, so a baseline from PL-05
                        // earlier in the same run is reused.
                        if (W.BaselineSnapshotId is null)
                        {
                            W.Snapshots.Clear();
                            var baseline = ComparisonEngine.Capture(W, "正式ベースライン計画", "プロジェクト管理者", "初期承認版");
                            _store.Execute("Snapshot保存", w => w.Snapshots.Add(baseline));
                            _store.Execute("Baseline指定", w => w.BaselineSnapshotId = baseline.Id);
                        }
                        // At most the first two of these tasks are edited. The first ends 7 days
                        // later. The second starts 4 days and ends 10 days later, so a task from
                        // day 1 to day 10 becomes day 5 to day 20, both moved and lengthened.
                        var tasks = W.ScheduleItems.Where(i => i.Type == ItemType.Task).Take(3).ToList();
                        if (tasks.Count > 0)
                        {
                            _store.Execute("比較用日程変更", w =>
                            {
                                var t = w.ScheduleItems.Single(i => i.Id == tasks[0].Id);
                                t.EndDate = t.EndDate.AddDays(7);
                                t.ChangeReason = "仕様変更による設計期間延長";
                                if (tasks.Count > 1)
                                {
                                    var p = w.ScheduleItems.Single(i => i.Id == tasks[1].Id);
                                    p.StartDate = p.StartDate.AddDays(4);
                                    p.EndDate = p.EndDate.AddDays(10);
                                    p.ChangeReason = "部品手配遅延に伴う着手延期";
                                }
                            });
                        }
                        V.TimeScale = TimeScale.Month;
                        _detailOriginal = null;
                        // The cached comparison page is dropped so that navigation rebuilds it
                        // from the edited plan.
                        _pageCache.Remove("比較");
                        NavigateClick(new Button { Tag = "比較" }, new RoutedEventArgs());
                        ShowComparisonPage();
                        await WaitForUi(200);
                        // 比較表示方法を「重ね表示」に切り替え（ラベルを使い、列挙子プロパティ名に依存しない）
                        var comparisonModeBox = VisualChildren<ComboBox>(OtherPage).FirstOrDefault(c => c.Items.Contains("重ね表示"));
                        if (comparisonModeBox != null) comparisonModeBox.SelectedItem = "重ね表示";
                        await WaitForUi(350);
                        break;
                    case "PL-07":
                        if (W.BaselineSnapshotId is null)
                        {
                            var baseline = ComparisonEngine.Capture(W, "正式ベースライン計画", "プロジェクト管理者", "初期承認版");
                            _store.Execute("Snapshot保存", w => w.Snapshots.Add(baseline));
                            _store.Execute("Baseline指定", w => w.BaselineSnapshotId = baseline.Id);
                        }
                        // Report options are replaced outright, so output choices from an earlier
                        // shot don't carry over.
                        _outputOptions = new()
                        {
                            Title = "製品開発部 週次進捗報告",
                            Summary = true,
                            Schedule = true,
                            Milestones = true,
                            ProjectProgress = true,
                            Resources = true,
                            Risks = true
                        };
                        // The schedule block of the current view is split into exactly 3 pages,
                        // and groups may break across pages.
                        _outputOptions.BlockPolicies[ReportOptions.BlockKey(V.Id, "日程")] = new PaginationPolicy { PageMode = PageMode.FixedPageCount, PageCount = 3, KeepGroupsTogether = false };
                        // The output view, template, style and size are cleared together with the
                        // cached page, so the output page is rebuilt with no earlier selection.
                        _outputView = _outputTemplate = _outputStyle = null;
                        _outputSize = null;
                        _pageCache.Remove("出力");
                        NavigateClick(new Button { Tag = "出力" }, new RoutedEventArgs());
                        ShowOutputPage();
                        await WaitForUi(200);
                        // Preview buttons are the ones whose content is a Viewbox. The second one
                        // is clicked by raising its Click event, and only when at least two exist.
                        var previewBtns = VisualChildren<Button>(OtherPage).Where(b => b.Content is Viewbox).ToList();
                        if (previewBtns.Count > 1) previewBtns[1].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        await WaitForUi(350);
                        break;
                    case "PL-08":
                        // Unlike PL-07, the page policy is set on the view itself: two fixed
                        // pages.
                        V.PaginationPolicy = new PaginationPolicy { PageMode = PageMode.FixedPageCount, PageCount = 2, KeepGroupsTogether = false };
                        _outputOptions = new() { Title = "複数ページ共通レイアウト帳票", Summary = false, Milestones = false, Schedule = true };
                        _outputView = _outputTemplate = _outputStyle = null;
                        _outputSize = null;
                        _pageCache.Remove("出力");
                        NavigateClick(new Button { Tag = "出力" }, new RoutedEventArgs());
                        ShowOutputPage();
                        await WaitForUi(350);
                        break;
                    case "PL-09":
                        _pageCache.Remove("テンプレート");
                        NavigateClick(new Button { Tag = "テンプレート" }, new RoutedEventArgs());
                        ShowTemplatePage();
                        await WaitForUi(200);
                        var tabs = FindVisual<TabControl>(OtherPage);
                        // Selects the second tab of the first TabControl found on the template
                        // page, if there is one.
                        if (tabs != null) tabs.SelectedIndex = 1;
                        await WaitForUi(350);
                        break;
                    case "PL-10":
                        _pageCache.Remove("サマリー");
                        NavigateClick(new Button { Tag = "サマリー" }, new RoutedEventArgs());
                        ShowResourcePage();
                        await WaitForUi(350);
                        break;
                    default: NavigateClick(new Button { Tag = "日程" }, new RoutedEventArgs()); Refresh(); await WaitForUi(350); break;
                }
                // The recorded size is that of the window content, rounded up, so 1279.4 by 719.2
                // is stored as 1280 by 720.
                CaptureWindow(outPath);
                var content = (FrameworkElement)Content;
                var width = (int)Math.Ceiling(content.ActualWidth);
                var height = (int)Math.Ceiling(content.ActualHeight);
                shots.Add(new { id, path = outPath, width, height });
            }
        // "ok" is always true here; a failure before this point ends the method before any result
        // file is written.
        var result = new { ok = true, version = AppVersion, shots };
        await File.WriteAllTextAsync(resultPath, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        Application.Current.Shutdown(0);
    }

    /// <summary>
    /// Runs as a check sequence, reporting each condition with a message to the given callback. It
    /// changes the time scale, window width and split, and it restores the width to 1500 and the
    /// split to its earlier value at the end.
    /// </summary>
    async Task VerifyContinuousCalendar(string output, Action<bool, string> check)
    {
        // Waits, then forces layout so ActualWidth, extent and axis values describe the new state
        // before they are read.
        async Task Wait() { await Task.Delay(300); UpdateLayout(); }
        // Scrolls to half the extent width, so each edge test starts away from both edges.
        void ScrollToMiddle() => GanttScroll.ScrollToHorizontalOffset(Math.Max(0, GanttScroll.ExtentWidth * 0.5));

        // The task list may take at most 40 percent of the split plus one pixel of rounding: for a
        // 1500-pixel split, 601 pixels.
        check(TaskPaneColumn.ActualWidth <= ScheduleSplit.ActualWidth * 0.4 + 1, "初期分割は一覧を抑えて日程領域を優先");
        foreach (var scale in new[] { TimeScale.Day, TimeScale.Week, TimeScale.Month, TimeScale.Mixed, TimeScale.Year })
        {
            V.TimeScale = scale;
            Refresh();
            await Wait();
            ScrollToMiddle();
            // The axis end is read before scrolling to the right edge. The check passes only if
            // reaching the edge extended the calendar into the future.
            var oldEnd = Gantt.Axis.EndExclusive;
            GanttScroll.ScrollToRightEnd();
            await Wait();
            check(Gantt.Axis.EndExclusive > oldEnd, $"未来側の端でカレンダーを追加: {scale} / extent={GanttScroll.ExtentWidth} viewport={GanttScroll.ViewportWidth} offset={GanttScroll.HorizontalOffset} axis={Gantt.Axis.Width} end={Gantt.Axis.EndExclusive} old={oldEnd}");
            ScrollToMiddle();
            // After returning to the middle, the same test is made toward the past on the axis
            // start.
            var oldStart = Gantt.Axis.Start;
            GanttScroll.ScrollToLeftEnd();
            await Wait();
            check(Gantt.Axis.Start < oldStart, "過去側の端でカレンダーを追加: " + scale);
            ScrollToMiddle();
        }

        V.TimeScale = TimeScale.Day; Refresh(); await Wait();
        // Day scale is captured at three window widths, one file per width, each scrolled to the
        // middle first.
        foreach (var width in new double[] { 1100, 1500, 2400 }) { Width = width; await Wait(); ScrollToMiddle(); CaptureWindow(System.IO.Path.Combine(output, $"calendar-width-{width}.png")); }
        Width = 1500; await Wait();
        // The current column width is kept and the manual-split flag is raised while widths are
        // set by hand. Both are restored once the captures are done.
        var split = TaskPaneColumn.Width;
        _manualScheduleSplit = true;
        foreach (var width in new double[] { 350, 600 }) { TaskPaneColumn.Width = new GridLength(width); await Wait(); ScrollToMiddle(); CaptureWindow(System.IO.Path.Combine(output, $"calendar-split-{width}.png")); }
        TaskPaneColumn.Width = split;
        _manualScheduleSplit = false;
        await Wait();
    }
    /// <summary>
    /// Rebuilds the comparison page from scratch: a 285-pixel left column with snapshot fields,
    /// buttons and the old/new/mode choices, and a right card with a title and result area. Every
    /// control and handler is held by one ComparisonState.
    /// </summary>
    void ShowComparisonPage()
    {
        OtherPage.Children.Clear();
        var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(285) }); grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); OtherPage.Children.Add(grid);
        var left = new StackPanel { Margin = new Thickness(12) }; grid.Children.Add(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var right = new DockPanel { Margin = new Thickness(10) }; var rightCard = Card(right); Grid.SetColumn(rightCard, 1); grid.Children.Add(rightCard);
        left.Children.Add(Heading("Snapshot / Baseline", 20)); left.Children.Add(Note("日程全体を保存します。比較は現在の表示条件を両側に適用し、削除された項目も表示します。"));
        // An empty name gets a default from the current month, day and time.
        if (_snapshotName.Length == 0) _snapshotName = "計画 " + DateTime.Now.ToString("MM/dd HH:mm");
        var state = new ComparisonState { Owner = this };
        var name = state.Name = new TextBox { Text = _snapshotName };
        Field(left, "Snapshot名", name);
        var author = state.Author = new TextBox { Text = _snapshotAuthor };
        Field(left, "作成者（任意）", author);
        var memo = state.Memo = new TextBox { Text = _snapshotMemo, AcceptsReturn = true, Height = 70, TextWrapping = TextWrapping.Wrap };
        Field(left, "メモ", memo);
        name.TextChanged += state.Name_TextChanged;
        author.TextChanged += state.Author_TextChanged;
        memo.TextChanged += state.Memo_TextChanged;
        left.Children.Add(ActionButton("現在の計画を保存", state.SaveSnapshot, true));
        // The list is filled newest first and materialized when the page is built.
        var snapshots = state.Snapshots = new ListBox { ItemsSource = W.Snapshots.OrderByDescending(s => s.CreatedAt).ToList(), DisplayMemberPath = "Name", Height = 160 };
        // Preselects the baseline snapshot, or else the last one in the workspace list. The
        // selection handler is attached only afterwards, and the info text is then drawn once
        // explicitly.
        Field(left, "保存済みSnapshot", snapshots); snapshots.SelectedItem = W.Snapshots.FirstOrDefault(s => s.Id == W.BaselineSnapshotId) ?? W.Snapshots.LastOrDefault();
        var info = state.Info = Note(""); left.Children.Add(info);
        snapshots.SelectionChanged += state.Snapshots_SelectionChanged;
        state.ShowSnapshotInfo();
        // The older info text, beside ComparisonState.ShowSnapshotInfo that the page runs.
        void UpdateInfo() { if (snapshots.SelectedItem is Snapshot s) info.Text = $"{s.Name}\n作成: {s.CreatedAt:yyyy/MM/dd HH:mm}\n作成者: {s.CreatedBy}\n日程 {s.ScheduleData.Count}件 / マイルストーン {s.ScheduleData.Count(i => i.Type == ItemType.Milestone)}件\nBaseline: {(W.BaselineSnapshotId == s.Id ? "あり" : "なし")}"; }
        left.Children.Add(Note("Baseline: " + (W.Snapshots.FirstOrDefault(s => s.Id == W.BaselineSnapshotId)?.Name ?? "未指定")));
        // The old side of the comparison moves to the chosen snapshot, so the next rebuild
        // compares against it.
        left.Children.Add(ActionButton("正式なBaselineに指定", state.SetBaseline, false));
        left.Children.Add(ActionButton("Baselineを解除", state.ClearBaseline, false));
        left.Children.Add(ActionButton("Snapshotを削除", state.DeleteSnapshot, false));
        // "Current" uses Guid.Empty as its value and always comes first, followed by one choice
        // per snapshot.
        var options = new List<Choice<Guid>> { new(Guid.Empty, "Current（現在の計画）") }.Concat(W.Snapshots.Select(state.ToChoice)).ToList();
        // The old side defaults to the baseline, or else the last option. With no snapshots that
        // is Current, so both sides start on the live plan. The ??= stores the choice, so a
        // rebuilt page keeps it.
        var oldChoice = state.OldChoice = new ComboBox(); BindChoices(oldChoice, options); oldChoice.SelectedValue = _comparisonOld ??= W.BaselineSnapshotId ?? options.Last().Value;
        var newChoice = state.NewChoice = new ComboBox(); BindChoices(newChoice, options); newChoice.SelectedValue = _comparisonNew ??= Guid.Empty;
        Field(left, "比較元（旧）", oldChoice); Field(left, "比較先（新）", newChoice);
        var mode = state.Mode = Options(new[] { "重ね表示", "上下比較", "差分一覧" }, "差分一覧"); Field(left, "表示方法", mode);
        var title = state.Title = Heading("", 16); DockPanel.SetDock(title, Dock.Top); right.Children.Add(title);
        var result = state.Result = new ContentControl(); right.Children.Add(result); state.Content = right;
        // Selection handlers are attached after the default values are set, so setting the
        // defaults does not start a comparison. The first comparison starts through Run at the
        // end.
        oldChoice.SelectionChanged += state.OldChoice_SelectionChanged;
        newChoice.SelectionChanged += state.NewChoice_SelectionChanged;
        mode.SelectionChanged += state.Mode_SelectionChanged;
        right.SizeChanged += state.Content_SizeChanged;
        Run(state.Compare);
        // The older diff-only view, beside ComparisonState.Compare that the page runs.
        void Show()
        {
            // Guid.Empty on either side means the live plan, captured at this moment under the
            // name "Current".
            Snapshot? old = _comparisonOld == Guid.Empty ? ComparisonEngine.Capture(W, "Current", null, null) : W.Snapshots.FirstOrDefault(s => s.Id == _comparisonOld);
            Snapshot? now = _comparisonNew == Guid.Empty ? ComparisonEngine.Capture(W, "Current", null, null) : W.Snapshots.FirstOrDefault(s => s.Id == _comparisonNew);
            // A stored Id that no longer matches a snapshot leaves that side null, and the page
            // then asks for both sides.
            title.Text = old == null || now == null ? "比較している計画がありません" : $"{old.Name} → {now.Name}";
            if (old == null || now == null) { result.Content = Note("比較元と比較先を選択してください。"); return; }
            // Only the diff-list mode is built here; any other mode leaves the result area as it
            // is.
            if (Equals(mode.SelectedItem, "差分一覧"))
            {
                var list = new ListView(); var view = new GridView(); list.View = view;
                AddGrid(view, "種別", nameof(ScheduleDiff.Change), 135); AddGrid(view, "名称", nameof(ScheduleDiff.Task), 250); AddGrid(view, "項目", nameof(ScheduleDiff.ItemId), 160); AddGrid(view, "旧", nameof(ScheduleDiff.Old), 170); AddGrid(view, "新", nameof(ScheduleDiff.New), 170); AddGrid(view, "差分", nameof(ScheduleDiff.Delta), 160); AddGrid(view, "理由", nameof(ScheduleDiff.Reason), 220);
                // The change-kind column uses ChangeCellTemplate instead of plain text.
                view.Columns[0].CellTemplate = ChangeCellTemplate;
                // The diff is taken between the two sides as ComparisonEngine.At resolves them. No
                // rows replaces the list with a note saying there are no differences.
                var rows = ComparisonEngine.Diff(ComparisonEngine.At(W, _comparisonOld), ComparisonEngine.At(W, _comparisonNew)); list.ItemsSource = rows; result.Content = list; if (rows.Count == 0) result.Content = Note("表示中の日程に差分はありません。");
                return;
            }
        }
    }
}
