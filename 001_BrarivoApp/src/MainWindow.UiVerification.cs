/*
 * Drives the live main window through one fixed end-to-end scenario, asserting each outcome and
 * writing screenshots, workspace files, a slide deck and a text log into an output folder.
 * RunUiVerification defines a local Audit that records a PASS line or throws with its message, so
 * the first failed check skips every later step. The catch block then logs FAIL with the exception
 * and any collected binding messages, and the finally block writes the log, detaches the binding
 * listener, closes the window and shuts the application down. The steps share window state
 * (_store, _rows, V, W, _page, drafts and caches), so several of them reset that state before the
 * next step reads it. Each UI change is followed by an awaited render wait before anything is
 * measured.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brarivo.Core;

namespace Brarivo.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The method never lets an exception escape: every failure ends in result.txt containing
        /// FAIL. Because the finally block shuts the application down, nothing can run in this
        /// window after it returns.
        /// </summary>
        private async Task RunUiVerification()
        {
            // The folder defaults to artifacts/ui under the current directory when no --output
            // argument is given; GetFullPath makes every file name built from it absolute, and the
            // same value is passed on to the restarted window further down.
            var output = Path.GetFullPath(GetArg("--output") ?? "artifacts/ui");
            Directory.CreateDirectory(output);
            // Holds one line per passed check plus the closing notes; it is written to
            // ui-verification.txt whether the run passes or fails.
            var log = new List<string>();
            // Audit is the only assertion used here: on false it throws InvalidOperationException
            // with the message, so the catch block logs that message through the exception text
            // and no later step runs.
            void Audit(bool passed, string message)
            {
                if (!passed) throw new InvalidOperationException(message);
                log.Add("PASS " + message);
            }
            // The helper object receives the same log list, output folder and window, so anything
            // it records goes into the same log file.
            var test = new UiSelfTest { log = log, output = output, window = this };
            // The two local wrappers route render waits and per-scenario row alignment checks
            // through the helper, keeping the call sites below short.
            Task WaitForRenderAsync() => test.WaitForLayout();
            Task CaptureAfterRenderAsync(string scenario) => test.CheckRowAlignment(scenario);
            var bindings = new BindingLog();
            // Binding trace output at Error level is collected for the whole run; the last check
            // requires no collected messages, and the listener is removed again in finally.
            PresentationTraceSources.DataBindingSource.Listeners.Add(bindings);
            PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
            try
            {
                // All later checks assume Pro features, so any other license state stops the run
                // at this first check.
                Audit(_license.Features.State == LicenseState.Pro, "Pro機能を有効化して実画面検証");
                await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "01-project.png"));
                // Takes the first row that has an Id and is not a heading, so every visible column
                // yields real cell content to measure.
                var starterRow = _rows.First(r => r.Id.HasValue && !r.Source.IsHeading);
                foreach (var column in TaskGrid.Columns.Where(c => c.Visibility == Visibility.Visible))
                    if (column.GetCellContent(starterRow) is { } visual)
                    {
                        // Walks up the visual tree from the cell content until a DataGridCell is
                        // reached; the cast on the next line assumes the content always sits
                        // inside one.
                        DependencyObject? descendant = visual; while (descendant is not null && descendant is not DataGridCell) descendant = VisualTreeHelper.GetParent(descendant);
                        // The content's vertical midpoint is translated into cell coordinates and
                        // must lie within 2 px of the cell's midpoint; for a 34 px cell that means
                        // a Y strictly between 15 and 19.
                        var cell = (DataGridCell)descendant!; var point = visual.TranslatePoint(new Point(0, visual.ActualHeight / 2), cell);
                        Audit(Math.Abs(point.Y - cell.ActualHeight / 2) < 2, "一覧セルの実座標が上下中央: " + column.Header);
                    }
                // The continuous calendar checks get the same folder and Audit, so a failure
                // inside them also ends this run.
                await VerifyContinuousCalendar(output, Audit);
                Audit(Icon is not null, "主画面に共通アプリアイコンを設定");
                // 確認ダイアログを実描画し、キャンセル結果を確認する。
                void DialogShown(Window dialog) { CaptureWindow(dialog, Path.Combine(output, "00-dialog.png")); dialog.Close(); }
                // The callback saves the dialog to 00-dialog.png and closes it without pressing
                // any button; the next check expects Show to report that as Cancel.
                var choice = Dialogs.Show(this, "未保存の変更があります。保存しますか？\n「いいえ」は変更を破棄します。", "Brarivo", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, DialogShown);
                Audit(choice == MessageBoxResult.Cancel, "確認ダイアログのキャンセルで変更を破棄しない");
                var projectRows = _rows.Count(r => !r.IsHeading);
                // 27 is the expected number of non-heading rows for the workspace the window holds
                // at this point, so changing that data means changing this number.
                Audit(projectRows == 27, "プロジェクト表示27タスク");
                // Writes the current workspace as sample.brarivo into the output folder.
                WorkspaceFile.Write(Path.Combine(output, "sample.brarivo"), W);
                Audit(FontFamily.Source.Contains("Yu Gothic UI"), "和文フォントの明示適用");
                // Scrolling the list by five rows must move the Gantt scroller to the same offset
                // within 1 px; with 34 px rows the target is 5 × 34 = 170.
                _gridScroll?.ScrollToVerticalOffset(5 * Gantt.RowHeight);
                await WaitForRenderAsync();
                Audit(Math.Abs(GanttScroll.VerticalOffset - 5 * Gantt.RowHeight) < 1, "一覧からガントへスクロール同期");
                // The reverse direction uses 67, which is not a multiple of 34, 27 or 22 (the row
                // heights checked near the end), so the list has to follow a pixel offset rather
                // than a whole row; the -1 fallback makes a missing list scroller fail the check.
                GanttScroll.ScrollToVerticalOffset(67);
                await WaitForRenderAsync();
                Audit(Math.Abs((_gridScroll?.VerticalOffset ?? -1) - 67) < 1, "ガントから一覧へピクセル単位の同期");
                // Returns both views to the top before the selection and editing checks.
                _gridScroll?.ScrollToVerticalOffset(0);
                await WaitForRenderAsync();
                // セル選択による詳細編集の自動同期。
                var nextRow = _rows.Where(r => r.Id.HasValue).Skip(1).First();
                // Selecting a cell in the second row that has an Id must load that task into the
                // detail editor, checked by the Id of _detailOriginal and the text of the name
                // field.
                TaskGrid.CurrentCell = new DataGridCellInfo(nextRow, TaskGrid.Columns[0]);
                await WaitForRenderAsync();
                Audit(_detailOriginal?.Id == nextRow.Id && EditName.Text == nextRow.Name, "選択セルのタスクと詳細編集を一致");
                // タスク表のインライン編集。
                var editRow = _rows.First(r => r.Id.HasValue);
                // Column 3 is expected to show a TextBox while editing; the cast two lines below
                // relies on this check having passed.
                TaskGrid.CurrentCell = new DataGridCellInfo(editRow, TaskGrid.Columns[3]);
                TaskGrid.BeginEdit();
                await WaitForRenderAsync();
                Audit(TaskGrid.Columns[3].GetCellContent(editRow) is TextBox, "タスク表のインライン編集開始");
                ((TextBox)TaskGrid.Columns[3].GetCellContent(editRow)!).Text = "一覧編集カテゴリ";
                // The cell is committed first and then the row; the check reads the item from the
                // workspace, not from the grid row, to prove the stored data changed.
                TaskGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                TaskGrid.CommitEdit(DataGridEditingUnit.Row, true);
                await WaitForRenderAsync();
                Audit(W.ScheduleItems.Single(i => i.Id == editRow.Id!.Value).Category == "一覧編集カテゴリ", "インライン編集確定で正本更新");
                // 複数セルの貼り付け。
                var pasteRow = _rows.First(r => r.Id.HasValue);
                // The two-line text is pasted starting at column 3 of the first row with an Id;
                // the check expects exactly two items to end up with a category beginning with the
                // pasted prefix.
                TaskGrid.CurrentCell = new DataGridCellInfo(pasteRow, TaskGrid.Columns[3]);
                PasteCellText("貼り付けカテゴリ\n貼り付けカテゴリ2");
                await WaitForRenderAsync();
                Audit(W.ScheduleItems.Count(i => i.Category.StartsWith("貼り付けカテゴリ")) == 2, "複数セル貼付の通常更新経路");
                // The serialized items taken before the bad paste are the reference for the
                // rollback check below.
                var beforeInvalidPaste = WorkspaceFile.Serialize(W.ScheduleItems);
                // Pasting a two-value block into column 6 must throw InvalidDataException and
                // leave the serialization unchanged, so no row may keep a partial update. If
                // nothing is thrown, the plain Exception raised inside the try is not caught here
                // and fails the run.
                TaskGrid.CurrentCell = new DataGridCellInfo(_rows.First(r => r.Id.HasValue), TaskGrid.Columns[6]);
                try
                {
                    PasteCellText("20\n101");
                    throw new Exception("不正貼り付けが拒否されない");
                }
                catch (InvalidDataException) { }
                Audit(beforeInvalidPaste == WorkspaceFile.Serialize(W.ScheduleItems), "不正な複数セル貼付を全体取消");
                // 表示切替直前の編集を復旧へ残し、表示状態と保存再読込を検証する。
                var item = W.ScheduleItems.First(i => i.Type == ItemType.Task);
                // The name and memo are typed into the detail editor without committing. AutoSave
                // must then put them into the recovery file while the store still reports unsaved
                // changes, and it must leave the typed name untouched.
                Select(item.Id);
                EditName.Text = "保存前の日本語ドラフト123";
                EditMemo.Text = "表示切替直前の編集内容";
                AutoSave();
                var recovered = WorkspaceFile.Read(_recoveryFile);
                Audit(recovered.ScheduleItems.Single(i => i.Id == item.Id).Memo == EditMemo.Text && _store.IsDirty, "編集中の詳細を復旧保存し通常保存とは区別");
                Audit(EditName.Text == "保存前の日本語ドラフト123", "自動保存で編集中の文字列不変");
                // A synthetic button tagged Member drives the quick view switch; the check then
                // expects the uncommitted name to have reached the workspace item.
                QuickViewClick(new Button { Tag = "Member", Content = "担当者別" }, new RoutedEventArgs());
                Audit(W.ScheduleItems.Single(i => i.Id == item.Id).Name == "保存前の日本語ドラフト123", "表示切替で詳細入力保持");
                // Department, team and issue fields are committed silently and must appear on the
                // stored item.
                Select(item.Id); EditDepartment.Text = "検証部門"; EditTeam.Text = "検証チーム"; EditIssue.Text = "品質課題";
                CommitDetail(silent: true);
                Audit(W.ScheduleItems.Single(i => i.Id == item.Id).Department == "検証部門" && W.ScheduleItems.Single(i => i.Id == item.Id).IssueCategory == "品質課題", "リソース属性を正本へ反映");
                // Looks up the member by name; the check counts distinct project ids among visible
                // rows assigned to that member and expects three.
                var yamada = W.Members.First(m => m.Name == "山田").Id;
                Audit(_rows.Where(r => r.Id.HasValue && r.Source.Item.AssigneeIds.Contains(yamada)).Select(r => r.Source.Item.ProjectId).Distinct().Count() == 3, "山田の3プロジェクト横断");
                await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "02-member.png"));
                // The first three tasks are changed inside one Execute call, so a single Undo must
                // revert all three and a single Redo must reapply all three. After each direct
                // store change in this script, _detailOriginal is cleared before Refresh.
                _store.Execute("一括検証", w => { foreach (var i in w.ScheduleItems.Where(i => i.Type == ItemType.Task).Take(3)) { i.Category = "一括カテゴリ"; i.Tags.Add("検証"); } });
                _detailOriginal = null;
                Refresh();
                Audit(W.ScheduleItems.Count(i => i.Category == "一括カテゴリ") == 3, "一括変更");
                UndoClick(this, new RoutedEventArgs());
                Audit(W.ScheduleItems.All(i => i.Category != "一括カテゴリ"), "一括Undo");
                RedoClick(this, new RoutedEventArgs());
                Audit(W.ScheduleItems.Count(i => i.Category == "一括カテゴリ") == 3, "一括Redo");
                // ガントからの日付変更を通常更新経路で確定し、混在時間軸を確認する。
                var first = W.ScheduleItems.First(i => i.Type == ItemType.Task);
                // Shifts both dates by four days through the Gantt verification hook; the stored
                // start must move by exactly four days, for example from the 10th to the 14th.
                Select(first.Id);
                var firstStart = first.StartDate;
                Gantt.ChangeDatesForVerification(first.Id, firstStart.AddDays(4), first.EndDate.AddDays(4));
                Audit(W.ScheduleItems.Single(i => i.Id == first.Id).StartDate == firstStart.AddDays(4), "ガント日付イベントの通常更新経路");
                // With the mixed time scale, the axis cells must use exactly three distinct
                // scales.
                V.TimeScale = TimeScale.Mixed; Refresh(); await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "03-mixed-scale.png"));
                Audit(Gantt.Axis.Cells.Select(c => c.Scale).Distinct().Count() == 3, "混在時間軸3粒度");
                var milestone = W.ScheduleItems.First(i => i.Type == ItemType.Milestone);
                // Moves the first milestone under the last project with a null third argument;
                // every descendant id must then carry the destination project id.
                var destination = W.Projects.Last().Id;
                _store.Move(milestone.Id, destination, null);
                _detailOriginal = null;
                Refresh();
                Audit(_store.Descendants(milestone.Id).All(id => W.ScheduleItems.Single(i => i.Id == id).ProjectId == destination), "階層移動の子所属更新");
                // The duplicate must have the same number of descendants as the milestone it was
                // copied from.
                var copyId = _store.Duplicate(milestone.Id);
                Refresh();
                Audit(_store.Descendants(copyId).Count == _store.Descendants(milestone.Id).Count, "グループ複製");
                // 列幅と最近ファイルの保存・復元。
                TaskGrid.Columns[0].Width = new DataGridLength(260);
                await WaitForRenderAsync();
                var sessionFile = Path.Combine(output, "scenario.brarivo");
                // CaptureUiState runs before Write so the width and view state are in the file.
                // The file is then read into a fresh store, and clearing _roots and _uiInitialized
                // makes Refresh rebuild the grid as on a first load.
                CaptureUiState(); WorkspaceFile.Write(sessionFile, W);
                _store = new WorkspaceStore(WorkspaceFile.Read(sessionFile));
                _detailOriginal = null;
                _roots.Clear();
                _uiInitialized = false;
                Refresh();
                await WaitForRenderAsync();
                Audit(Math.Abs(TaskGrid.Columns[0].ActualWidth - 260) < 1, "保存列幅を初期UIの幅で上書きせず復元");
                // The memo typed before the view switch and the mixed time scale must both survive
                // the save and reload.
                Audit(W.ScheduleItems.Single(i => i.Id == item.Id).Memo == "表示切替直前の編集内容", "保存再読込で最後の編集保持");
                Audit(V.TimeScale == TimeScale.Mixed, "保存再読込で表示状態保持");
                // Pointing _path at the session file and marking the store saved happen before
                // SaveSession, so the session records a saved file.
                _path = sessionFile;
                _store.MarkSaved();
                SaveSession();
                // A second window built with the same arguments restores the session through the
                // normal startup calls; it must load the file just written, set its _path to it,
                // and is closed afterwards.
                var restarted = new MainWindow(new[] { "--verify-ui", "--output", output });
                restarted.RestoreSession();
                restarted.Refresh();
                Audit(restarted.W.ScheduleItems.Single(i => i.Id == item.Id).Memo == "表示切替直前の編集内容" && restarted._path == sessionFile, "新しい画面の通常起動経路で最近の保存ファイルを復元");
                restarted.Close();
                // テンプレート設定画面を確認する。
                _page = "テンプレート"; SchedulePage.Visibility = Visibility.Collapsed; OtherPage.Visibility = Visibility.Visible;
                ShowTemplatePage();
                await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "04-templates.png"));
                // Typing into the page's first TextBox creates a page draft; navigating to the
                // schedule page and back must show the same text.
                FindVisual<TextBox>(OtherPage)!.Text = "検証用の保存ビュー";
                await WaitForRenderAsync();
                Audit(HasPageDrafts, "");
                NavigateClick(new Button { Tag = "日程" }, new RoutedEventArgs());
                NavigateClick(new Button { Tag = "テンプレート" }, new RoutedEventArgs());
                await WaitForRenderAsync();
                Audit(FindVisual<TextBox>(OtherPage)?.Text == "検証用の保存ビュー", "テンプレートの入力を画面往復で保持");
                // CommitPageDrafts must turn the draft into a stored view template with that name.
                CommitPageDrafts();
                Audit(W.ViewTemplates.Any(v => v.Name == "検証用の保存ビュー"), "全体保存経路でテンプレートの入力を確定");
                // Buttons are found by their visible caption and clicked by raising ClickEvent, so
                // renaming a caption breaks this lookup.
                VisualChildren<Button>(OtherPage).First(b => b.Content?.ToString() == "テンプレートを保存").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await WaitForRenderAsync();
                // After saving, the template preview must be wider than 100 px and the header must
                // contain at least one child.
                Audit(_templatePreview.ActualWidth > 100 && _templateHeader.Children.Count > 0, "テンプレート保存後もライブプレビューと時間軸を再表示");
                // 設定画面から保護・表示設定を確認する。
                _page = "設定"; ShowSettingsPage();
                await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "05-settings.png"));
                Audit(!VisualChildren<Button>(OtherPage).Any(b => b.Content?.ToString() == "シリアルキーを入力"), "Pro認証後は入力案内を表示しない");
                Audit(VisualChildren<TextBlock>(OtherPage).Any(t => t.Text == "表示設定") && VisualChildren<Button>(OtherPage).Any(b => b.Content?.ToString() == "表示設定を編集..."), "設定画面に表示設定セクションと編集ボタンを統合表示");
                Audit(!Navigation.Children.OfType<Button>().Any(b => b.Tag?.ToString() == "表示"), "左ナビゲーションから不適な独立表示タブを廃止");
                // ワークスペース設定の入力を画面往復・全体保存で確認する。
                FindVisual<TextBox>(OtherPage)!.Text = "検証用ワークスペース";
                NavigateClick(new Button { Tag = "日程" }, new RoutedEventArgs());
                NavigateClick(new Button { Tag = "設定" }, new RoutedEventArgs());
                await WaitForRenderAsync();
                Audit(FindVisual<TextBox>(OtherPage)?.Text == "検証用ワークスペース" && HasPageDrafts, "ワークスペース設定の入力を画面往復で保持");
                CommitPageDrafts();
                Audit(W.Name == "検証用ワークスペース" && !HasPageDrafts, "全体保存経路で設定入力を確定");
                // Shows the output page and captures it before returning to the schedule.
                _page = "出力"; ShowOutputPage();
                await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "06-output-design.png"));
                // 最小ウィンドウでも一覧の高さとサマリーへのスクロール到達を確保する。
                // 日程画面へ戻して計測する。
                _page = "日程";
                // At 1100 × 700 the task grid must be taller than 160 px and the Gantt scroller
                // taller than 110 px.
                OtherPage.Visibility = Visibility.Collapsed; SchedulePage.Visibility = Visibility.Visible;
                Width = 1100; Height = 700; Refresh(); await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "07-minimum-window.png"));
                Audit(TaskGrid.ActualHeight > 160 && GanttScroll.ActualHeight > 110, "最小ウィンドウで主要一覧の高さ確保");
                // After scrolling the summary to the bottom, the milestone summary's top, in
                // scroller coordinates, must be at or below 0 and its bottom within the viewport
                // height plus 1 px.
                SummaryScroll.ScrollToBottom(); await WaitForRenderAsync();
                var milestoneLate = MilestoneSummary.TransformToAncestor(SummaryScroll).Transform(new Point());
                Audit(milestoneLate.Y >= 0 && milestoneLate.Y + MilestoneSummary.ActualHeight <= SummaryScroll.ActualHeight + 1, "最小高さでもサマリー操作にスクロールで到達");
                // A new sample workspace replaces the store. Clearing roots, drafts, the detail
                // copy and the init flag, and reselecting the stored item, returns the window to a
                // first-load state before the size and font checks.
                _store = new WorkspaceStore(SampleData.Create());
                _roots.Clear(); _pageDrafts.Clear(); _detailOriginal = null; _selected = W.Settings.SelectedItemId; _uiInitialized = false;
                Width = 1500; Height = 950; Refresh(); await WaitForRenderAsync();
                // Font size 18 is 1.5 times the 12 restored on the next line, which matches the
                // 150 percent screenshot name.
                FontSize = 18; Refresh(); await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "08-text-150-percent.png"));
                // A large window combined with a search that matches few rows sets up the
                // alignment check below.
                FontSize = 12; Width = 2400; Height = 1400;
                V.Filters.Search = "試作1号の設計";
                Refresh(); await WaitForRenderAsync();
                // 少数行でも一覧の先頭行とガントの開始位置が揃うことを確認する。
                var firstRowVisual = (DataGridRow)TaskGrid.ItemContainerGenerator.ContainerFromIndex(0);
                // ContainerFromIndex(0) assumes the first row container exists after the render
                // wait; its top and the Gantt's top, both in window coordinates, must differ by
                // less than 1 px.
                double top = firstRowVisual.TranslatePoint(new Point(), this).Y, chartTop = Gantt.TranslatePoint(new Point(), this).Y;
                Audit(Math.Abs(top - chartTop) < 1, $"大きい画面・少数行の一覧とガント開始位置一致 (一覧={top:0.0}, ガント={chartTop:0.0})");
                CaptureWindow(Path.Combine(output, "09-short-rows.png"));
                // Each filter or scale change below is followed by a labelled alignment check
                // through the helper instead of an explicit Refresh.
                V.Filters.Search = ""; V.Filters.MilestoneOnly = true;
                await CaptureAfterRenderAsync("マイルストーンのみ");
                CaptureWindow(Path.Combine(output, "10-milestone-alignment.png"));
                V.Filters.MilestoneOnly = false; V.TargetProjects = new List<Guid> { W.Projects.First().Id };
                await CaptureAfterRenderAsync("プロジェクト絞り込み");
                V.TimeScale = TimeScale.Week; await CaptureAfterRenderAsync("週表示");
                V.TimeScale = TimeScale.Month; await CaptureAfterRenderAsync("月表示");
                // Filters to a single member grouped by member at week scale and maximizes the
                // window for that check.
                V.TargetProjects = new List<Guid>(); V.TargetMembers = new List<Guid> { W.Members.First(m => m.Name == "山田").Id }; V.GroupBy1 = GroupAxis.Member; V.TimeScale = TimeScale.Week;
                WindowState = WindowState.Maximized;
                await CaptureAfterRenderAsync("最大化・山田の週次確認");
                CaptureWindow(Path.Combine(output, "12-maximized-member.png"));
                WindowState = WindowState.Normal;
                // A search that matches nothing must empty _rows while the Gantt surface still
                // starts at the top of its scroller.
                V.TargetMembers = new List<Guid>(); V.GroupBy1 = GroupAxis.None; V.Filters.Search = "該当なし検証";
                Refresh(); await WaitForRenderAsync();
                Audit(_rows.Count == 0 && Gantt.TranslatePoint(new Point(), GanttScroll).Y < 1, "");
                // Clears the search and project filter so the date column checks see all rows
                // again.
                V.Filters.Search = ""; V.TargetProjects = new List<Guid>();
                Refresh(); await WaitForRenderAsync();
                // 開始日・終了日列のDatePickerで実ポップアップから日付を選択し、正本反映とUndoを検証する。
                foreach (var columnIndex in new[] { 4, 5 })
                {
                    // Columns 4 and 5 are start and end; the start is moved by one day and the end
                    // by two, so a task running from the 10th to the 12th gets a start of the 11th
                    // or an end of the 14th. Each pass is undone before the next one.
                    var dateRow = _rows.First(r => r.Source.Item?.Type == ItemType.Task);
                    var before = W.ScheduleItems.Single(i => i.Id == dateRow.Id);
                    var previous = columnIndex == 4 ? before.StartDate : before.EndDate;
                    var desired = previous.AddDays(columnIndex == 4 ? 1 : 2);
                    TaskGrid.CurrentCell = new DataGridCellInfo(dateRow, TaskGrid.Columns[columnIndex]); TaskGrid.BeginEdit(); await WaitForRenderAsync();
                    var picker = TaskGrid.Columns[columnIndex].GetCellContent(dateRow) as DatePicker;
                    Audit(picker is not null, $"日付列{columnIndex}: カレンダー編集開始");
                    picker!.IsDropDownOpen = true; await WaitForRenderAsync();
                    // PART_Popup is the DatePicker template part; its child is used directly when
                    // it is a Calendar, otherwise FindVisual searches beneath it.
                    var popup = (Popup)picker.Template.FindName("PART_Popup", picker);
                    var calendar = (popup.Child as Calendar) ?? FindVisual<Calendar>((DependencyObject)popup.Child);
                    Audit(popup.IsOpen && calendar is not null, $"日付列{columnIndex}: 実カレンダーを表示");
                    // Only the start column pass saves the popup calendar image, sized to the
                    // calendar rounded up and rendered at 96 dpi.
                    if (columnIndex == 4)
                    {
                        var rendered = new RenderTargetBitmap((int)Math.Ceiling(calendar!.ActualWidth), (int)Math.Ceiling(calendar.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                        rendered.Render(calendar);
                        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(rendered));
                        using var stream = File.Create(Path.Combine(output, "13-calendar-popup.png")); encoder.Save(stream);
                    }
                    // The date is chosen on the calendar, the popup is closed, and then the cell
                    // and row are committed in that order.
                    calendar!.SelectedDate = desired; await WaitForRenderAsync();
                    picker.IsDropDownOpen = false;
                    TaskGrid.CommitEdit(DataGridEditingUnit.Cell, true); TaskGrid.CommitEdit(DataGridEditingUnit.Row, true); await WaitForRenderAsync();
                    var after = W.ScheduleItems.Single(i => i.Id == dateRow.Id);
                    Audit((columnIndex == 4 ? after.StartDate : after.EndDate) == desired, $"日付列{columnIndex}: カレンダー選択を正本に反映");
                    // Undo must return the edited date to the value read before the edit.
                    UndoClick(this, new RoutedEventArgs()); await WaitForRenderAsync();
                    var undone = W.ScheduleItems.Single(i => i.Id == dateRow.Id);
                    Audit((columnIndex == 4 ? undone.StartDate : undone.EndDate) == previous, $"日付列{columnIndex}: Undoで日付復元");
                }
                // DatePickerの入力欄への直接入力を、編集を維持したまま復旧保存する。
                var typedRow = _rows.First(r => r.Source.Item?.Type == ItemType.Task);
                // The end date is typed as text three days later in yyyy/MM/dd form. AutoSave must
                // write it to the recovery file while the cell is still in edit mode.
                var typedTask = W.ScheduleItems.Single(i => i.Id == typedRow.Id);
                var typedDate = typedTask.EndDate.AddDays(3);
                TaskGrid.CurrentCell = new DataGridCellInfo(typedRow, TaskGrid.Columns[5]); TaskGrid.BeginEdit(); await WaitForRenderAsync();
                var typedPicker = (DatePicker)TaskGrid.Columns[5].GetCellContent(typedRow)!;
                typedPicker.Text = typedDate.ToString("yyyy/MM/dd");
                AutoSave();
                Audit(WorkspaceFile.Read(_recoveryFile).ScheduleItems.Single(i => i.Id == typedRow.Id).EndDate == typedDate && HasEditingCell(), "日付の直接入力を編集維持して復旧保存");
                // Committing afterwards must store the same typed date.
                TaskGrid.CommitEdit(DataGridEditingUnit.Cell, true); TaskGrid.CommitEdit(DataGridEditingUnit.Row, true); await WaitForRenderAsync();
                Audit(W.ScheduleItems.Single(i => i.Id == typedRow.Id).EndDate == typedDate, "日付の直接入力を確定");
                // Picks a task whose end is at least two days after its start, then types the day
                // before its start as the end; for a task from the 10th to the 12th the typed end
                // is the 9th.
                var invalidRow = _rows.First(r => r.Source.Item?.Type == ItemType.Task && W.ScheduleItems.Single(i => i.Id == r.Id).StartDate.AddDays(2) <= W.ScheduleItems.Single(i => i.Id == r.Id).EndDate);
                TaskGrid.CurrentCell = new DataGridCellInfo(invalidRow, TaskGrid.Columns[5]); TaskGrid.BeginEdit(); await WaitForRenderAsync();
                typedPicker = (DatePicker)TaskGrid.Columns[5].GetCellContent(invalidRow)!;
                var beforeStart = W.ScheduleItems.Single(i => i.Id == invalidRow.Id).StartDate.AddDays(-1);
                var invalidText = beforeStart.ToString("yyyy/MM/dd");
                typedPicker.Text = invalidText;
                // The cell-ending handler is called directly with a synthetic Commit event. An
                // InvalidOperationException wrapping InvalidDataException is tolerated, and the
                // event must be cancelled with the typed text and the stored end date left as they
                // were.
                var ending = new DataGridCellEditEndingEventArgs(TaskGrid.Columns[5], (DataGridRow)TaskGrid.ItemContainerGenerator.ContainerFromItem(invalidRow), typedPicker, DataGridEditAction.Commit);
                try { GridCellEditEnding(TaskGrid, ending); }
                catch (InvalidOperationException ex) when (ex.InnerException is InvalidDataException) { }
                Audit(ending.Cancel && typedPicker.Text == invalidText && W.ScheduleItems.Single(i => i.Id == invalidRow.Id).EndDate == typedDate, "開始日より前の終了日を拒否し入力・正本を保持");
                // Cancels the rejected edit at cell and then row level before the screenshot.
                TaskGrid.CancelEdit(DataGridEditingUnit.Cell); TaskGrid.CancelEdit(DataGridEditingUnit.Row); await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "11-calendar-columns.png"));
                // 新しいサンプルで比較・スタイル編集を実画面検証する。
                _store = new WorkspaceStore(SampleData.Create()); _pageCache.Clear(); _pageDrafts.Clear(); _presetEditors.Clear(); _templateEditorCache.Clear(); _templatePreviewActions.Clear(); _detailOriginal = null; _selected = W.Settings.SelectedItemId; Width = 1500; Height = 950; Refresh();
                // Saving the named plan from the comparison page must create exactly one snapshot,
                // and the next button must make it the baseline.
                NavigateClick(new Button { Tag = "比較" }, new RoutedEventArgs()); await WaitForRenderAsync();
                FindVisual<TextBox>(OtherPage)!.Text = "UI正式計画";
                VisualChildren<Button>(OtherPage).First(b => b.Content?.ToString() == "現在の計画を保存").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await WaitForRenderAsync();
                Audit(W.Snapshots.Count == 1 && W.Snapshots[0].Name == "UI正式計画", "比較画面からSnapshot作成");
                VisualChildren<Button>(OtherPage).First(b => b.Content?.ToString() == "正式なBaselineに指定").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await WaitForRenderAsync();
                Audit(W.BaselineSnapshotId == W.Snapshots[0].Id, "比較画面からBaseline指定");
                // A one-day shift of the first task's start date produces a difference from the
                // baseline.
                var changed = W.ScheduleItems.First(i => i.Type == ItemType.Task).Id;
                _store.Execute("比較用日程変更", w => w.ScheduleItems.Single(i => i.Id == changed).StartDate = w.ScheduleItems.Single(i => i.Id == changed).StartDate.AddDays(1));
                _detailOriginal = null; Refresh();
                ShowComparisonPage(); await WaitForRenderAsync();
                // The diff grid must start more than 285 px from the page's left edge, be wider
                // than 500 px, and list a start-change row.
                var diffGrid = FindVisual<DataGrid>(OtherPage)!;
                Audit(diffGrid.TranslatePoint(new Point(), OtherPage).X > 285 && diffGrid.ActualWidth > 500, "比較結果とSnapshot操作を別ペインに配置");
                Audit(diffGrid.Items.OfType<ScheduleDiff>().Any(d => d.Change == "開始変更"), "比較画面の差分一覧を実表示");
                CaptureWindow(Path.Combine(output, "14-comparison-diff.png"));
                // Selecting the overlay mode must give the Gantt surface a reference; the stacked
                // mode must show two surfaces.
                var comparisonMode = VisualChildren<ComboBox>(OtherPage).First(c => c.Items.Contains("重ね表示"));
                comparisonMode.SelectedItem = "重ね表示"; await WaitForRenderAsync();
                Audit(FindVisual<GanttSurface>(OtherPage)?.Reference is not null, "比較の重ね表示は旧データを描画へ渡す");
                CaptureWindow(Path.Combine(output, "15-comparison-overlay.png"));
                comparisonMode.SelectedItem = "上下比較"; await WaitForRenderAsync();
                Audit(VisualChildren<GanttSurface>(OtherPage).Count() == 2, "上下比較を同じ画面で実表示");
                NavigateClick(new Button { Tag = "テンプレート" }, new RoutedEventArgs()); await WaitForRenderAsync();
                // 高度な設定の各項目を編集し、日程画面へ移動して保持・保存・Undo/Redoを画像つきで確認する。
                var advancedTabs = FindVisual<TabControl>(OtherPage)!; advancedTabs.SelectedIndex = 1; await WaitForRenderAsync();
                var styleFields = VisualChildren<TextBox>((DependencyObject)advancedTabs.SelectedContent).ToList();
                styleFields[0].Text = "UI保存スタイル"; styleFields[1].Text = "#6B9278"; styleFields[5].Text = "15";
                Audit(HasPageDrafts, "");
                NavigateClick(new Button { Tag = "日程" }, new RoutedEventArgs());
                NavigateClick(new Button { Tag = "テンプレート" }, new RoutedEventArgs()); await WaitForRenderAsync();
                // Navigating away and back must keep the typed style name as a draft.
                Audit(VisualChildren<TextBox>((DependencyObject)advancedTabs.SelectedContent).First().Text == "UI保存スタイル", "スタイル入力を画面往復で保持");
                VisualChildren<Button>((DependencyObject)advancedTabs.SelectedContent).First(b => b.Content?.ToString() == "スタイルを保存").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); await WaitForRenderAsync();
                Audit(W.StylePresets.Any(s => s.Name == "UI保存スタイル" && s.FontSize == 15 && s.Fill == "#6B9278"), "スタイル編集の保存を正本へ反映");
                CaptureWindow(Path.Combine(output, "16-style-editor.png"));
                // After Undo and Redo, the TabControl is looked up again instead of reusing the
                // earlier reference; Undo must bring back the sample's default preset name.
                UndoClick(this, new RoutedEventArgs()); await WaitForRenderAsync();
                advancedTabs = FindVisual<TabControl>(OtherPage)!;
                Audit(VisualChildren<TextBox>((DependencyObject)advancedTabs.SelectedContent).First().Text == "Planvy標準", "スタイルUndoを編集画面へ反映");
                RedoClick(this, new RoutedEventArgs()); await WaitForRenderAsync();
                advancedTabs = FindVisual<TabControl>(OtherPage)!;
                Audit(VisualChildren<TextBox>((DependencyObject)advancedTabs.SelectedContent).First().Text == "UI保存スタイル", "スタイルRedoを編集画面へ反映");
                // The report tab is index 2; its first two fields become the stored name and
                // header through CommitPageDrafts.
                advancedTabs.SelectedIndex = 2; await WaitForRenderAsync();
                var reportFields = VisualChildren<TextBox>((DependencyObject)advancedTabs.SelectedContent).ToList();
                reportFields[0].Text = "UIレポート"; reportFields[1].Text = "社内報告"; CommitPageDrafts();
                Audit(W.ReportTemplates.Any(r => r.Name == "UIレポート" && r.Header == "社内報告"), "レポート編集を全体保存経路へ反映");
                CaptureWindow(Path.Combine(output, "17-report-editor.png"));
                // 出力設定からスライド一覧・サムネイル・PowerPointを生成する。
                _outputOptions = new ReportOptions { Title = "製品開発部 週次報告", Changes = true, Overlay = true, ProjectProgress = true, Resources = true, Risks = true };
                _outputOptions.BlockPolicies[ReportOptions.BlockKey(V.Id, "日程")] = new PaginationPolicy { PageMode = PageMode.FixedPageCount, PageCount = 3, KeepGroupsTogether = false };
                NavigateClick(new Button { Tag = "出力" }, new RoutedEventArgs()); await WaitForRenderAsync();
                // Opening the output page must produce at least seven slides and more than one
                // thumbnail canvas.
                Audit(_outputSlides.Count >= 7 && VisualChildren<ReportCanvas>(OtherPage).Count() > 1, "出力設定からスライドとサムネイルを実表示");
                CaptureWindow(Path.Combine(output, "18-output-preview.png"));
                // FindIndex returns -1 when no slide is titled 日程; the indexing two lines below
                // would then throw and the run would end as FAIL.
                _outputSlideIndex = _outputSlides.FindIndex(s => s.Title == "日程"); ShowOutputPage(); await WaitForRenderAsync();
                CaptureWindow(Path.Combine(output, "19-output-schedule.png"));
                // スライドを実描画し、タスクバー上に文字が描かれることを画素で確認する。
                var slide = _outputSlides[_outputSlideIndex]; var slideCanvas = new ReportCanvas(slide); slideCanvas.Measure(new Size(slide.Width, slide.Height)); slideCanvas.Arrange(new Rect(0, 0, slide.Width, slide.Height)); slideCanvas.UpdateLayout();
                var render = new RenderTargetBitmap((int)slide.Width, (int)slide.Height, 96, 96, PixelFormats.Pbgra32); render.Render(slideCanvas);
                var task = slide.Shapes.First(s => s.Kind == "roundRect");
                // Samples the first rounded rectangle at up to 180 px wide with 4 bytes per pixel;
                // a 240 × 20 bar gives 180 × 20 = 3600 pixels in 14400 bytes. More than five of
                // them must count as dark for the text to count as drawn.
                int sampleWidth = Math.Min(180, (int)task.Width), sampleHeight = (int)task.Height; var pixels = new byte[sampleWidth * sampleHeight * 4];
                render.CopyPixels(new Int32Rect((int)task.X, (int)task.Y, sampleWidth, sampleHeight), pixels, sampleWidth * 4, 0);
                Audit(Enumerable.Range(0, pixels.Length / 4).Count(new UiVerificationScope { pixels = pixels }.IsDarkPixel) > 5, "大きいスタイル文字もレポートのバー上へ実描画");
                // The deck is written from the same slide list used for the preview, and the file
                // must exist afterwards.
                PowerPointWriter.Write(Path.Combine(output, "verify-report.pptx"), _outputSlides);
                Audit(File.Exists(Path.Combine(output, "verify-report.pptx")), "プレビューと同じ描画データからPPTXを生成");
                // A4 landscape must survive navigation and give a slide width of 841.89 points,
                // which is 297 mm at 72 points per inch.
                VisualChildren<ComboBox>(OtherPage).First(c => c.Items.Contains("A4横")).SelectedItem = "A4横"; await WaitForRenderAsync();
                NavigateClick(new Button { Tag = "日程" }, new RoutedEventArgs()); NavigateClick(new Button { Tag = "出力" }, new RoutedEventArgs()); await WaitForRenderAsync();
                Audit(VisualChildren<ComboBox>(OtherPage).First(c => c.Items.Contains("A4横")).SelectedItem?.ToString() == "A4横" && Math.Abs(_outputSlides[0].Width - 841.89) < .001, "出力サイズを画面往復で保持し描画へ反映");
                // The resource summary grid must have one row for each member.
                NavigateClick(new Button { Tag = "サマリー" }, new RoutedEventArgs()); await WaitForRenderAsync();
                Audit(FindVisual<DataGrid>(OtherPage)!.Items.Count == W.Members.Count, "リソースサマリーの全担当者を実表示");
                CaptureWindow(Path.Combine(output, "20-resource-summary.png"));
                // Proのプロジェクト固有フィールドを実WPFの詳細編集で入力し、正本保存と.planvy経路を確認する。
                NavigateClick(new Button { Tag = "日程" }, new RoutedEventArgs()); await WaitForRenderAsync();
                var customId = W.ScheduleItems.First(i => i.Type == ItemType.Task).Id;
                Select(customId); _customFields.Add(new CustomFieldRow { Name = "顧客コード", Value = "A-123" });
                Audit(CommitDetail(silent: true) && W.ScheduleItems.Single(i => i.Id == customId).CustomFields["顧客コード"] == "A-123", "Proカスタム項目を詳細編集から保存");
                // The write and read round trip must keep the snapshot, the baseline id, the saved
                // style and the custom field.
                var roundTripPath = Path.Combine(output, "verify-round-trip.brarivo");
                WorkspaceFile.Write(roundTripPath, W);
                var roundTrip = WorkspaceFile.Read(roundTripPath);
                Audit(roundTrip.Snapshots.Count == 1 && roundTrip.BaselineSnapshotId == W.BaselineSnapshotId && roundTrip.StylePresets.Any(s => s.Name == "UI保存スタイル") && roundTrip.ScheduleItems.Single(i => i.Id == customId).CustomFields["顧客コード"] == "A-123", "サンプルのSnapshot・Baseline・検証フィールドを.planvy保存");
                // The timeline report checks share the folder and Audit.
                await VerifyTimelineReports(output, Audit);
                // 表示密度の実描画確認: クイック切替で一覧とガントの行高を同時に変更する。
                DensityQuickSelector.SelectedValue = UiDensity.Compact; await WaitForRenderAsync();
                Audit(TaskGrid.RowHeight == 27 && Gantt.RowHeight == 27 && W.Settings.UiDensity == UiDensity.Compact, "Compact表示密度の適用と行高・ガント追従");
                CaptureWindow(Path.Combine(output, "25-compact-density.png"));
                DensityQuickSelector.SelectedValue = UiDensity.Dense; await WaitForRenderAsync();
                Audit(TaskGrid.RowHeight == 22 && Gantt.RowHeight == 22 && W.Settings.UiDensity == UiDensity.Dense, "Dense表示密度の適用と行高・ガント追従");
                CaptureWindow(Path.Combine(output, "26-dense-density.png"));
                DensityQuickSelector.SelectedValue = UiDensity.Comfortable; await WaitForRenderAsync();
                Audit(TaskGrid.RowHeight == 34 && Gantt.RowHeight == 34 && W.Settings.UiDensity == UiDensity.Comfortable, "Comfortable表示密度への復帰");
                // The release audit checks share the folder and Audit.
                await RunReleaseAuditUiChecks(output, Audit);
                // WPFバインディングエラーの回帰検知。
                Audit(bindings.Messages.Count == 0, "WPFバインディングエラー0");
                log.Add("実WPFウィンドウを起動し、通常の変更経路を通したRenderTargetBitmapで撮影。");
                log.Add("実マウスのドラッグ・OS DPI変更・保存ダイアログの手動操作は未検証。");
                // Only reached when every check has passed; the application version is written
                // after PASS.
                File.WriteAllText(Path.Combine(output, "result.txt"), "PASS " + AppVersion);
            }
            catch (Exception ex) { log.Add("FAIL " + ex); log.AddRange(bindings.Messages); File.WriteAllText(Path.Combine(output, "result.txt"), "FAIL"); }
            finally { File.WriteAllLines(Path.Combine(output, "ui-verification.txt"), log); PresentationTraceSources.DataBindingSource.Listeners.Remove(bindings); Close(); Application.Current.Shutdown(); }
        }
    }
}
