/*
 * Holds the state and entry points of a calendar-style action plan view: widget fields, drag and
 * filter state, layout sizes that follow the UI density, and a keyboard handler. Escape cancels a
 * drag in progress. Delete removes the selected event, Ctrl+C keeps a cloned copy of it inside the
 * control, and Ctrl+V pastes a new event from that copy. Heights are read from the density on
 * every access, so a density change followed by RefreshGrid resizes the calendar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App
{
    /// <summary>Google カレンダー風の行動計画 UserControl。</summary>
    public sealed partial class ActionPlanControl : UserControl
    {
        #region カレンダー領域フィールド

        /// <summary>
        /// Owning window; the store and workspace are reached through it on each access rather than
        /// kept here.
        /// </summary>
        private readonly MainWindow _mainWindow;
        private ActionPlan _plan;
        private ActionEvent _selectedEvent;
        private bool _loading;
        private Guid? _filterParticipant;
        /// <summary>
        /// Set by Ctrl+C and read by Ctrl+V; it lives only in this control, not in the system
        /// clipboard, and stays set after pasting so the same copy can be pasted repeatedly.
        /// </summary>
        private ActionEvent _clipboardEvent;

        // UI部品参照
        private readonly TextBlock _breadcrumbText = new();
        private readonly Button _breadcrumbButton = new();
        private readonly ComboBox _planSelector = new();
        private readonly TextBlock _periodLabel = new();
        private readonly ComboBox _participantFilterCombo = new();
        private readonly ComboBox _activityFilterCombo = new();
        private readonly ToggleButton _mergeViewToggle = new();
        private readonly ToggleButton _individualViewToggle = new();
        private readonly CheckBox _pageBreakCheck = new();

        private readonly Border _cornerBorder = new();
        private readonly TextBlock _allDayCornerLabel = new();
        private readonly ScrollViewer _headerScroll = new();
        private readonly Canvas _headerCanvas = new();
        private readonly ScrollViewer _timeRulerScroll = new();
        private readonly Canvas _timeRulerCanvas = new();
        private readonly Canvas _gridCanvas = new();
        private readonly ScrollViewer _gridScroll = new();

        private readonly DataGrid _eventsGrid = new();
        private readonly TextBlock _summaryParticipantText = new();
        private readonly TextBlock _summaryCountText = new();
        private readonly TextBlock _summaryMoveText = new();
        private readonly TextBlock _summaryStayText = new();
        private readonly TextBlock _summaryMemoText = new();
        private readonly TextBlock _parentProjectText = new();
        private readonly Button _openParentProjectButton = new();

        private readonly Border _detailPanel = new();
        private readonly TextBox _editTitle = new();
        private readonly ComboBox _editActivity = new();
        private readonly WrapPanel _participantsPanel = new();
        private readonly DatePicker _editStartDate = new();
        private readonly ComboBox _editStartTime = new();
        private readonly DatePicker _editEndDate = new();
        private readonly ComboBox _editEndTime = new();
        private readonly CheckBox _editTimeFixedCheck = new();
        private readonly TextBox _editLocation = new();
        private readonly TextBox _editMemo = new();
        private readonly TextBlock _memoCountText = new();
        private readonly List<Guid> _selectedParticipantIds = new();
        #endregion

        #region カレンダー領域プロパティ

        /// <summary>
        /// Re-evaluated on every use, so if the window swaps its store this control sees the new
        /// one.
        /// </summary>
        private WorkspaceStore _store => _mainWindow.Store;
        private Workspace W => _store.Data;
        /// <summary>
        /// Starts in the merged layout with page breaks shown.
        /// </summary>
        private string _viewMode = "Merged";
        private bool _showPageBreaks = true;
        #endregion

        #region カレンダー領域コンストラクタ

        public ActionPlanControl(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
            Focusable = true;
            // PreviewKeyDown tunnels, so these keys are seen before child controls handle them.
            // The branches are exclusive: a drag in progress takes Escape before any other key is
            // considered.
            PreviewKeyDown += (sender, e) =>
            {
                // A non-null drag container is what marks a drag as in progress.
                if (e.Key == System.Windows.Input.Key.Escape && _dragContainer != null)
                {
                    CancelDrag(_dragContainer, _dragEvent);
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.Delete && _selectedEvent != null
                    && System.Windows.Input.Keyboard.FocusedElement is not TextBox)
                {
                    // The focus test above lets Delete, Ctrl+C and Ctrl+V keep their normal text
                    // behaviour inside text boxes instead of acting on events.
                    OnDeleteEventClicked();
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.C
                    && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control)
                        == System.Windows.Input.ModifierKeys.Control
                    && _selectedEvent != null
                    && System.Windows.Input.Keyboard.FocusedElement is not TextBox)
                {
                    // Clones the event at copy time, so edits made to the original afterwards do
                    // not change what gets pasted.
                    _clipboardEvent = WorkspaceFile.Clone(_selectedEvent);
                    _mainWindow.UpdateStatus(
                        "予定「" + _clipboardEvent.Title + "」をコピーしました（Ctrl+Vで貼り付け）");
                    e.Handled = true;
                }
                else if (e.Key == System.Windows.Input.Key.V
                    && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control)
                        == System.Windows.Input.ModifierKeys.Control
                    && _clipboardEvent != null
                    && System.Windows.Input.Keyboard.FocusedElement is not TextBox)
                {
                    PasteClipboardEvent();
                    e.Handled = true;
                }
            };
            // The key handler is attached before the UI is built, so it is active as soon as the
            // control exists.
            BuildUi();
        }

        #region カレンダー領域密度

        /// <summary>
        /// Uses the workspace setting when the window, workspace and settings chain all exist, and
        /// otherwise falls back to the service's current density.
        /// </summary>
        private UiDensity CurrentDensity => _mainWindow?.W?.Settings?.UiDensity ?? UiDensityService.CurrentDensity;

        /// <summary>1時間分の高さ。密度に連動。</summary>
        private double HourHeight => UiDensityService.GetActionPlanHourHeight(CurrentDensity);
        /// <summary>日付行の高さ。密度に連動。</summary>
        private double HeaderHeight => UiDensityService.GetActionPlanHeaderHeight(CurrentDensity);
        /// <summary>終日行の高さ。密度に連動。</summary>
        private double AllDayHeight => UiDensityService.GetActionPlanAllDayHeight(CurrentDensity);

        /// <summary>密度切替に追従して *DataGrid*・カレンダーグリッド高さを更新。</summary>
        public void UpdateDensity(UiDensity density)
        {
            // Row height comes from the density argument, while the calendar heights used by
            // RefreshGrid come from CurrentDensity.
            _eventsGrid.RowHeight = UiDensityService.GetActionPlanEventsRowHeight(density);
            RefreshGrid();
        }
        #endregion

        #region クリップボード

        /// <summary>コピーした予定を貼り付け。選択中の予定があればその終了時刻の直後に配置。</summary>
        private void PasteClipboardEvent()
        {
            // Does nothing if nothing was copied or no plan is open.
            if (_clipboardEvent == null || _plan == null) return;

            var pasted = WorkspaceFile.Clone(_clipboardEvent);
            // A fresh Id and the current plan's Id make the paste a separate event, even when it
            // was copied from another plan.
            pasted.Id = Guid.NewGuid();
            pasted.ActionPlanId = _plan.Id;
            pasted.Title += " (コピー)";

            // Example: the selected event ends at 14:30 and the copied event runs 10:00–11:30. The
            // paste lands on the selected event's end date from 14:30 to 16:00. If the copy has no
            // times, one hour is used.
            if (_selectedEvent != null && _selectedEvent.EndTime.HasValue)
            {
                pasted.StartDate = _selectedEvent.EndDate;
                pasted.EndDate = _selectedEvent.EndDate;
                pasted.StartTime = _selectedEvent.EndTime.Value;
                var duration = _clipboardEvent.EndTime.HasValue && _clipboardEvent.StartTime.HasValue
                    ? _clipboardEvent.EndTime.Value - _clipboardEvent.StartTime.Value
                    : TimeSpan.FromHours(1);
                pasted.EndTime = pasted.StartTime.Value.Add(duration);
                // Example of overflow: a selection ending at 23:00 plus a 2-hour duration gives
                // 25:00. The paste then moves to the next day at 09:00–10:00. An end of exactly
                // 24:00 is kept.
                if (pasted.EndTime > TimeSpan.FromHours(24))
                {
                    pasted.StartDate = pasted.StartDate.AddDays(1);
                    pasted.EndDate = pasted.StartDate;
                    pasted.StartTime = new TimeSpan(9, 0, 0);
                    pasted.EndTime = new TimeSpan(10, 0, 0);
                }
            }
            else
            {
                // Without a timed selection, only the date moves to the plan's first day; the
                // copied times are kept.
                pasted.StartDate = _plan.StartDate;
                pasted.EndDate = _plan.StartDate;
            }

            // The event is added to the store before it is selected, so selection sees an event
            // that already exists there.
            _store.AddActionEvent(pasted);
            SelectEvent(pasted, true);
            _mainWindow.UpdateStatus("予定「" + pasted.Title + "」を貼り付けました");
        }
        #endregion

        /// <summary>
        /// Drag state is shared across the mouse handlers and the Escape key path; it covers event
        /// moves and copies, page-break drags and range-boundary drags.
        /// </summary>
        private bool _dragHasMoved;
        private bool _isCopyDrag;
        private bool _isEndingDrag;
        private bool _isDraggingPageBreak;
        private bool _isEndingPageBreakDrag;
        private DateTime? _draggedPageBreakDate;
        private bool _isDraggingRangeBoundary;
        private bool _isEndingRangeBoundaryDrag;
        private bool _isDraggingStartBoundary;
        private ActionEvent _dragEvent;
        private FrameworkElement _dragContainer;
        /// <summary>
        /// Move is the default drag mode.
        /// </summary>
        private string _dragMode = "Move";
        private Point _dragStartCanvasPos;
        private double _dragStartElementLeft, _dragStartElementTop, _dragStartElementHeight;
        private TimeSpan _originalStartTime, _originalEndTime;
        private DateTime _originalStartDate;
        private int _originalLaneSlot;
        #endregion

        #region カレンダー領域プロパティ

        /// <summary>
        /// The default activity filter is the "all" entry, meaning no activity filtering.
        /// </summary>
        private string _filterActivity = "すべて";

        private const int BufferBeforeDays = 7;
        private const int BufferAfterDays = 14;
        private DateTime _viewStartDate;
        private int _totalViewDays;
        private bool _initialScrolled;
        /// <summary>
        /// Starting day-column width, in WPF device-independent units.
        /// </summary>
        private double _colWidth = 240d;

        #endregion
    }
}
