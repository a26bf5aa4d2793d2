/*
 * Startup and wiring for the main window. The constructor picks a data folder, which is isolated
 * when any verification or automation flag is passed. It builds the license service and a store
 * seeded with sample data, then hooks timers, window, chart and keyboard events. Loaded either
 * runs an automation state, or restores the session and autosave and then, in test mode,
 * dispatches to one verification routine. Helpers here read command-line arguments, route
 * exceptions to the status bar or a dialog, keep the title and dirty label current, and copy tree,
 * selection and column widths into settings.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Brarivo.Core;
using Path = System.IO.Path;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs the Free-edition self-check in a fixed order, stopping at the first failed check. The
    /// log and a PASS or FAIL result file go to the --output folder (or the temp folder). The
    /// finally block always closes the window and shuts the application down, whatever the outcome.
    /// </summary>
    void RunFreeUiVerification()
    {
        var output = GetArg("--output") ?? System.IO.Path.GetTempPath();
        // Check throws on a false condition, so only passed checks are logged as PASS, and the
        // catch block adds the failure.
        var log = new List<string>(); void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); log.Add("PASS " + message); }
        try
        {
            Check(_license.Features.State == LicenseState.Free, "初回起動はFree");
            Check(!_license.Features.IsAvailable(Feature.CustomViewTemplate) && _license.Features.IsAvailable(Feature.PdfExport), "機能表のFree境界");
            Check(Navigation.Children.OfType<Button>().Where(b => b.Tag?.ToString() is "比較" or "テンプレート").All(b => b.Visibility == Visibility.Collapsed), "Proナビゲーションを非表示");
            Check(SaveViewButton.Visibility == Visibility.Collapsed && EditStyle.Visibility == Visibility.Collapsed && CustomFieldsTab.Visibility == Visibility.Collapsed && IssueViewButton.Visibility == Visibility.Collapsed && ExecutiveViewButton.Visibility == Visibility.Collapsed, "Pro専用の表示・スタイル・項目を非表示");
            // Switches to the output page by hand, setting _page and the page visibilities before
            // ShowOutputPage. UpdateLayout forces the layout to finish so the capture shows the
            // finished page.
            _page = "出力"; SchedulePage.Visibility = Visibility.Collapsed; OtherPage.Visibility = Visibility.Visible; ShowOutputPage(); UpdateLayout();
            CaptureWindow(System.IO.Path.Combine(output, "free-output.png"));
            var labels = VisualChildren<Button>(OtherPage).Select(b => b.Content?.ToString()).ToList();
            Check(labels.Contains("PDFを保存") && labels.Contains("PNGを保存") && !labels.Any(x => x?.Contains("PowerPoint") == true), "Free出力画面はPDF/PNGのみ");
            // Works on clones, so clearing the style presets and snapshot for this export leaves
            // the live workspace unchanged.
            var freeWorkspace = WorkspaceFile.Clone(W); var freeView = WorkspaceFile.Clone(V); freeView.StylePresetId = null; freeView.ShowSnapshot = false;
            foreach (var item in freeWorkspace.ScheduleItems) item.StylePresetId = null;
            var freeExport = ReportEngine.Build(freeWorkspace, freeView, new() { Name = "Planvy標準", SlideSize = "A4横" }, new() { Title = "Free検証", Summary = false, Schedule = true, Milestones = false });
            var pdf = System.IO.Path.Combine(output, "free-schedule.pdf"); var png = System.IO.Path.Combine(output, "free-schedule.png");
            RasterReportWriter.WritePdf(pdf, freeExport); var pages = RasterReportWriter.WritePng(png, freeExport);
            // The PDF check compares the first eight characters of the file read as text with the
            // PDF 1.4 header. The PNG check needs one existing file per report page.
            Check(File.ReadAllText(pdf)[..8] == "%PDF-1.4", "PDF出力"); Check(pages.Count == freeExport.Count && pages.All(File.Exists), "PNG全ページ出力");
            // Adds unknown extra JSON at workspace and item level plus a custom field, edits the
            // item through a separate store, and writes the file. Reading it back must return
            // every extra alongside the edited name.
            var proData = WorkspaceFile.Clone(W); proData.Extra["proFutureData"] = JsonDocument.Parse("{\"token\":\"keep\"}").RootElement.Clone();
            proData.ScheduleItems[0].Extra["customField"] = JsonDocument.Parse("[1,2,3]").RootElement.Clone(); proData.ScheduleItems[0].CustomFields["顧客コード"] = "A-123";
            var edit = new WorkspaceStore(proData); var edited = WorkspaceFile.Clone(proData.ScheduleItems[0]); edited.Name += "（Freeで編集）"; edit.UpdateItem(edited);
            var editedFile = System.IO.Path.Combine(output, "free-preserve.brarivo"); WorkspaceFile.Write(editedFile, edit.Data);
            var preserved = WorkspaceFile.Read(editedFile); Check(preserved.Extra["proFutureData"].GetProperty("token").GetString() == "keep" && preserved.ScheduleItems[0].Extra["customField"].GetArrayLength() == 3 && preserved.ScheduleItems[0].CustomFields["顧客コード"] == "A-123" && preserved.ScheduleItems[0].Name.EndsWith("（Freeで編集）"), "Pro拡張データをFree編集・再保存で保持");
            _page = "設定"; ShowSettingsPage(); UpdateLayout(); Check(VisualChildren<Button>(OtherPage).Any(b => b.Content?.ToString() == "シリアルキーを入力") && File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "Brarivo Proについて.md")), "Free設定から認証と同梱Pro案内へ到達");
            UpdateLayout(); CaptureWindow(System.IO.Path.Combine(output, "free-settings.png"));
            File.WriteAllLines(System.IO.Path.Combine(output, "free-ui-verification.txt"), log);
            File.WriteAllText(System.IO.Path.Combine(output, "free-result.txt"), "PASS " + AppVersion);
        }
        catch (Exception error)
        {
            // The exception's full text, not just its message, is logged.
            log.Add("FAIL " + error);
            File.WriteAllLines(System.IO.Path.Combine(output, "free-ui-verification.txt"), log);
            File.WriteAllText(System.IO.Path.Combine(output, "free-result.txt"), "FAIL");
        }
        finally { Close(); Application.Current.Shutdown(); }
    }

    /// <summary>
    /// W and V are shorthands for the store's workspace and its active view template, and are read
    /// on each access.
    /// </summary>
    public WorkspaceStore Store => _store;
    internal Workspace W => _store.Data;
    internal ViewTemplate V => W.Settings.ActiveView;
    bool HasPageDrafts => _pageDrafts.Values.Any(d => d.Dirty());
    void CommitPageDrafts()
    {
        // Loops over a copied list, so a Save that alters _pageDrafts cannot disturb the
        // enumeration. Only dirty drafts are saved.
        foreach (var draft in _pageDrafts.Values.ToList()) if (draft.Dirty()) draft.Save();
    }
    /// <summary>
    /// Drops build metadata after '+', so "1.4.0+abc" becomes "1.4.0".
    /// </summary>
    public string AppVersion => typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    public MainWindow(string[] args)
    {
        _args = args;
        // Any one of these flags puts the window in test mode. This changes the data folder,
        // suppresses dialogs and makes Error throw.
        _testMode = args.Contains("--verify-reopen") || args.Contains("--verify-ui") || args.Contains("--verify-free-ui") || args.Contains("--verify-trial-ui") || args.Contains("--verify-expired-ui") || args.Contains("--verify-activation") || args.Contains("--automation-state");
        var isolatedFolder = args.Contains("--verify-trial-ui") ? "isolated-trial-state" : args.Contains("--verify-expired-ui") ? "isolated-expired-state" : "isolated-state";
        _dataFolder = _testMode ? Path.Combine(GetArg("--output") ?? Path.GetTempPath(), isolatedFolder) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brarivo");
        Directory.CreateDirectory(_dataFolder);
        // For the expired check, a service with a clock 15 days back is created on the isolated
        // folder and discarded before the kept service is built on that same folder.
        if (args.Contains("--verify-expired-ui")) _ = new LicenseService(_dataFolder, () => DateTimeOffset.UtcNow.AddDays(-15));
        _license = new LicenseService(_testMode ? _dataFolder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValreTia", "Brarivo"), null);
        if ((args.Contains("--verify-ui") || args.Contains("--automation-state")) && _license.Features.IsPro) _license.Features.SetState(LicenseState.Pro);
        if (args.Contains("--verify-free-ui")) _license.Features.SetState(LicenseState.Free);
        // A failed activation throws from the constructor, so the window is never shown.
        if (args.Contains("--verify-activation") && !_license.Activate(GetArg("--serial") ?? "")) throw new InvalidOperationException("検証用シリアルを認証できません。");
        // The GUID in "N" form (32 hex digits) gives each run its own recovery file.
        _recoveryFile = Path.Combine(_dataFolder, "recovery-" + Guid.NewGuid().ToString("N") + ".brarivo");
        // Starts from sample data. The saved session is restored later, in Loaded, outside test
        // mode.
        _store = new WorkspaceStore(SampleData.Create(null));
        _selected = W.Settings.SelectedItemId;
        // Controls such as VersionLabel exist only after InitializeComponent, so the steps after
        // it depend on this order.
        InitializeComponent();
        VersionLabel.Text = AppVersion;
        InitializeCustomFieldsPage();
        ApplyEditionUi();
        _timelineClock.Tick += (_, _) =>
        {
            // If pending edits cannot be committed, _timelineDate stays old and the next tick
            // tries again.
            if (_timelineDate == DateTime.Today || !CommitPending()) return;
            _timelineDate = DateTime.Today;
            Refresh("日付の進行に合わせて時間軸を更新しました", null);
        };
        _timelineClock.Start();
        Closed += (_, _) => _timelineClock.Stop();
        // Closing commits pending edits and asks about unsaved work as 新規 and 開く do (test modes do not ask);
        // the session is saved while the window still has its bounds (RestoreBounds is empty once closed).
        Closing += (_, e) => { if (!_testMode) { if (!CommitPending()) { e.Cancel = true; return; } var answer = AskSave(); _closeDiscards = answer == MessageBoxResult.No; e.Cancel = answer == MessageBoxResult.Cancel || answer == MessageBoxResult.Yes && !Save(false, null); } if (!e.Cancel) SaveSession(); };
        // Unsaved work stays in the recovery file for the next start; a clean or discarded close leaves none.
        Closed += (_, _) => { _autosave.Stop(); if (_store.IsDirty && !_closeDiscards) AutoSave(); else DropRecovery(); };
        BindChoices(EditType, Types); BindChoices(EditStatus, Statuses); BindChoices(ScaleSelector, Scales); BindChoices(DensityQuickSelector, Densities);
        // Only bound columns get exception validation, so a conversion error marks the cell
        // instead of being lost.
        foreach (var column in TaskGrid.Columns)
            if (column is DataGridBoundColumn { Binding: Binding binding }) { binding.ValidatesOnExceptions = true; binding.NotifyOnValidationError = true; }
        Gantt.EnableContinuousCalendar = true;
        GanttScroll.PreviewMouseWheel += (s, e) =>
        {
            // Shift plus the wheel scrolls sideways 120 units per event, against the sign of
            // Delta, and never below offset 0.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                var step = e.Delta > 0 ? -120 : 120;
                GanttScroll.ScrollToHorizontalOffset(Math.Max(0, GanttScroll.HorizontalOffset + step));
                e.Handled = true;
            }
        };
        Gantt.SelectItem += id => { if (CommitPending()) Select(id); };
        // Wrapped in Run, so a failed update (including Single finding no item) goes to Error. The
        // date change is made on a clone passed to UpdateItem, not on the live item.
        Gantt.ChangeDates += (id, start, end) => Run(() =>
        {
            if (!CommitPending()) return;
            var item = WorkspaceFile.Clone(W.ScheduleItems.Single(i => i.Id == id));
            item.StartDate = start; item.EndDate = end;
            _store.UpdateItem(item);
            Refresh("ガントの日程を更新しました", id);
        });
        _autosave.Tick += (_, _) => AutoSave();
        // One-shot timer: it starts an in-place rename only if the pressed node is still selected,
        // the tree has focus, no rename is open, and pending edits commit.
        _renameTimer.Tick += (_, _) =>
        {
            _renameTimer.Stop();
            if (_pressedNode != null && _pressedNode.IsSelected && StructureTree.IsKeyboardFocusWithin && !_pressedNode.IsEditing && CommitPending()) { _pressedNode.EditName = _pressedNode.Name; _pressedNode.IsEditing = true; }
        };
        // Debounced search: each text change restarts the timer, so filtering runs once typing
        // pauses. Changes made during a refresh are ignored.
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            if (_refreshing || !CommitPending()) return;
            V.Filters.Search = SearchBox.Text;
            RefreshRows();
            UpdateStatus("検索結果を更新しました");
        };
        SearchBox.TextChanged += (_, _) => { if (!_refreshing) { _searchTimer.Stop(); _searchTimer.Start(); } };
        // Needs exactly Control, so Ctrl+Shift+Z does not trigger undo.
        KeyDown += (_, e) => { if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.Z or Key.Y) { e.Handled = true; if (e.Key == Key.Z) UndoClick(this, e); else RedoClick(this, e); } };
        // The automation path waits for idle, runs, and returns before any session restore,
        // autosave or verification.
        Loaded += async (_, _) =>
        {
            var automationState = GetArg("--automation-state");
            if (automationState != null)
            {
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                await RunAutomationAsync(automationState);
                return;
            }
            if (!_testMode) RestoreSession();
            ApplyUiDensity(OpeningDensity, false);
            Refresh(_restoredRecovery != null ? StatusLabel.Text : "ワークスペースを開きました", null);
            StartAutosave();
            if (_args.Contains("--verify-reopen")) { RunWorkspaceReopenVerification(); return; }
            if (!_testMode) ShowTrialStartupNotice(null);
            if (_testMode)
            {
                // Waiting for ApplicationIdle lets layout and rendering settle before checks
                // inspect or capture the UI.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                if (_args.Contains("--verify-free-ui")) RunFreeUiVerification();
                else if (_args.Contains("--verify-trial-ui")) RunTrialUiVerification();
                else if (_args.Contains("--verify-expired-ui")) RunExpiredUiVerification();
                else await RunUiVerification();
            }
        };
        // Skipped before load and during a refresh. Otherwise the detail row height is recomputed
        // from density and window height, and the chart is redrawn.
        SizeChanged += (_, _) =>
        {
            if (IsLoaded && !_refreshing)
            {
                DetailRow.Height = new GridLength(UiDensityService.GetDetailRowHeight(W.Settings.UiDensity, ActualHeight));
                DrawGantt();
            }
        };
    }

    /// <summary>
    /// Returns the argument after the flag. For ["--output","D:\\out"] that is "D:\\out". It
    /// returns null if the flag is absent or is the last argument.
    /// </summary>
    string? GetArg(string name)
    {
        var index = Array.IndexOf(_args, name);
        return index < 0 || index + 1 >= _args.Length ? null : _args[index + 1];
    }

    /// <summary>
    /// Each choice shows its Name, and SelectedValue maps to its Value.
    /// </summary>
    static void BindChoices<T>(ComboBox combo, IEnumerable<Choice<T>> choices)
    {
        combo.ItemsSource = choices; combo.DisplayMemberPath = "Name"; combo.SelectedValuePath = "Value";
    }

    /// <summary>
    /// Returns false after Error has handled the exception, so callers can stop further steps.
    /// </summary>
    internal bool Run(Action action)
    {
        try { action(); return true; }
        catch (Exception error) { Error(error); return false; }
    }

    /// <summary>
    /// Outside test mode the user sees a warning dialog. In test mode the error is rethrown, so a
    /// verification run fails instead of waiting on a dialog.
    /// </summary>
    void Error(Exception e)
    {
        StatusLabel.Text = "操作を完了できません: " + e.Message;
        if (!_testMode) { Dialogs.Show(this, e.Message, "Brarivo — 入力・保存先を確認", MessageBoxButton.OK, MessageBoxImage.Warning, null); return; }
        throw new InvalidOperationException(StatusLabel.Text, e);
    }

    /// <summary>
    /// A null message keeps the current status text. Unsaved page drafts count as dirty as well as
    /// store changes, for example "Brarivo Pro — Plan * — 1.4.0".
    /// </summary>
    internal void UpdateStatus(string? message = null)
    {
        if (message != null) StatusLabel.Text = message;
        var dirty = _store.IsDirty || HasPageDrafts;
        var edition = _license.Features.State switch { LicenseState.Trial => " Pro Trial", LicenseState.Pro => " Pro", _ => " Free" };
        Title = $"Brarivo{edition} — {W.Name}{(dirty ? " *" : "")} — {AppVersion}";
        // Composed from three parts: the save state, the last autosave time if any, and the file
        // name once the workspace has a path.
        DirtyLabel.Text = (_path == null ? "新規・未保存" : dirty ? "未保存の変更あり" : "保存済み") + (_lastAutosave != null ? "  · 復旧用保存 " + _lastAutosave : "") + (_path == null ? "" : "  · " + Path.GetFileName(_path));
        UndoButton.IsEnabled = _store.CanUndo; RedoButton.IsEnabled = _store.CanRedo;
        UndoButton.ToolTip = "元に戻す " + _store.UndoLabel + " (Ctrl+Z)";
        RedoButton.ToolTip = "やり直す " + _store.RedoLabel + " (Ctrl+Y)";
    }

    IEnumerable<TreeNode> AllNodes() => Flatten(_roots);
    /// <summary>The node of the item that the grid, the chart and the detail form show; with no item selected (a project), the tree's own selection.</summary>
    TreeNode? ShownNode => _selected is Guid id ? AllNodes().FirstOrDefault(n => n.Id == id) : StructureTree.SelectedItem as TreeNode;

    /// <summary>
    /// Does nothing until the UI is initialized. Tree expansion and selection are kept only when
    /// the tree has nodes or an item is selected, so an empty tree does not wipe saved values.
    /// </summary>
    void CaptureUiState()
    {
        if (!_uiInitialized) return;
        if (_roots.Count > 0) W.Settings.ExpandedTreeIds = AllNodes().Where(n => n.IsExpanded).Select(n => n.Id).ToList();
        if (_roots.Count > 0 || _selected.HasValue) W.Settings.SelectedItemId = _selected;
        // Widths are stored unscaled, so 150 at a column scale of 1.5 is saved as 100. Columns
        // with zero actual width keep their old value.
        for (var i = 0; i < ColumnKeys.Length; i++)
            if (TaskGrid.Columns[i].ActualWidth > 0) W.Settings.ColumnWidths[ColumnKeys[i]] = TaskGrid.Columns[i].ActualWidth / _columnScale;
    }
}
