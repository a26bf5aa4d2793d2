/*
 * Builds the whole action plan screen in code as one WPF element tree, which is assigned to
 * Content at the end. The root grid has an auto-height header row and a star-sized body row. The
 * header holds back navigation, period and scroll buttons, the plan selector, two filters, a view
 * toggle, a page-break checkbox and action buttons, each wired to handlers elsewhere in this
 * partial class. The body places the Gantt area (corner cell, name header, time ruler, main
 * canvas) above a splitter and the event list with summary, and puts the detail panel on the
 * right. The main grid's scroll viewer drives the header and ruler offsets so the three panes stay
 * aligned, and the filter handlers update fields and call RefreshGrid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Brarivo.App;

public sealed partial class ActionPlanControl : UserControl
{
    /// <summary>
    /// Configures field controls that already exist rather than creating them, so those fields must
    /// hold instances before this runs. Every handler is attached with +=, so each call adds
    /// another subscription.
    /// </summary>
    private void BuildUi()
    {
        var root = new Grid { Background = Brush("#F2EEE4") };
        // Row 0 sizes to the header's content and row 1 takes all remaining height. headerBorder
        // gets no Grid.SetRow, so it lands in row 0 by default.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // ------------------------------------------------------------------
        // ヘッダー帯：上段はパンくず＋戻る導線、下段は期間操作＋表示切替＋アクション
        // ------------------------------------------------------------------
        var headerBand = new StackPanel
        {
            Background = Brush("#FCFAF5"),
            Margin = new Thickness(0, 0, 0, 1),
        };
        // A bottom-only 1px border draws the dividing line between the header and the body.
        var headerBorder = new Border
        {
            Child = headerBand,
            BorderBrush = Brush("#E0DCD0"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 8, 14, 8),
        };

        // Neither child gets a Dock value, so the button docks left by default and the text, as
        // the last child, fills the remaining width.
        var topDock = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        _breadcrumbButton.Content = "← プロジェクトへ戻る";
        _breadcrumbButton.Style = (Style)Application.Current.FindResource("Secondary");
        _breadcrumbButton.Padding = new Thickness(10, 4, 10, 4);
        // This is the same target as _openParentProjectButton in the summary card, so both links
        // lead back to the parent project.
        _breadcrumbButton.Click += (_, _) => OnReturnToParentClicked();
        _breadcrumbText.FontSize = 13;
        _breadcrumbText.FontWeight = FontWeights.SemiBold;
        _breadcrumbText.Foreground = Brush("#2E6D70");
        _breadcrumbText.VerticalAlignment = VerticalAlignment.Center;
        _breadcrumbText.Margin = new Thickness(12, 0, 0, 0);

        topDock.Children.Add(_breadcrumbButton);
        topDock.Children.Add(_breadcrumbText);
        headerBand.Children.Add(topDock);

        var innerDock = new DockPanel();

        var periodPanel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };

        var prevBtn = new Button { Content = "＜ 期間前週", Height = 28, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 4, 0), ToolTip = "計画自体の期間を前週へ変更" };
        // ShiftWeek moves the plan's own period by whole weeks, while the three scroll buttons
        // below only move the visible part of the grid.
        prevBtn.Click += (_, _) => ShiftWeek(-7);
        var nextBtn = new Button { Content = "期間翌週 ＞", Height = 28, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 8, 0), ToolTip = "計画自体の期間を翌週へ変更" };
        nextBtn.Click += (_, _) => ShiftWeek(7);

        var scrollPrevBtn = new Button { Content = "◀ 前の日程", Height = 28, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 4, 0), ToolTip = "日程表を前へ横スクロール（前週・過去日程）" };
        // Steps back two day columns and clamps at zero. With _colWidth 140 and offset 200, the
        // result is Max(0, 200 - 280) = 0, which is the left edge.
        scrollPrevBtn.Click += (_, _) => _gridScroll.ScrollToHorizontalOffset(Math.Max(0, _gridScroll.HorizontalOffset - _colWidth * 2));

        var planStartScrollBtn = new Button { Content = "計画開始日", Height = 28, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 4, 0), ToolTip = "計画の開始日位置へスクロール" };
        // The plan's first day starts after BufferBeforeDays leading columns, so its offset is
        // that count times the column width. For example, 7 × 140 = 980.
        planStartScrollBtn.Click += (_, _) => _gridScroll.ScrollToHorizontalOffset(BufferBeforeDays * _colWidth);

        var scrollNextBtn = new Button { Content = "次の日程 ▶", Height = 28, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 10, 0), ToolTip = "日程表を次へ横スクロール（翌週・未来日程）" };
        // No upper clamp is applied here; the ScrollViewer itself keeps the offset within its
        // scrollable extent.
        scrollNextBtn.Click += (_, _) => _gridScroll.ScrollToHorizontalOffset(_gridScroll.HorizontalOffset + _colWidth * 2);

        periodPanel.Children.Add(scrollPrevBtn);
        periodPanel.Children.Add(planStartScrollBtn);
        periodPanel.Children.Add(scrollNextBtn);
        periodPanel.Children.Add(prevBtn);
        periodPanel.Children.Add(nextBtn);

        _periodLabel.FontWeight = FontWeights.Bold;
        _periodLabel.FontSize = 13;
        _periodLabel.VerticalAlignment = VerticalAlignment.Center;
        _periodLabel.Margin = new Thickness(0, 0, 12, 0);

        periodPanel.Children.Add(_periodLabel);

        _planSelector.Width = 160;
        _planSelector.Height = 28;
        // Items put into the selector must expose a Title property, or the dropdown shows no text
        // for them.
        _planSelector.DisplayMemberPath = "Title";
        _planSelector.SelectionChanged += PlanSelector_SelectionChanged;
        _planSelector.Margin = new Thickness(0, 0, 8, 0);

        periodPanel.Children.Add(_planSelector);

        _participantFilterCombo.Width = 130;
        _participantFilterCombo.Height = 28;
        _participantFilterCombo.DisplayMemberPath = "Name";
        _participantFilterCombo.SelectionChanged += (_, _) =>
        {
            // While _loading is set, selection changes come from code filling the combos.
            // Returning early keeps those changes from overwriting the filter field and refreshing
            // the grid midway.
            if (_loading) return;
            // The filter field changes only when the selected item is a Choice<Guid?>. In every
            // other case the previous value is kept, but the grid is still refreshed.
            if (_participantFilterCombo.SelectedItem is Choice<Guid?> c) _filterParticipant = c.Value;
            RefreshGrid();
        };
        _participantFilterCombo.Margin = new Thickness(0, 0, 8, 0);

        periodPanel.Children.Add(_participantFilterCombo);

        _activityFilterCombo.Width = 100;
        _activityFilterCombo.Height = 28;
        // The first entry doubles as the initial selection and as the value stored when nothing is
        // selected.
        _activityFilterCombo.ItemsSource = new[] { "すべて", "移動", "訪問", "会議", "工場見学", "作業", "打合せ", "食事", "宿泊", "その他" };
        _activityFilterCombo.SelectedItem = "すべて";
        _activityFilterCombo.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // A null selection falls back to the first entry's text rather than storing null.
            _filterActivity = _activityFilterCombo.SelectedItem?.ToString() ?? "すべて";
            RefreshGrid();
        };
        _activityFilterCombo.Margin = new Thickness(0, 0, 12, 0);

        periodPanel.Children.Add(_activityFilterCombo);

        var viewModePanel = new Border { Background = Brush("#EAE6DA"), CornerRadius = new CornerRadius(4), Padding = new Thickness(2), Margin = new Thickness(0, 0, 12, 0) };
        var viewModeStack = new StackPanel { Orientation = Orientation.Horizontal };
        _individualViewToggle.Content = "個人別";
        _individualViewToggle.Height = 24;
        _individualViewToggle.Padding = new Thickness(8, 0, 8, 0);
        // The view modes are passed as string keys, so these must match what SetViewMode expects.
        _individualViewToggle.Click += (_, _) => SetViewMode("Individual");
        _mergeViewToggle.Content = "マージ表示";
        _mergeViewToggle.Height = 24;
        _mergeViewToggle.Padding = new Thickness(8, 0, 8, 0);
        _mergeViewToggle.Click += (_, _) => SetViewMode("Merged");
        viewModeStack.Children.Add(_individualViewToggle);
        viewModeStack.Children.Add(_mergeViewToggle);
        viewModePanel.Child = viewModeStack;

        periodPanel.Children.Add(viewModePanel);

        _pageBreakCheck.Content = "出力区切り";
        // The checkbox starts from the current field value, and the Click handler copies it back.
        // IsChecked is bool?, so == true turns the indeterminate null state into false.
        _pageBreakCheck.IsChecked = _showPageBreaks;
        _pageBreakCheck.VerticalAlignment = VerticalAlignment.Center;
        _pageBreakCheck.Margin = new Thickness(0, 0, 12, 0);
        _pageBreakCheck.Click += (_, _) =>
        {
            _showPageBreaks = _pageBreakCheck.IsChecked == true;
            RefreshGrid();
        };

        periodPanel.Children.Add(_pageBreakCheck);

        // This panel is added to innerDock before periodPanel, so periodPanel, as the last child,
        // fills the remaining width and its WrapPanel can wrap onto more lines.
        var actionPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        var laneMembersButton = new Button { Content = "👥 メンバー", Height = 28, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(4, 0, 4, 0), ToolTip = "計画全体の基本メンバー・レーン設定" };
        laneMembersButton.Click += (_, _) => OpenLaneMembersDialog();

        var settingsButton = new Button { Content = "⚙ 設定", Height = 28, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(4, 0, 4, 0) };
        settingsButton.Click += (_, _) => OpenSettingsDialog();

        var exportButton = new Button { Content = "⇧ 出力", Height = 28, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(4, 0, 4, 0) };
        exportButton.Click += (_, _) => OnExportClicked();

        var newEventButton = new Button { Content = "＋ 新規予定", Height = 28, Style = (Style)Application.Current.FindResource("Primary"), Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(4, 0, 0, 0) };
        newEventButton.Click += (_, _) => OnNewEventClicked();

        actionPanel.Children.Add(laneMembersButton);
        actionPanel.Children.Add(settingsButton);
        actionPanel.Children.Add(exportButton);
        actionPanel.Children.Add(newEventButton);

        innerDock.Children.Add(actionPanel);
        innerDock.Children.Add(periodPanel);
        headerBand.Children.Add(innerDock);

        root.Children.Add(headerBorder);

        // ------------------------------------------------------------------
        // メイン領域：左は上段グリッド＋下段予定リスト/サマリー、右は詳細パネル
        // ------------------------------------------------------------------
        var contentGrid = new Grid { Margin = new Thickness(8) };
        // Column 0 takes the free width and column 1 sizes to the detail panel placed there.
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var topSection = new Grid();
        // The grid and the bottom panel share height 3:2 around a fixed 5px splitter row. With
        // 505px available, they get 300 and 200; the minimums keep them at no less than 200 and
        // 130.
        topSection.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star), MinHeight = 200 });
        topSection.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        topSection.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 130 });

        // --- Gantt grid area ---
        var ganttCard = new Border
        {
            Style = (Style)Application.Current.FindResource("Card"),
            Padding = new Thickness(0),
            ClipToBounds = true,
        };
        var ganttInner = new Grid();
        ganttInner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ganttInner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // A fixed 48px left column holds the corner cell and the time ruler, and the wide column
        // holds the header and the grid.
        ganttInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        ganttInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // 終日タスク帯用の左上隅セル（個人名ヘッダー行と同高で揃える）
        _cornerBorder.Background = Brush("#F8F5EE");
        _cornerBorder.BorderBrush = Brush("#DDD8CB");
        _cornerBorder.BorderThickness = new Thickness(0, 0, 1, 1);
        _allDayCornerLabel.Text = "終日";
        _allDayCornerLabel.FontSize = 10;
        _allDayCornerLabel.Foreground = Brush("#7E8B83");
        _allDayCornerLabel.FontWeight = FontWeights.SemiBold;
        _allDayCornerLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _allDayCornerLabel.VerticalAlignment = VerticalAlignment.Bottom;
        _allDayCornerLabel.Margin = new Thickness(0, 0, 0, 6);
        _cornerBorder.Child = _allDayCornerLabel;
        // Placing the corner in row 0, column 0 gives it the height of the name header row, so the
        // ruler and grid below start at the same line.
        Grid.SetRow(_cornerBorder, 0);
        Grid.SetColumn(_cornerBorder, 0);
        ganttInner.Children.Add(_cornerBorder);

        // 個人名ヘッダー行（横はグリッド本体と同期スクロール）
        _headerScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        // The horizontal bar is Hidden rather than Disabled, so the content can still be wider
        // than the viewport and ScrollToHorizontalOffset from the main grid can move it.
        _headerScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _headerCanvas.Background = Brush("#F8F5EE");
        _headerScroll.Content = _headerCanvas;
        Grid.SetRow(_headerScroll, 0);
        Grid.SetColumn(_headerScroll, 1);
        ganttInner.Children.Add(_headerScroll);

        // 時刻軸パネル（ルーラー列＝HH:mm）
        _timeRulerScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // The ruler mirrors the header: vertical scrolling stays possible but invisible, and is
        // driven only by the main grid.
        _timeRulerScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        _timeRulerCanvas.Background = Brush("#F8F5EE");
        _timeRulerScroll.Content = _timeRulerCanvas;
        Grid.SetRow(_timeRulerScroll, 1);
        Grid.SetColumn(_timeRulerScroll, 0);
        ganttInner.Children.Add(_timeRulerScroll);

        // メイングリッド（ルーラーとヘッダーと同期スクロール）
        _gridScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        _gridScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _gridScroll.ScrollChanged += (s, e) =>
        {
            // Only changed axes are forwarded, so a vertical scroll does not reset the header's
            // horizontal offset and a horizontal scroll leaves the ruler's vertical offset alone.
            if (e.HorizontalChange != 0)
            {
                _headerScroll.ScrollToHorizontalOffset(e.HorizontalOffset);
            }
            if (e.VerticalChange != 0)
            {
                _timeRulerScroll.ScrollToVerticalOffset(e.VerticalOffset);
            }
        };

        // ショートカット: Shift + ホイールで横スクロール
        _gridScroll.PreviewMouseWheel += (s, e) =>
        {
            // Shift is detected through the modifier state or either physical Shift key. Any one
            // of them turns the wheel into horizontal scrolling.
            if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift) ||
                System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) ||
                System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift))
            {
                // One notch moves one day column. Before _colWidth is set (it is still 0), 140 is
                // used instead.
                double step = _colWidth > 0 ? _colWidth : 140;
                // A negative Delta (wheel toward the user) scrolls right to later dates, and a
                // positive Delta scrolls left, clamped at zero.
                if (e.Delta < 0)
                {
                    _gridScroll.ScrollToHorizontalOffset(_gridScroll.HorizontalOffset + step);
                }
                else
                {
                    _gridScroll.ScrollToHorizontalOffset(Math.Max(0, _gridScroll.HorizontalOffset - step));
                }
                // Marking the event handled stops the ScrollViewer from also scrolling vertically
                // for the same notch.
                e.Handled = true;
            }
        };
        _gridCanvas.Background = Brush("#FCFAF5");
        // Pointer input on the canvas is routed to the partial class's GridCanvas handlers in
        // down, move and up order.
        _gridCanvas.MouseDown += GridCanvas_MouseDown;
        _gridCanvas.MouseMove += GridCanvas_MouseMove;
        _gridCanvas.MouseUp += GridCanvas_MouseUp;
        _gridScroll.Content = _gridCanvas;
        Grid.SetRow(_gridScroll, 1);
        Grid.SetColumn(_gridScroll, 1);
        ganttInner.Children.Add(_gridScroll);

        ganttCard.Child = ganttInner;
        topSection.Children.Add(ganttCard);

        // --- Row GridSplitter ---
        var topSplitter = new GridSplitter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
        };
        // In the fixed 5px row, the splitter stretches horizontally, so dragging it resizes the
        // rows above and below instead of columns.
        Grid.SetRow(topSplitter, 1);
        topSection.Children.Add(topSplitter);

        // --- Bottom Panel (Table & Summary) ---
        var bottomGrid = new Grid();
        // The event list and the summary split the width 3:2 around an 8px gap column, with
        // minimum widths of 300 and 220.
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 300 });
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 220 });
        // The bottom panel sits in row 2 of topSection, below the splitter row.
        Grid.SetRow(bottomGrid, 2);

        // Left Card: Events Grid
        var listCard = new Border
        {
            Style = (Style)Application.Current.FindResource("Card"),
            Padding = new Thickness(10),
        };
        var listDock = new DockPanel();
        var listTitle = new TextBlock
        {
            Text = "選択中の週の予定一覧",
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(listTitle, Dock.Top);
        listDock.Children.Add(listTitle);

        _eventsGrid.AutoGenerateColumns = false;
        _eventsGrid.CanUserAddRows = false;
        _eventsGrid.CanUserDeleteRows = false;
        // The list is view-only, and single selection keeps EventsGrid_SelectionChanged working
        // with at most one event.
        _eventsGrid.IsReadOnly = true;
        _eventsGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        _eventsGrid.HorizontalGridLinesBrush = Brush("#EBE7DD");
        // The row height follows the current UI density setting and is read once, when the layout
        // is built.
        _eventsGrid.RowHeight = UiDensityService.GetActionPlanEventsRowHeight(CurrentDensity);
        _eventsGrid.SelectionMode = DataGridSelectionMode.Single;
        _eventsGrid.SelectionChanged += EventsGrid_SelectionChanged;

        // The columns bind by property name, so each item in the list must expose Start, End,
        // Title, Participants, Location and ActivityType.
        _eventsGrid.Columns.Add(new DataGridTextColumn { Header = "開始日時", Binding = new Binding("Start"), Width = 110 });
        _eventsGrid.Columns.Add(new DataGridTextColumn { Header = "終了日時", Binding = new Binding("End"), Width = 110 });
        _eventsGrid.Columns.Add(new DataGridTextColumn { Header = "タイトル", Binding = new Binding("Title"), Width = 160 });
        _eventsGrid.Columns.Add(new DataGridTextColumn { Header = "参加者", Binding = new Binding("Participants"), Width = 100 });
        _eventsGrid.Columns.Add(new DataGridTextColumn { Header = "場所", Binding = new Binding("Location"), Width = 120 });
        _eventsGrid.Columns.Add(new DataGridTextColumn { Header = "種別", Binding = new Binding("ActivityType"), Width = 80 });

        listDock.Children.Add(_eventsGrid);
        listCard.Child = listDock;
        bottomGrid.Children.Add(listCard);

        // Right Card: Period Summary
        var summaryCard = new Border
        {
            Style = (Style)Application.Current.FindResource("Card"),
            Padding = new Thickness(12),
        };
        Grid.SetColumn(summaryCard, 2);

        var summaryStack = new StackPanel();
        var summaryTitle = new TextBlock
        {
            Text = "今週のサマリー",
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 10),
        };
        summaryStack.Children.Add(summaryTitle);

        // Four columns hold the four badges below in a single row.
        var metricsGrid = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 12) };

        // 4 key badges
        metricsGrid.Children.Add(MakeSummaryBadge("👥 参加者", _summaryParticipantText));
        metricsGrid.Children.Add(MakeSummaryBadge("📅 予定数", _summaryCountText));
        metricsGrid.Children.Add(MakeSummaryBadge("✈ 移動", _summaryMoveText));
        metricsGrid.Children.Add(MakeSummaryBadge("🛏 宿泊", _summaryStayText));

        summaryStack.Children.Add(metricsGrid);

        // Purpose / Memo
        var memoTitle = new TextBlock
        {
            Text = "この出張について",
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 4),
        };
        _summaryMemoText.TextWrapping = TextWrapping.Wrap;
        _summaryMemoText.Foreground = Brush("#5A6760");
        _summaryMemoText.FontSize = 11;
        _summaryMemoText.Margin = new Thickness(0, 0, 0, 10);
        summaryStack.Children.Add(memoTitle);
        summaryStack.Children.Add(_summaryMemoText);

        // Parent Context Link
        var contextDock = new DockPanel();
        _parentProjectText.FontSize = 11;
        _parentProjectText.Foreground = Brush("#5A6760");
        _parentProjectText.VerticalAlignment = VerticalAlignment.Center;
        _openParentProjectButton.Content = "プロジェクトを開く →";
        _openParentProjectButton.Style = (Style)Application.Current.FindResource("Secondary");
        _openParentProjectButton.Padding = new Thickness(8, 2, 8, 2);
        _openParentProjectButton.HorizontalAlignment = HorizontalAlignment.Right;
        _openParentProjectButton.Click += (_, _) => OnReturnToParentClicked();

        contextDock.Children.Add(_openParentProjectButton);
        contextDock.Children.Add(_parentProjectText);

        summaryStack.Children.Add(contextDock);

        // The summary can be taller than its card when the bottom row is near its 130px minimum,
        // so it scrolls vertically.
        var scrollViewer = new ScrollViewer
        {
            Content = summaryStack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        summaryCard.Child = scrollViewer;
        bottomGrid.Children.Add(summaryCard);

        topSection.Children.Add(bottomGrid);
        contentGrid.Children.Add(topSection);

        // ------------------------------------------------------------------
        // Detail Panel Right Side
        // ------------------------------------------------------------------
        BuildDetailPanel();
        // _detailPanel is filled in by BuildDetailPanel on the previous line, so that call must
        // come before it is placed in column 1.
        Grid.SetColumn(_detailPanel, 1);
        contentGrid.Children.Add(_detailPanel);

        // contentGrid goes in the root's star row, below the auto-height header.
        Grid.SetRow(contentGrid, 1);
        root.Children.Add(contentGrid);

        // Nothing appears until the finished tree replaces the control's Content here.
        Content = root;
    }
}
