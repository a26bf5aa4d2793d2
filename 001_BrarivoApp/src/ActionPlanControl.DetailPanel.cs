using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brarivo.Core;

namespace Brarivo.App;

/// <summary>行動計画（<see cref="ActionPlan"/>）の閲覧・編集画面。
/// 計画自体は独立した計画で、任意で上位の大予定タスクを参照する。
/// プロジェクト画面と関係しているが、プロジェクトそのものではない。</summary>
public sealed partial class ActionPlanControl : UserControl
{
    /// <summary>サマリー領域の数値バッジ（ラベル＋値）。</summary>
    private static Border MakeSummaryBadge(string label, TextBlock valueText)
    {
        // Styles the caller's TextBlock in place (14pt bold, centred) and nests it under a small
        // 9pt label, so the caller keeps the reference and can update the value later. A WPF
        // element can have only one parent, so valueText must not already be placed in another
        // panel.
        var card = new Border { Background = Brush("#F6F3EB"), BorderBrush = Brush("#E2DDCF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(4, 6, 4, 6), Margin = new Thickness(2) };
        var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 9, Foreground = Brush("#6B7770"), HorizontalAlignment = HorizontalAlignment.Center });
        valueText.FontSize = 14;
        valueText.FontWeight = FontWeights.Bold;
        valueText.HorizontalAlignment = HorizontalAlignment.Center;
        valueText.Margin = new Thickness(0, 2, 0, 0);
        sp.Children.Add(valueText);
        card.Child = sp;
        return card;
    }

    /// <summary>
    /// Builds the detail editor once, reusing the shared edit fields (_editTitle, _editMemo and so
    /// on). A second call would try to add those same elements to new parents, which WPF rejects.
    /// </summary>
    private void BuildDetailPanel()
    {
        _detailPanel.Width = 280;
        _detailPanel.Margin = new Thickness(8, 0, 0, 0);
        _detailPanel.Style = (Style)Application.Current.FindResource("Card");
        _detailPanel.Padding = new Thickness(12);
        // The panel starts hidden; the close button hides it again and clears the selected event.
        _detailPanel.Visibility = Visibility.Collapsed;

        var dp = new DockPanel();

        // ヘッダー（閉じるボタン + タイトル）
        var headerDock = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(headerDock, Dock.Top);
        var closeBtn = new Button { Content = "✕", Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Right };
        // Clearing _selectedEvent before RefreshGrid makes the grid redraw with no event selected.
        closeBtn.Click += (_, _) => { _detailPanel.Visibility = Visibility.Collapsed; _selectedEvent = null; RefreshGrid(); };
        var headerTitle = new TextBlock { Text = "予定の詳細", FontWeight = FontWeights.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        // In a DockPanel the last child fills the leftover space, so the right-docked close button
        // is added first and the title then takes the rest of the row.
        DockPanel.SetDock(closeBtn, Dock.Right);
        headerDock.Children.Add(closeBtn);
        headerDock.Children.Add(headerTitle);
        dp.Children.Add(headerDock);

        // フッター（削除・コピー + 保存）
        var footerDock = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(footerDock, Dock.Bottom);

        var deleteBtn = new Button { Content = "\U0001F5D1 削除", Style = (Style)Application.Current.FindResource("Secondary") };
        deleteBtn.Click += (_, _) => OnDeleteEventClicked();
        var copyBtn = new Button { Content = "\U0001F4CB コピー", Style = (Style)Application.Current.FindResource("Secondary"), Margin = new Thickness(6, 0, 6, 0) };
        copyBtn.Click += (_, _) => OnCopyEventClicked();
        var saveBtn = new Button { Content = "編集を完了", Style = (Style)Application.Current.FindResource("Primary"), HorizontalAlignment = HorizontalAlignment.Right };
        saveBtn.Click += (_, _) => OnSaveEventClicked();

        var deleteCopyPanel = new StackPanel { Orientation = Orientation.Horizontal };
        deleteCopyPanel.Children.Add(deleteBtn);
        deleteCopyPanel.Children.Add(copyBtn);

        // The save button is docked right and added first, so the delete and copy buttons, added
        // last, fill the left side of the footer.
        DockPanel.SetDock(saveBtn, Dock.Right);
        footerDock.Children.Add(saveBtn);
        footerDock.Children.Add(deleteCopyPanel);
        dp.Children.Add(footerDock);

        // 本体スクロール
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var content = new StackPanel();

        content.Children.Add(new TextBlock { Text = "タイトル *", FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
        _editTitle.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(_editTitle);

        content.Children.Add(new TextBlock { Text = "種別", FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
        // The activity combo offers a fixed list of plain strings.
        _editActivity.ItemsSource = new[] { "移動", "訪問", "会議", "Web会議", "工場見学", "作業", "打合せ", "社内打合せ", "食事", "宿泊", "待機", "イベント", "その他" };
        _editActivity.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(_editActivity);

        content.Children.Add(new TextBlock { Text = "参加者", FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
        _participantsPanel.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(_participantsPanel);

        content.Children.Add(new TextBlock { Text = "開始日時", FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
        var startRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        _editStartDate.Width = 130;
        _editStartTime.Width = 100;
        _editStartTime.HorizontalAlignment = HorizontalAlignment.Right;
        // Both time combos get the same 48 half-hour choices, built by PopulateTimeChoices.
        PopulateTimeChoices(_editStartTime);
        DockPanel.SetDock(_editStartTime, Dock.Right);
        startRow.Children.Add(_editStartTime);
        startRow.Children.Add(_editStartDate);
        content.Children.Add(startRow);

        content.Children.Add(new TextBlock { Text = "終了日時", FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
        var endRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        _editEndDate.Width = 130;
        _editEndTime.Width = 100;
        _editEndTime.HorizontalAlignment = HorizontalAlignment.Right;
        PopulateTimeChoices(_editEndTime);
        DockPanel.SetDock(_editEndTime, Dock.Right);
        endRow.Children.Add(_editEndTime);
        endRow.Children.Add(_editEndDate);
        content.Children.Add(endRow);

        _editTimeFixedCheck.Content = "時刻を指定する（終日予定ではない）";
        _editTimeFixedCheck.Margin = new Thickness(0, 0, 0, 8);
        // IsEnabled changes only when the check state actually changes. Setting IsChecked to the
        // value it already has raises neither Checked nor Unchecked, so the time combos keep their
        // current state.
        _editTimeFixedCheck.Checked += (_, _) => { _editStartTime.IsEnabled = true; _editEndTime.IsEnabled = true; };
        _editTimeFixedCheck.Unchecked += (_, _) => { _editStartTime.IsEnabled = false; _editEndTime.IsEnabled = false; };
        content.Children.Add(_editTimeFixedCheck);

        content.Children.Add(new TextBlock { Text = "場所", FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 2) });
        _editLocation.Margin = new Thickness(0, 0, 0, 8);
        content.Children.Add(_editLocation);

        // メモ（文字数カウンター付き）
        var memoHeader = new DockPanel { Margin = new Thickness(0, 4, 0, 2) };
        _memoCountText.FontSize = 10;
        _memoCountText.Foreground = Brush("#7E8B83");
        _memoCountText.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(_memoCountText, Dock.Right);
        memoHeader.Children.Add(_memoCountText);
        memoHeader.Children.Add(new TextBlock { Text = "メモ", FontSize = 11, FontWeight = FontWeights.SemiBold });
        content.Children.Add(memoHeader);
        _editMemo.Height = 70;
        _editMemo.AcceptsReturn = true;
        _editMemo.TextWrapping = TextWrapping.Wrap;
        _editMemo.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _editMemo.TextChanged += (_, _) =>
        {
            // The count is Text.Length in UTF-16 units. A 12-character memo shows "12 / 500".
            _memoCountText.Text = $"{_editMemo.Text.Length} / 500";
        };
        _editMemo.Margin = new Thickness(0, 0, 0, 14);
        content.Children.Add(_editMemo);

        scroll.Content = content;
        // The scroll viewer is added to dp after the top header and bottom footer, so it fills the
        // middle and only the form scrolls while the buttons stay in view.
        dp.Children.Add(scroll);

        _detailPanel.Child = dp;
    }

    /// <summary>
    /// Produces 48 entries from 00:00 to 23:30 in 30-minute steps. D2 pads the hour, so hour 9
    /// gives "09:00" and "09:30".
    /// </summary>
    private static void PopulateTimeChoices(ComboBox combo)
    {
        var items = new List<string>();
        for (int h = 0; h < 24; h++)
        {
            items.Add($"{h:D2}:00");
            items.Add($"{h:D2}:30");
        }
        combo.ItemsSource = items;
    }

    /// <summary>
    /// Opens a specific plan; Refresh instead reloads using the stored active id.
    /// </summary>
    public void SelectPlan(Guid planId)
    {
        LoadPlan(planId);
    }

    public void Refresh()
    {
        LoadPlan();
    }

    /// <summary>
    /// _loading is raised so that changing the selector's ItemsSource and SelectedItem does not run
    /// PlanSelector_SelectionChanged while loading. The finally block lowers it again even if
    /// loading throws.
    /// </summary>
    public void LoadPlan(Guid? planId = null)
    {
        _loading = true;
        try
        {
            var plans = W.ActionPlans.ToList();
            _planSelector.ItemsSource = plans;
            // The plan is chosen in order: the requested id, then Settings.ActiveActionPlanId,
            // then the first plan, and finally null when there are none. For example, a stale
            // saved id with two plans falls back to the first of the two.
            _plan = plans.FirstOrDefault(p => p.Id == (planId ?? W.Settings.ActiveActionPlanId))
                ?? plans.FirstOrDefault();
            if (_plan != null)
            {
                // The resolved plan id is written back, so a fallback choice becomes the new
                // active plan.
                W.Settings.ActiveActionPlanId = _plan.Id;
                _planSelector.SelectedItem = _plan;
            }

            // 参加者フィルタの選択肢は「全員」＋全メンバー
            var filterOptions = new List<Choice<Guid?>> { new(null, "すべての参加者") };
            foreach (var m in W.Members)
                filterOptions.Add(new Choice<Guid?>(m.Id, m.Name));
            _participantFilterCombo.ItemsSource = filterOptions;
            _participantFilterCombo.SelectedIndex = 0;
            _filterParticipant = null;
            // After undo or redo the open event may be gone; saving it would fail in the store.
            if (_selectedEvent != null && W.ActionEvents.All(e => e.Id != _selectedEvent.Id)) { _selectedEvent = null; _detailPanel.Visibility = Visibility.Collapsed; }

            // 保存済みの表示モードを反映（初期値は統合表示）
            SetViewMode(W.Settings.ActionPlanViewMode ?? "Merged");

            RefreshBreadcrumb();
            RefreshGrid();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>表示モードを切り替え、トグルの見た目・設定を更新して再描画する。</summary>
    private void SetViewMode(string mode)
    {
        // Only "Individual" and "Merged" are compared here. Any other string leaves both toggles
        // unchecked and transparent, but is still stored in _viewMode and Settings.
        _viewMode = mode;
        W.Settings.ActionPlanViewMode = mode;
        _individualViewToggle.IsChecked = mode == "Individual";
        _mergeViewToggle.IsChecked = mode == "Merged";

        _individualViewToggle.Background = mode == "Individual" ? Brush("#4E8D91") : Brushes.Transparent;
        _individualViewToggle.Foreground = mode == "Individual" ? Brushes.White : Brush("#233444");
        _mergeViewToggle.Background = mode == "Merged" ? Brush("#4E8D91") : Brushes.Transparent;
        _mergeViewToggle.Foreground = mode == "Merged" ? Brushes.White : Brush("#233444");
        RefreshGrid();
    }

    /// <summary>「上位プロジェクト」パンくず・関連プロジェクト表示・各種Visibilityを更新する。
    /// 上位タスクが設定されていないか、設定されたタスクが見つからない場合は
    /// 「独立した行動計画」扱いにする。</summary>
    private void RefreshBreadcrumb()
    {
        // A null _plan and a plan without ParentTaskId both fail this pattern, as does a parent id
        // with no matching ScheduleItem. All three cases fall through to the standalone texts.
        if (_plan?.ParentTaskId is Guid parentTaskId)
        {
            var task = W.ScheduleItems.FirstOrDefault(i => i.Id == parentTaskId);
            if (task != null)
            {
                var project = W.Projects.FirstOrDefault(p => p.Id == _plan.ParentProjectId);
                // With project "A" and task "B" this shows "← A / B". If ParentProjectId matches
                // no project, the prefix is dropped, leaving "← B", and the project label shows
                // 未設定.
                _breadcrumbText.Text = "← " + (project != null ? project.Name + " / " : "") + task.Name;
                _parentProjectText.Text = "関連プロジェクト: " + (project?.Name ?? "未設定");
                _breadcrumbButton.Visibility = Visibility.Visible;
                _openParentProjectButton.Visibility = Visibility.Visible;
                return;
            }
        }
        _breadcrumbText.Text = "独立した行動計画（上位タスクなし）";
        _parentProjectText.Text = "上位プロジェクト連携なし";
        _breadcrumbButton.Visibility = Visibility.Collapsed;
        _openParentProjectButton.Visibility = Visibility.Collapsed;
    }

    private void PlanSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the selection changes LoadPlan makes itself, so settings and the grid are updated
        // only by user picks.
        if (_loading) return;
        if (_planSelector.SelectedItem is ActionPlan selected)
        {
            _plan = selected;
            W.Settings.ActiveActionPlanId = selected.Id;
            RefreshBreadcrumb();
            RefreshGrid();
        }
    }

    /// <summary>
    /// Moves both ends of the plan by the same number of days, so its length stays the same; a
    /// negative value moves it earlier. Both dates are changed inside one _store.Execute call
    /// labelled 期間移動, and the grid is redrawn afterwards.
    /// </summary>
    private void ShiftWeek(int days)
    {
        if (_plan == null) return;
        _initialScrolled = false;
        _store.Execute("期間移動", _ =>
        {
            _plan.StartDate = _plan.StartDate.AddDays(days);
            _plan.EndDate = _plan.EndDate.AddDays(days);
        });
        RefreshGrid();
    }

    private void JumpToThisWeek()
    {
        if (_plan == null) return;
        _initialScrolled = false;
        // Counts the days back to the most recent week-start day. Adding 7 keeps the sum
        // non-negative before % 7. With today Wednesday (3) and a Monday (1) start, (7+3-1)%7 = 2.
        // With today Sunday (0), (7+0-1)%7 = 6, which also lands on Monday.
        var offset = (7 + (int)DateTime.Today.DayOfWeek - (int)_plan.WeekStartDay) % 7;
        var start = DateTime.Today.AddDays(-offset);
        // Keeps the plan's current span in whole days, truncating any partial day, with a minimum
        // of 1. A plan from the 1st to the 7th keeps its 6-day span, starting from the computed
        // week start.
        var length = Math.Max(1, (_plan.EndDate - _plan.StartDate).Days);
        _store.Execute("今週へ移動", _ =>
        {
            _plan.StartDate = start;
            _plan.EndDate = start.AddDays(length);
        });
        RefreshGrid();
    }
}
