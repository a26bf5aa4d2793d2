/*
 * Drives the main window through a scripted release audit and reports each result through a
 * callback. The audit creates and saves a workspace, adds tasks and assignees through the detail
 * editor and the schedule grid, and archives a member in settings. It then reloads, saves under a
 * new name and registers a member from a weekly plan. A second routine runs in its own process: it
 * reopens a saved file named on the command line, edits and saves it, and writes pass or fail
 * files before shutting the application down. The file also draws the timeline header onto a
 * canvas and builds the timeline profile editor hook and the profile choice box.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Brarivo.Core;
namespace Brarivo.App;
public partial class MainWindow : Window
{
    /// <summary>
    /// Each step awaits a short delay, which hands control back to the dispatcher so bindings and
    /// layout can settle before the next assertion. Whether a failed check stops the run is up to
    /// the caller's callback.
    /// </summary>
    private async Task RunReleaseAuditUiChecks(string output, Action<bool, string> check)
    {
        // Gives the screenshots taken later a fixed 1500×900 window.
        Width = 1500;
        Height = 900;
        // Colon and slash each become an underscore, and then an underscore, an 8-digit date, an
        // underscore and a 6-digit time follow. So "計画:/" must yield 計画___ followed by digits and
        // .pptx, and a blank title must fall back to a default prefix.
        check(System.Text.RegularExpressions.Regex.IsMatch(ExportFileName("計画:/", "pptx"), @"^計画___\d{8}_\d{6}\.pptx$") && ExportFileName("  ", "pdf").StartsWith("Planvy出力_"), "DATA-015 出力名の日時・禁止文字処理・空タイトル補完");
        _page = "日程";
        OtherPage.Visibility = Visibility.Collapsed;
        SchedulePage.Visibility = Visibility.Visible;

        // The store must come back empty, and the first save is verified by rereading the file and
        // comparing workspace ids.
        NewWorkspace();
        await Task.Delay(80);
        check(W.Projects.Count == 0 && W.ActionEvents.Count == 0 && W.ActionPlans.Count == 0 && W.Members.Count == 0, "QA-001 通常の新規作成コマンドで空データを生成");
        var path = Path.Combine(output, "audit-first-save.brarivo");
        check(Save(false, path) && WorkspaceFile.Read(path).Id == W.Id, "QA-001 通常保存処理で新規初回保存（保存先のみ隔離指定）");

        AddProjectClick(this, new RoutedEventArgs());
        NavigateClick(Navigation.Children.OfType<Button>().Single(b => b.Tag?.ToString() == "設定"), new RoutedEventArgs());
        await Task.Delay(80);
        // This draft sits in the settings page while the user leaves and returns. The later apply
        // must still write it to the workspace name.
        VisualChildren<TextBox>(OtherPage).Single(t => t.Text == "未割り当て").Text = "設定の途中入力を保持";
        NavigateClick(Navigation.Children.OfType<Button>().Single(b => b.Tag?.ToString() == "日程"), new RoutedEventArgs());
        await Task.Delay(80);
        AddItem(ItemType.Task);
        await Task.Delay(80);
        EditName.Text = "初見ユーザーのタスク";
        // The two names are separated by "、", and the check below expects both to become new
        // members.
        EditAssignee.Text = "直接入力担当、第二担当";
        check(CommitDetail(true), "QA-003 詳細の担当者欄に初出の名前を入力して適用");
        await Task.Delay(120);
        var itemId = W.ScheduleItems.Single().Id;
        check(W.Members.Count == 2 && W.ScheduleItems.Single().AssigneeIds.Count == 2 && EditAssignee.Items.Cast<string>().Contains("直接入力担当"), "QA-003 計画入力と設定共通名簿・プルダウン候補を同期");
        EditAssignee.BringIntoView();
        await Task.Delay(80);
        CaptureWindow(Path.Combine(output, "audit-assignee-detail.png"));

        AddItem(ItemType.Task);
        await Task.Delay(80);
        // The last non-measure row is the task just added, and the column at index 2 is expected
        // to hold the editable assignee combo.
        var row = _rows.Last(r => r.Kind != GridRowKind.Measure);
        TaskGrid.CurrentCell = new DataGridCellInfo(row, TaskGrid.Columns[2]);
        check(TaskGrid.BeginEdit(), "QA-003 日程表の担当セル編集を開始");
        await Task.Delay(80);
        var edit = TaskGrid.Columns[2].GetCellContent(row) as ComboBox;
        check(edit != null && edit.IsEditable && edit.Items.Cast<string>().Contains("直接入力担当"), "QA-003 担当セルは既出候補を選べる入力可能コンボ");
        edit!.Text = "直接入力担当";
        // The cell commit and then the row commit are both needed before the edit reaches the
        // model. The check afterwards expects no third member, only a reuse of the existing one.
        check(TaskGrid.CommitEdit(DataGridEditingUnit.Cell, true) && TaskGrid.CommitEdit(DataGridEditingUnit.Row, true), "QA-003 担当セル確定");
        await Task.Delay(80);
        check(W.Members.Count == 2 && W.ScheduleItems.Single(i => i.Id != itemId).AssigneeIds.Count == 1, "QA-003 別タスクで既出担当者を再利用");
        // The first member is the name entered first, which the later checks expect to be
        // archived.
        var excluded = W.Members.First().Id;
        NavigateClick(Navigation.Children.OfType<Button>().Single(b => b.Tag?.ToString() == "設定"), new RoutedEventArgs());
        await Task.Delay(80);
        // The member grid is found by the type of its items source, not by its name.
        var grid = VisualChildren<DataGrid>(OtherPage).Single(g => g.ItemsSource is ObservableCollection<Member>);
        check(grid.Items.Cast<object>().OfType<Member>().Count() == 2, "QA-003 設定の途中入力と計画内登録後の新規候補を両方保持");
        grid.SelectedItem = grid.Items.Cast<object>().OfType<Member>().Single(m => m.Id == excluded);
        VisualChildren<Button>(OtherPage).Single(b => b.Content?.ToString() == "選択メンバーを候補から除外").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        VisualChildren<Button>(OtherPage).Single(b => b.Content?.ToString() == "設定を適用").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Archiving hides the member from candidates but must leave the first task's assignment
        // intact.
        check(W.Members.Single(m => m.Id == excluded).IsArchived && W.ScheduleItems.Single(i => i.Id == itemId).AssigneeIds.Contains(excluded), "QA-003 設定の除外ボタンで既存割り当てを保持");
        await Task.Delay(80);
        VisualChildren<DataGrid>(OtherPage).Single(g => g.ItemsSource is ObservableCollection<Member>).BringIntoView();
        await Task.Delay(80);
        check(W.Name == "設定の途中入力を保持", "QA-003 共通名簿更新で設定ドラフトの名前を失わない");
        CaptureWindow(Path.Combine(output, "audit-member-settings.png"));
        _page = "日程";
        OtherPage.Visibility = Visibility.Collapsed;
        SchedulePage.Visibility = Visibility.Visible;
        // Reselecting the task rebuilds the detail editor. The archived name should still show as
        // text but be missing from the dropdown items.
        Select(itemId);
        await Task.Delay(80);
        check(!EditAssignee.Items.Cast<string>().Contains("直接入力担当") && EditAssignee.Text.Contains("直接入力担当"), "QA-003 除外担当者は既存記録に表示・新規候補には非表示");

        // Passing null saves over the path set by the first save.
        check(Save(false, null), "QA-001 通常の上書き保存");
        var reloaded = WorkspaceFile.Read(path);
        ReplaceWorkspace(reloaded, path);
        await Task.Delay(80);
        check(W.ScheduleItems.Single(i => i.Id == itemId).Name == "初見ユーザーのタスク" && W.Members.Single(m => m.Id == excluded).IsArchived, "QA-001/003 アプリ再読込で編集・担当記録・除外状態を保持");
        var savedAs = Path.Combine(output, "audit-save-as.brarivo");
        // Saving to a new path is expected to leave a .bak copy beside the original file.
        check(Save(false, savedAs) && WorkspaceFile.Read(savedAs).ScheduleItems.Count == 2 && File.Exists(path + ".bak"), "QA-001 別ファイル保存と元ファイルバックアップ");

        // Seven days, today through today plus six.
        var plan = _store.AddActionPlan("新規週間計画", DateTime.Today, DateTime.Today.AddDays(6));
        ShowActionPlanPage(plan.Id);
        await Task.Delay(80);
        var laneCount = plan.LaneDefinitions.Count;
        // The callback fills and submits the dialog in place of a user. Registering must not add
        // plan lanes.
        var memberIds = MemberInput.Show(this, _store, dialog =>
        {
            VisualChildren<ComboBox>(dialog).Single().Text = "週間計画から登録";
            VisualChildren<Button>(dialog).Single(b => b.Content?.ToString() == "登録").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        });
        check(memberIds.Count == 1 && W.Members.Any(m => m.Name == "週間計画から登録") && plan.LaneDefinitions.Count == laneCount, "QA-003 週間計画の共通入力ダイアログで登録し基本レーン数は不変");
        // The new workspace is created while the action plan page is open. The check expects the
        // page control to remain while the plans list is empty.
        NewWorkspace();
        await Task.Delay(80);
        check(_actionPlanControl != null && W.ActionPlans.Count == 0, "QA-007 行動計画画面から新規作成して旧ストアを参照しない");
        _page = "日程";
        OtherPage.Visibility = Visibility.Collapsed;
        SchedulePage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reads the --workspace and --output arguments. Check throws on the first failure, so later
    /// checks are skipped and the result file says FAIL. On success it holds PASS plus the version.
    /// The log of passes, plus any exception, is written and the app shuts down either way.
    /// </summary>
    private void RunWorkspaceReopenVerification()
    {
        var output = Path.GetFullPath(GetArg("--output"));
        var log = new List<string>();
        void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
            log.Add("PASS " + message);
        }
        try
        {
            ReplaceWorkspace(WorkspaceFile.Read(GetArg("--workspace")), GetArg("--workspace"));
            // A freshly loaded file should have no undo history.
            Check(W.ScheduleItems.Count == 2 && W.Members.Count == 2 && !_store.CanUndo, "QA-001 別プロセス起動で初回作成したファイルを再読込");
            Check(W.Members.Single(m => m.Name == "直接入力担当").IsArchived && W.ScheduleItems.All(i => i.AssigneeIds.Count > 0), "QA-003 再起動後も候補除外と既存担当記録を保持");
            Select(W.ScheduleItems.First(i => i.Name == "初見ユーザーのタスク").Id);
            // The memo is typed but never committed explicitly. The file reread below confirms the
            // save picked it up.
            EditMemo.Text = "再起動後の編集を保存";
            Check(Save(false, null), "QA-001 再起動後に編集して通常上書き保存");
            Check(WorkspaceFile.Read(_path!).ScheduleItems.Any(i => i.Memo == "再起動後の編集を保存"), "QA-001 再起動後の編集内容をファイルから再確認");
            File.WriteAllText(Path.Combine(output, "reopen-result.txt"), "PASS " + AppVersion);
        }
        catch (Exception ex) { log.Add("FAIL " + ex); File.WriteAllText(Path.Combine(output, "reopen-result.txt"), "FAIL"); }
        finally { File.WriteAllLines(Path.Combine(output, "reopen-verification.txt"), log); Close(); Application.Current.Shutdown(); }
    }

    /// <summary>
    /// The fixed AxisHeader canvas has zero width and no shift, and clips upper labels to the
    /// visible range from offset to offset plus viewport width. For example, a span at x=100 with
    /// width 300, offset 250 and viewport 400 becomes a 150-wide label at left 0. Any other canvas
    /// takes the full axis width, and everything on it is shifted left by offset.
    /// </summary>
    private void PopulateAxisHeader(Canvas canvas, TimelineAxis axis, double offset)
    {
        var fixedCanvas = canvas == AxisHeader;
        canvas.Children.Clear(); canvas.Width = fixedCanvas ? 0 : axis.Width;
        var left = fixedCanvas ? 0 : offset;
        var rowHeight = UiDensityService.GetColumnHeaderHeight(W?.Settings?.UiDensity ?? UiDensityService.CurrentDensity);
        // Example: a row height of 36 gives an upper band of round(17.28)=17, a lower band of 19
        // and a font size of 9.5.
        var upperHeight = Math.Round(rowHeight * 0.48);
        var lowerHeight = rowHeight - upperHeight;
        var fontSize = rowHeight <= 32 ? 9.0 : rowHeight <= 38 ? 9.5 : 10.0;
        foreach (var (x, width, text) in TimelineHeaderGenerator.UpperSpans(axis))
        {
            var startAbsolute = fixedCanvas ? Math.Max(x, offset) : x;
            var endAbsolute = fixedCanvas ? Math.Min(x + width, offset + GanttScroll.ViewportWidth) : x + width;
            // Spans lying entirely outside the visible range are skipped.
            if (endAbsolute <= startAbsolute) continue;
            var label = new TextBlock
            {
                Width = endAbsolute - startAbsolute,
                Height = upperHeight,
                Text = text,
                FontSize = fontSize,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Canvas.SetLeft(label, startAbsolute - left);
            canvas.Children.Add(label);
        }
        // Lower cells and boundary lines are not clipped; only the upper spans are.
        foreach (var cell in axis.Cells)
        {
            var mark = new Border { Width = cell.Width, Height = lowerHeight, BorderBrush = Brush("#E4E0D5"), BorderThickness = new Thickness(0, 0, 1, 1),
                Child = new TextBlock { Text = TimelineHeaderGenerator.Lower(cell), FontSize = fontSize, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis } };
            Canvas.SetLeft(mark, cell.X - left); Canvas.SetTop(mark, upperHeight); canvas.Children.Add(mark);
        }
        foreach (var boundary in axis.Boundaries)
        {
            var line = new Border { Width = 1.6, Height = rowHeight, Background = Brush("#82918C") };
            Canvas.SetLeft(line, boundary - left); canvas.Children.Add(line);
        }
    }

    private void TimelineSettingsClick(object sender, RoutedEventArgs e)
    {
        // Pending edits are committed first. A null id from the editor leaves the view's profile
        // unchanged and skips the refresh.
        if (!CommitPending()) return;
        var id = ShowTimelineProfileEditor(V.TimelineProfileId);
        if (id != null) { V.TimelineProfileId = id; Refresh("時間軸プロファイルを適用しました"); }
    }

    private ComboBox TimelineChoices(Guid? selected)
    {
        var combo = new ComboBox();
        // Guid.Empty is the "use existing timeline" entry, and a null selection maps to it.
        BindChoices(combo, new[] { new Choice<Guid>(Guid.Empty, "既存の時間軸を使用") }
            .Concat(W.TimelineProfiles.Select(p => new Choice<Guid>(p.Id, p.Name))));
        combo.SelectedValue = selected ?? Guid.Empty;
        return combo;
    }
}
