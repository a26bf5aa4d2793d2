using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    internal static Button ActionButton(string text, Action action, bool primary = false)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 4, 8, 4), Style = (Style)Application.Current.FindResource(primary ? "Primary" : "Secondary") };
        button.Click += (_, _) => action();
        return button;
    }
    internal static void Field(Panel panel, string label, UIElement input)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 3), Foreground = Brush("#555555") });
        panel.Children.Add(input);
    }
    internal static TextBlock Heading(string text, double size = 18) => new() { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap };
    internal static TextBlock Note(string text) => new() { Text = text, Foreground = Brush("#6B6B6B"), Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap };
    internal static Border Card(UIElement content) => new() { Child = content, Style = (Style)Application.Current.FindResource("Card") };
    internal static T? FindVisual<T>(DependencyObject parent) where T : DependencyObject => VisualChildren<T>(parent).FirstOrDefault();

    /// <summary>Switches between the schedule page and the pages built into OtherPage (Button Tag = page name).</summary>
    void NavigateClick(object sender, RoutedEventArgs e)
    {
        if (!CommitPending()) return;
        _page = ((FrameworkElement)sender).Tag?.ToString() ?? "日程";
        SchedulePage.Visibility = _page == "日程" ? Visibility.Visible : Visibility.Collapsed;
        OtherPage.Visibility = _page == "日程" ? Visibility.Collapsed : Visibility.Visible;
        // Each page builds itself into OtherPage and keeps its own drafts (_pageCache, _pageDrafts); the templates page
        // is shown again from _pageCache while one of its editors (テンプレート/, スタイル/, レポート/) has an unsaved draft.
        switch (_page) { case "比較": ShowComparisonPage(); break; case "出力": ShowOutputPage(); break; case "テンプレート": if (_pageDrafts.Any(d => d.Key.Contains('/') && d.Value.Dirty()) && _pageCache.TryGetValue(_page, out var cached)) { OtherPage.Children.Clear(); OtherPage.Children.Add(cached); } else ShowTemplatePage(); break; case "サマリー": ShowResourcePage(); break; case "設定": ShowSettingsPage(); break; }
        Refresh();
    }
    /// <summary>Marks the quick view button (Tag = GroupAxis name or "Executive") that matches the active view.</summary>
    void UpdateModeButtons()
    {
        var current = V.Name == "役員報告" ? "Executive" : V.GroupBy1.ToString();
        foreach (var b in VisualChildren<Button>(SchedulePage).Where(b => b.Tag is string t && (t == "Executive" || Enum.TryParse<GroupAxis>(t, out _))))
            b.Background = Brush(b.Tag.ToString() == current ? "#DDE4D8" : "#F6F2E8");
    }
    void ApplyEditionUi()
    {
        var f = _license.Features;
        static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
        foreach (var b in Navigation.Children.OfType<Button>().Where(b => b.Tag?.ToString() is "比較" or "テンプレート")) b.Visibility = Show(f.IsPro);
        SaveViewButton.Visibility = FavoriteButton.Visibility = Show(f.IsAvailable(Feature.CustomViewTemplate));
        EditStyle.Visibility = Show(f.IsAvailable(Feature.CustomStylePreset));
        CustomFieldsTab.Visibility = Show(f.IsAvailable(Feature.CustomField));
        IssueViewButton.Visibility = ExecutiveViewButton.Visibility = Show(f.IsPro);
    }
    void FilterChanged(object sender, RoutedEventArgs e)
    {
        if (_refreshing || !CommitPending()) return;
        V.TargetProjects = ProjectFilter.SelectedItem is Choice<Guid> { Value: var p } && p != Guid.Empty ? [p] : [];
        V.TargetMembers = MemberFilter.SelectedItem is Choice<Guid> { Value: var m } && m != Guid.Empty ? [m] : [];
        V.Filters.ImportantOnly = ImportantFilter.IsChecked == true;
        Refresh("絞り込みを更新しました");
    }
    static ViewFilter ClearedFilters(ViewFilter filters) => new();
    void AddTreeNodes(System.Collections.ObjectModel.ObservableCollection<TreeNode> nodes, Guid? parent, HashSet<Guid> expanded, HashSet<Guid> relatedItems, HashSet<Guid> relatedProjects) =>
        new TreeBuilder { owner = this, expanded = expanded, relatedItems = relatedItems, relatedProjects = relatedProjects }.AddProjects(nodes, parent);
    /// <summary>Offers the tree's context menu entry that opens the node's detailed (action) plan, or creates one for a task.</summary>
    void UpdateDetailedPlanMenu(TreeNode node)
    {
        if (StructureTree.ContextMenu is not { } menu) return;
        var entry = menu.Items.OfType<MenuItem>().FirstOrDefault(m => m.Tag as string == "詳細計画");
        if (entry is null) { entry = new MenuItem { Tag = "詳細計画" }; entry.Click += (_, _) => Run(() => OpenDetailedPlan((TreeNode)entry.DataContext)); menu.Items.Add(entry); }
        entry.DataContext = node;
        var has = W.ActionPlans.Any(p => node.IsProject ? p.ParentProjectId == node.Id : p.ParentTaskId == node.Id);
        entry.Header = has ? "詳細計画を開く" : "詳細計画を作成";
        entry.Visibility = has || !node.IsProject && !node.IsGroup ? Visibility.Visible : Visibility.Collapsed;
    }
    void OpenDetailedPlan(TreeNode node)
    {
        if (!CommitPending()) return;
        var plan = W.ActionPlans.FirstOrDefault(p => node.IsProject ? p.ParentProjectId == node.Id : p.ParentTaskId == node.Id);
        if (plan is null) { var item = W.ScheduleItems.Single(i => i.Id == node.Id); plan = _store.AddActionPlan(item.Name, item.StartDate, item.EndDate, item); }
        ShowActionPlanPage(plan.Id);
    }
    void InitializeCustomFieldsPage()
    {
        _customFieldsGrid = new DataGrid { ItemsSource = _customFields, AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true, HeadersVisibility = DataGridHeadersVisibility.Column };
        _customFieldsGrid.Columns.Add(new DataGridTextColumn { Header = "項目名", Binding = new Binding(nameof(CustomFieldRow.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _customFieldsGrid.Columns.Add(new DataGridTextColumn { Header = "値", Binding = new Binding(nameof(CustomFieldRow.Value)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        CustomFieldsTab.Content = _customFieldsGrid;
    }
    void LoadCustomFields(ScheduleItem? item)
    {
        _customFields.Clear();
        if (item != null) foreach (var field in item.CustomFields) _customFields.Add(new CustomFieldRow { Name = field.Key, Value = field.Value });
    }
    Dictionary<string, string> ReadCustomFields()
    {
        _customFieldsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        return _customFields.Where(r => !string.IsNullOrWhiteSpace(r.Name)).ToDictionary(r => r.Name.Trim(), r => r.Value ?? "");
    }
    void ShowStatus(string message) => UpdateStatus(message);
    /// <summary>Saves to the given path, the current path, or a chosen file (always chosen for save-as).</summary>
    bool Save(bool saveAs, string? path)
    {
        // A page draft that its own save refuses is reported like any refused edit, and the save stops.
        if (!CommitPending() || !Run(CommitPageDrafts)) return false;
        if (path == null && (saveAs || _path == null))
        {
            var dialog = new SaveFileDialog { Filter = "Brarivo ワークスペース (*.brarivo)|*.brarivo", FileName = _path != null ? Path.GetFileName(_path) : W.Name + ".brarivo" };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            CaptureUiState();
            WorkspaceFile.Write(path ?? _path!, W);
            _path = path ?? _path;
            _store.MarkSaved();
            DropRecovery();
            SaveSession();
            UpdateStatus("保存しました");
            return true;
        }
        catch (Exception error) { Error(error); return false; }
    }
    /// <summary>Deletes this session's recovery file and the restored one, once their work is saved or discarded.</summary>
    void DropRecovery()
    {
        foreach (var file in new[] { _recoveryFile, _restoredRecovery }) if (file != null) File.Delete(file);
        _restoredRecovery = null;
    }
    /// <summary>The density a start or a newly opened workspace shows: the workspace's own, or the app's saved one where it keeps the default (never in test modes).</summary>
    UiDensity OpeningDensity => !_testMode && W.Settings.UiDensity == default(UiDensity) ? UiDensityService.LoadSavedDensity() : W.Settings.UiDensity;
    void NewWorkspace() => ReplaceWorkspace(new Workspace { Name = "未割り当て" }, null);
    /// <summary>Puts a workspace in place of the current one: history, caches, drafts and recovery files of the old one are dropped, and the UI takes its density.</summary>
    void ReplaceWorkspace(Workspace workspace, string? path)
    {
        _store = new WorkspaceStore(workspace);
        DropRecovery();
        _path = path;
        _pageCache.Clear(); _pageDrafts.Clear(); _presetEditors.Clear(); _templateEditorCache.Clear(); _templatePreviewActions.Clear();
        _detailOriginal = null; _selected = W.Settings.SelectedItemId; _roots?.Clear(); _uiInitialized = false;
        _page = "日程"; OtherPage.Visibility = Visibility.Collapsed; SchedulePage.Visibility = Visibility.Visible;
        _autosave.Interval = TimeSpan.FromSeconds(W.Settings.AutosaveSeconds);
        SaveSession();
        ApplyUiDensity(OpeningDensity, false);
        Refresh(path == null ? "新しいワークスペースを作成しました" : "ワークスペースを開きました");
    }
    string SessionFile => Path.Combine(_dataFolder, "session.json");
    void SaveSession()
    {
        var bounds = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, Width, Height);
        // A window that was never shown has no position (NaN); its bounds are left out (width 0).
        if (!double.IsFinite(bounds.X + bounds.Y + bounds.Width + bounds.Height)) bounds = new Rect();
        File.WriteAllText(SessionFile, JsonSerializer.Serialize(new Session { LastPath = _path, Width = bounds.Width, Height = bounds.Height, Left = bounds.Left, Top = bounds.Top, Maximized = WindowState == WindowState.Maximized }));
    }
    /// <summary>Restores the window and the last file; unsaved work left in another recovery file is taken in its place.</summary>
    void RestoreSession()
    {
        var session = File.Exists(SessionFile) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(SessionFile)) : null;
        if (session != null && session.Width > 0 && session.Height > 0) { Width = session.Width; Height = session.Height; Left = session.Left; Top = session.Top; if (session.Maximized) WindowState = WindowState.Maximized; }
        var recovery = new DirectoryInfo(_dataFolder).GetFiles("recovery-*.brarivo").Where(f => f.FullName != _recoveryFile).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        var last = session?.LastPath is { } p && File.Exists(p) ? p : null;
        Run(() =>
        {
            if (recovery != null)
            {
                ReplaceWorkspace(WorkspaceFile.Read(recovery.FullName), last);
                _store.MarkRecovered();
                _restoredRecovery = recovery.FullName;
                UpdateStatus("前回の未保存の変更を復元しました");
            }
            else if (last != null) ReplaceWorkspace(WorkspaceFile.Read(last), last);
        });
    }
    void StartAutosave()
    {
        _autosave.Interval = TimeSpan.FromSeconds(W.Settings.AutosaveSeconds);
        _autosave.Start();
    }
    /// <summary>Writes unsaved work, with the detail form and a cell still being edited, to the recovery file; the store and the editors stay as they are.</summary>
    void AutoSave()
    {
        var (live, original) = (_store, _detailOriginal);
        try
        {
            // The detail form is committed into a store over a copy; the live store and the form's snapshot are put back.
            var draft = _store = new WorkspaceStore(WorkspaceFile.Clone(live.Data));
            try { CommitDetail(silent: true); } finally { (_store, _detailOriginal) = (live, original); }
            (Guid Id, int Column, string Value)? editing = HasEditingCell() && TaskGrid.CurrentCell is { Item: GridRow { Id: Guid id }, Column: { } column } cell ? (id, TaskGrid.Columns.IndexOf(column), EditingValue(column.GetCellContent(cell.Item))) : null;
            if (!_store.IsDirty && !draft.IsDirty && editing == null) return;
            var copy = draft.Data;
            if (editing is { } e) SetCell(copy, copy.ScheduleItems.Single(i => i.Id == e.Id), e.Column, e.Value);
            WorkspaceFile.Write(_recoveryFile, copy);
            if (_restoredRecovery != null) { File.Delete(_restoredRecovery); _restoredRecovery = null; }
            _lastAutosave = DateTime.Now.ToString("HH:mm");
            UpdateStatus();
        }
        catch (Exception error) { StatusLabel.Text = "復旧用保存に失敗しました: " + error.Message; }
    }
    /// <summary>Shows the welcome notice on the first start of the trial, or the trial-ended notice once, which also offers the serial entry.</summary>
    void ShowTrialStartupNotice(Action<Window>? shown)
    {
        if (_license.TrialStartedNow)
            Dialogs.Show(this, $"Brarivo Pro Trial を開始しました。{_license.TrialEnds.LocalDateTime:yyyy/MM/dd HH:mm} まで、すべてのPro機能をお使いいただけます。", "Brarivo Pro Trial", MessageBoxButton.OK, MessageBoxImage.Information, shown);
        else if (_license.TrialExpiredNoticePending)
        {
            if (Dialogs.Show(this, "Brarivo Pro Trial は終了しました。引き続きFree版としてお使いいただけます。Pro機能は設定画面からシリアルキーを入力するとご利用いただけます。", "Brarivo Pro Trial", MessageBoxButton.OK, MessageBoxImage.Information, shown, "シリアルキーを入力") == MessageBoxResult.Yes) EnterSerial();
            _license.DismissTrialExpiredNotice();
        }
    }
}
