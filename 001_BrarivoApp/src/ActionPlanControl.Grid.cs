/*
 * Rebuilds the whole plan grid on every call: date and lane headers, an hour ruler, all-day chips
 * and timed event blocks, across a window that pads the plan period with buffer days on both
 * sides. Each call clears the header, ruler and grid canvases and fills them again. It also stores
 * _viewStartDate, _totalViewDays and _colWidth, which the drag handlers read later to turn pointer
 * X back into dates. When page breaks are shown, the start, end and page-break handles write new
 * dates into the plan while they are dragged, move only themselves, and save on release. The call
 * then refreshes the summary lists and the main window status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Brarivo.Core;

namespace Brarivo.App;

/// <summary>
/// Core custom action-time-grid editor widget and data controller.
/// </summary>
public sealed partial class ActionPlanControl : UserControl
{
    /// <summary>
    /// Takes no parameters and reads _plan, _filteredWorkspace, _viewMode and _showPageBreaks, so
    /// callers change those first and then call this. Each call creates fresh elements and
    /// handlers, so nothing wired by an earlier call stays attached to the canvases.
    /// </summary>
    private void RefreshGrid()
    {
        // Without a plan only the three canvases are emptied. The period label and memo text keep
        // whatever they showed before.
        if (_plan is null)
        {
            _headerCanvas.Children.Clear();
            _timeRulerCanvas.Children.Clear();
            _gridCanvas.Children.Clear();
            return;
        }

        // 1. Update Scope Sidebar Info
        _periodLabel.Text = $"{_plan.StartDate:yyyy/MM/dd (ddd)} 〜 {_plan.EndDate:yyyy/MM/dd (ddd)}";
        // A blank or whitespace-only memo is replaced by a fixed placeholder message.
        _summaryMemoText.Text = string.IsNullOrWhiteSpace(_plan.Memo) ? "メモはありません。" : _plan.Memo;

        int startHour = _plan.DisplayStartTime.Hours;
        // Only the hour part is used, so minutes in the display times are dropped. A display end
        // of exactly one day (Days 1, Hours 0) maps to 24 rather than 0, so 8:00 to 24:00 gives 16
        // rows instead of collapsing.
        int endHour = _plan.DisplayEndTime.Hours == 0 && _plan.DisplayEndTime.Days > 0 ? 24 : _plan.DisplayEndTime.Hours;
        // Any other end at or before the start falls back to a 12-hour span, so 9:00 to 9:00 is
        // drawn from 9 to 21.
        if (endHour <= startHour) endHour = startHour + 12;

        // One row per whole hour. For example, 8 to 20 gives 12 rows, and the grid is 12 times
        // HourHeight tall.
        int hoursCount = endHour - startHour;
        double rowHeight = HourHeight;
        // The header canvas stacks the date and lane rows (HeaderHeight) above the all-day chip
        // band (AllDayHeight), and the corner cell matches that total.
        double topHeadersHeight = HeaderHeight + AllDayHeight;
        double totalGridHeight = hoursCount * rowHeight;

        // With no lane definitions, a single default lane stands in, so each day always has at
        // least one slot to draw and to map events to.
        var activeLanes = _plan.LaneDefinitions.Count > 0 ? _plan.LaneDefinitions : new List<LaneDefinition> { new LaneDefinition { DisplayName = "通常", ShortName = "1" } };
        int laneCountPerDay = Math.Max(1, activeLanes.Count);

        // Both ends count, so 3/1 to 3/7 gives 6 + 1 = 7 days. An end before the start still
        // counts as one day.
        int periodDaysInclusive = Math.Max(1, (_plan.EndDate.Date - _plan.StartDate.Date).Days + 1);
        
        // Fixed 1-week (7 days) preceding window before designated start date
        _viewStartDate = _plan.StartDate.Date.AddDays(-BufferBeforeDays);
        _totalViewDays = BufferBeforeDays + periodDaysInclusive + BufferAfterDays;

        // Columns grow by 95 per lane but never drop below 180: one lane gives 180, two give 190
        // and three give 285. laneWidth splits the column evenly, so 190 / 2 = 95.
        _colWidth = Math.Max(180, laneCountPerDay * 95);
        double totalGridWidth = _colWidth * _totalViewDays;
        double laneWidth = _colWidth / laneCountPerDay;

        // 2. Layout underlying header panels and Left Time Ruler
        _cornerBorder.Height = topHeadersHeight;
        // The header and grid canvases get the same width so header columns line up with grid
        // columns.
        _headerCanvas.Width = totalGridWidth;
        _headerCanvas.Height = topHeadersHeight;
        _headerCanvas.Children.Clear();

        // Add bottom border line for header area
        var headerBottomBorder = new Line
        {
            X1 = 0,
            Y1 = topHeadersHeight,
            X2 = totalGridWidth,
            Y2 = topHeadersHeight,
            Stroke = Brush("#DDD8CB"),
            StrokeThickness = 1.5
        };
        _headerCanvas.Children.Add(headerBottomBorder);

        _timeRulerCanvas.Width = 48;
        // The ruler is as tall as the grid, so each hour label lines up with its hour line.
        _timeRulerCanvas.Height = totalGridHeight;
        _timeRulerCanvas.Children.Clear();

        _gridCanvas.Width = totalGridWidth;
        _gridCanvas.Height = totalGridHeight;
        _gridCanvas.Children.Clear();

        // Draw hours on Left Ruler
        for (int h = 0; h <= hoursCount; h++)
        {
            // The loop runs to hoursCount inclusive, so the bottom edge also gets a label. For 8
            // to 20 that draws 8:00 through 20:00.
            var text = new TextBlock
            {
                Text = $"{startHour + h}:00",
                FontSize = 10,
                Foreground = Brush("#7E8B83")
            };
            Canvas.SetLeft(text, 6);
            // The label is shifted up 7 px so it straddles its hour line instead of hanging below
            // it.
            Canvas.SetTop(text, h * rowHeight - 7);
            _timeRulerCanvas.Children.Add(text);
        }

        // Draw horizontal hour lines
        for (int h = 0; h <= hoursCount; h++)
        {
            // As with the labels, hoursCount + 1 lines are drawn, the last one closing the bottom
            // edge of the grid.
            var line = new Line
            {
                X1 = 0,
                Y1 = h * rowHeight,
                X2 = totalGridWidth,
                Y2 = h * rowHeight,
                Stroke = Brush("#EAE6DA"),
                StrokeThickness = 1
            };
            _gridCanvas.Children.Add(line);
        }

        // 3. Prepare Filtered Events
        var allEvents = _filteredWorkspace.ActionEvents.Where(e => e.IsVisible).ToList();
        // Events outside the plan period are left out of the grid but still passed to the summary
        // refresh below.
        var normalEvents = allEvents.Where(e => e.StartDate.Date >= _plan.StartDate.Date && e.StartDate.Date <= _plan.EndDate.Date).ToList();

        // 4. Draw Columns, Header labels, Filters Bar, and Action Blocks
        for (int d = 0; d < _totalViewDays; d++)
        {
            // d runs over the whole view, buffer days included, so date can fall before the plan
            // start or after the plan end.
            var date = _viewStartDate.AddDays(d);
            double colLeft = d * _colWidth;

            bool isInCurrentPeriod = date >= _plan.StartDate.Date && date <= _plan.EndDate.Date;
            bool isSaturday = date.DayOfWeek == DayOfWeek.Saturday;
            bool isSunday = date.DayOfWeek == DayOfWeek.Sunday;

            // Weekend text colours take precedence over the in-period check. The background
            // depends on both the period and the weekday.
            string headerTextColor = isSunday ? "#C53030" : isSaturday ? "#2B6CB0" : (isInCurrentPeriod ? "#233444" : "#8A948E");
            string headerBrushHex = isInCurrentPeriod ? (isSunday ? "#FBECEB" : isSaturday ? "#EBF2F8" : "#F4F0E6") : (isSunday ? "#F5E6E6" : isSaturday ? "#E6EDF5" : "#EBE7DD");

            // === Top Date Header Block (Right-Clickable) ===
            var headerDateBorder = new Border
            {
                Width = _colWidth,
                Height = 24,
                Background = Brush(headerBrushHex),
                BorderBrush = Brush("#DDD8CB"),
                BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(6, 2, 6, 2),
                Cursor = Cursors.Hand,
                ToolTip = $"{date:M/d (ddd)}\n右クリックでこの日のレーン・担当者を設定",
                ContextMenu = CreateDateHeaderContextMenu(date) // Right-click context menu
            };
            // Days outside the period get a suffix marker and normal weight, while days inside it
            // are bold.
            var headerText = new TextBlock
            {
                Text = $"{date:M/d (ddd)}" + (isInCurrentPeriod ? "" : " [外]"),
                FontWeight = isInCurrentPeriod ? FontWeights.Bold : FontWeights.Normal,
                FontSize = 11,
                Foreground = Brush(headerTextColor),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            headerDateBorder.Child = headerText;
            Canvas.SetLeft(headerDateBorder, colLeft);
            Canvas.SetTop(headerDateBorder, 0);
            _headerCanvas.Children.Add(headerDateBorder);

            // Get custom lanes for this specific day
            var dayLanes = _plan.GetLanesForDate(date);

            // === Lanes Header Sub-Band (Row 2 at Y=24, Highly Visible w/ Right-Click) ===
            for (int l = 0; l < laneCountPerDay; l++)
            {
                // Each slot uses the day's own lane if GetLanesForDate returned one at this index,
                // otherwise the plan-wide lane, otherwise a numbered placeholder. Only
                // laneCountPerDay slots are drawn, so day lanes beyond the plan-wide count get no
                // header.
                LaneDefinition currentLaneDef;
                if (l < dayLanes.Count)
                {
                    currentLaneDef = dayLanes[l];
                }
                else
                {
                    currentLaneDef = l < activeLanes.Count ? activeLanes[l] : new LaneDefinition { DisplayName = $"レーン {l + 1}" };
                }

                // Slot l starts l lane widths into its column. With 95-wide lanes, slot 1 of view
                // day 3 starts at 3*190 + 95 = 665.
                double subLeft = colLeft + l * laneWidth;
                
                // A slot counts as custom when any day-lane assignment has the same date and slot
                // index. The null-conditional check treats a missing assignment list as no custom
                // slots.
                bool isCustom = _plan.DayLaneAssignments?.Any(a => a.Date.Date == date.Date && a.SlotIndex == l) == true;
                string laneBg = isCustom ? "#E5EFEA" : (isInCurrentPeriod ? "#F8F5EE" : "#EDEAE1");
                string laneNameColor = isCustom ? "#1E585B" : "#5A6760";

                var laneSubHeaderBorder = new Border
                {
                    Width = laneWidth,
                    Height = 24,
                    Background = Brush(laneBg),
                    BorderBrush = Brush("#DDD8CB"),
                    BorderThickness = new Thickness(0, 0, 1, 1),
                    Padding = new Thickness(2),
                    Cursor = Cursors.Hand,
                    ToolTip = $"{date:M/d (ddd)} スロット {l + 1}: {currentLaneDef.DisplayName}" + (isCustom ? " (日ごと個別設定中)\nクリックまたは右クリックで変更・リセット" : "\nクリックまたは右クリックでこの日の担当者を変更")
                };

                // Hover highlight
                laneSubHeaderBorder.MouseEnter += (s, ev) => laneSubHeaderBorder.Background = Brush("#DCE9E2");
                // MouseLeave restores this slot's own background, captured in laneBg, not a shared
                // default.
                laneSubHeaderBorder.MouseLeave += (s, ev) => laneSubHeaderBorder.Background = Brush(laneBg);

                // Right-click context menu and left-click popup trigger
                laneSubHeaderBorder.ContextMenu = CreateDayLaneContextMenu(date, l, currentLaneDef);
                // A left click opens the same menu as a right click. Marking the event handled
                // stops it from reaching the elements underneath.
                laneSubHeaderBorder.MouseLeftButtonDown += (s, ev) =>
                {
                    ev.Handled = true;
                    laneSubHeaderBorder.ContextMenu.IsOpen = true;
                };

                var laneNameText = new TextBlock
                {
                    Text = (isCustom ? "★ " : "") + currentLaneDef.DisplayName,
                    FontSize = 10,
                    FontWeight = isCustom ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = Brush(laneNameColor),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };

                laneSubHeaderBorder.Child = laneNameText;
                Canvas.SetLeft(laneSubHeaderBorder, subLeft);
                Canvas.SetTop(laneSubHeaderBorder, 24);
                _headerCanvas.Children.Add(laneSubHeaderBorder);

                // Draw internal vertical dividers for sub-headers and grid matrix
                if (l > 0)
                {
                    // Inner dividers are drawn only between slots (l > 0). The column's right edge
                    // is drawn after the loop with a heavier line.
                    _headerCanvas.Children.Add(new Line { X1 = subLeft, Y1 = HeaderHeight, X2 = subLeft, Y2 = topHeadersHeight, Stroke = Brush("#F0ECE2"), StrokeThickness = 1 });
                    _gridCanvas.Children.Add(new Line { X1 = subLeft, Y1 = 0, X2 = subLeft, Y2 = totalGridHeight, Stroke = Brush("#F0ECE2"), StrokeThickness = 1 });
                }
            }

            // Draw column segment dividers
            _headerCanvas.Children.Add(new Line { X1 = colLeft + _colWidth, Y1 = 0, X2 = colLeft + _colWidth, Y2 = topHeadersHeight, Stroke = Brush("#DDD8CB"), StrokeThickness = isInCurrentPeriod ? 1.5 : 1 });
            // The right edge of each day is drawn thicker inside the plan period than in the
            // buffer days.
            _gridCanvas.Children.Add(new Line { X1 = colLeft + _colWidth, Y1 = 0, X2 = colLeft + _colWidth, Y2 = totalGridHeight, Stroke = Brush("#DDD8CB"), StrokeThickness = isInCurrentPeriod ? 1.5 : 1 });

            // === All-Day Events (Top Filter Chips Band) ===
            var dayAllDayEvents = normalEvents.Where(e => e.StartDate.Date == date.Date && e.StartTime == null).ToList();
            // Events with no StartTime on this date become chips in the all-day band rather than
            // timed blocks.
            int adIndex = 0;
            foreach (var adEvt in dayAllDayEvents)
            {
                // Chips step 75 px across from the column's left edge plus 2, and each is at most
                // 72 wide. With a 180 column, the third chip starts at 152.
                double chipLeft = colLeft + 2 + adIndex * 75;
                double chipWidth = Math.Min(_colWidth - 4, 72);
                var chip = CreateEventChip(adEvt, chipWidth, 22, isAllDay: true);
                Canvas.SetLeft(chip, chipLeft);
                // Chips sit 3 px below HeaderHeight, inside the all-day band of the header canvas.
                Canvas.SetTop(chip, HeaderHeight + 3);
                _headerCanvas.Children.Add(chip);
                adIndex++;
            }

            // === Timed Events ===
            double toY(double hour) => (hour - startHour) * rowHeight;
            // toY maps a fractional hour to a Y offset from the grid top. With startHour 8, an
            // hour of 9.5 gives 1.5 row heights.
            var dayNormalEvents = normalEvents.Where(e => e.StartDate.Date == date.Date && e.StartTime != null).ToList();
            foreach (var evt in dayNormalEvents)
            {
                // Events are clipped to the visible hour range. Every grid event is assumed to
                // have both times set.
                double startH = Math.Max(startHour, evt.StartTime.Value.TotalHours);
                double endH = Math.Min(endHour, evt.EndTime.Value.TotalHours);
                if (endH <= startH) endH = startH + 0.5; // Ensure minimum visuals

                double top = toY(startH);
                // Height never drops below 20 px, so very short events stay visible.
                double height = Math.Max(20, (endH - startH) * rowHeight);

                // Slots come from participants first. Each participant is looked up by member in
                // the day's lanes, then in the plan-wide lanes. A plan-wide index is kept only if
                // that slot is drawn.
                var laneIndices = new List<int>();
                if (evt.ParticipantIds.Count > 0)
                {
                    foreach (var pId in evt.ParticipantIds)
                    {
                        int dailyIdx = dayLanes.FindIndex(ln => ln.MemberIds.Contains(pId));
                        if (dailyIdx >= 0)
                        {
                            laneIndices.Add(dailyIdx);
                        }
                        else
                        {
                            int globalIdx = activeLanes.FindIndex(ln => ln.MemberIds.Contains(pId));
                            if (globalIdx >= 0 && globalIdx < laneCountPerDay)
                            {
                                laneIndices.Add(globalIdx);
                            }
                        }
                    }
                }

                // The event's LaneId is tried only when no participant matched, using the same
                // day-then-plan order.
                if (laneIndices.Count == 0 && evt.LaneId != null)
                {
                    int dailyIdx = dayLanes.FindIndex(ln => ln.Id == evt.LaneId);
                    if (dailyIdx >= 0)
                    {
                        laneIndices.Add(dailyIdx);
                    }
                    else
                    {
                        int globalIdx = activeLanes.FindIndex(ln => ln.Id == evt.LaneId);
                        if (globalIdx >= 0 && globalIdx < laneCountPerDay)
                        {
                            laneIndices.Add(globalIdx);
                        }
                    }
                }

                // An event that matches no lane goes to the first slot.
                if (laneIndices.Count == 0) laneIndices.Add(0);

                // Participants sharing a lane produce repeated indices, so duplicates are removed.
                // The sort is required by the run grouping below.
                laneIndices = laneIndices.Distinct().OrderBy(x => x).ToList();

                // Individual mode draws one block per slot, so an event in two lanes appears
                // twice.
                if (_viewMode == "Individual")
                {
                    foreach (int laneIdx in laneIndices)
                    {
                        double boxLeft = colLeft + laneIdx * laneWidth + 2;
                        double boxWidth = Math.Max(24, laneWidth - 4);

                        var block = CreateEventBlock(evt, boxWidth, height, date, laneIdx);
                        Canvas.SetLeft(block, boxLeft);
                        Canvas.SetTop(block, top);
                        _gridCanvas.Children.Add(block);
                    }
                }
                else if (laneIndices.Count > 1 && laneIndices.Count == laneCountPerDay)
                {
                    // Spans every lane of the day
                    double boxLeft = colLeft + 2;
                    // This branch needs more than one slot and exactly as many slots as the day
                    // has. The single block covers the whole column, leaving 2 px on each side.
                    double boxWidth = Math.Max(24, laneCountPerDay * laneWidth - 4);

                    var block = CreateEventBlock(evt, boxWidth, height, date, 0);
                    Canvas.SetLeft(block, boxLeft);
                    Canvas.SetTop(block, top);
                    _gridCanvas.Children.Add(block);
                }
                else
                {
                    // Otherwise the sorted slots are split into runs of adjacent indices, and each
                    // run becomes one block. For example, slots [0, 1, 3] give runs [0, 1] and
                    // [3].
                    var consecutiveGroups = new List<List<int>>();
                    List<int>? currentGroup = null;
                    foreach (int lIdx in laneIndices)
                    {
                        // A new run starts whenever the index is not exactly one more than the
                        // last index in the current run.
                        if (currentGroup == null || lIdx != currentGroup.Last() + 1)
                        {
                            currentGroup = new List<int> { lIdx };
                            consecutiveGroups.Add(currentGroup);
                        }
                        else
                        {
                            currentGroup.Add(lIdx);
                        }
                    }

                    foreach (var grp in consecutiveGroups)
                    {
                        int startLaneIdx = grp[0];
                        int spanLanes = grp.Count;

                        double boxLeft = colLeft + startLaneIdx * laneWidth + 2;
                        // With 95-wide lanes, run [0, 1] is 2*95 - 4 = 186 wide and starts 2 px
                        // into the column.
                        double boxWidth = Math.Max(24, spanLanes * laneWidth - 4);

                        // The run's first slot is passed as the block's lane index.
                        var block = CreateEventBlock(evt, boxWidth, height, date, startLaneIdx);
                        Canvas.SetLeft(block, boxLeft);
                        Canvas.SetTop(block, top);
                        _gridCanvas.Children.Add(block);
                    }
                }
            }
        }

        // ==========================================
        // 5. Request initial view horizontal scroll to put weekdays in best visible center location
        // ==========================================
        if (!_initialScrolled)
        {
            // The flag is set before scheduling, so only the first redraw in the control's
            // lifetime queues a scroll.
            _initialScrolled = true;
            // The scroll is deferred to Loaded priority so layout has run and the scroll viewer
            // knows its extent. If the extent is still zero, the scroll is skipped and never
            // retried.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_gridScroll.ExtentWidth > 0)
                {
                    // This puts the plan start 80 px from the left edge. With BufferBeforeDays at
                    // 7 and 190-wide columns, the offset is 1250.
                    double targetOffset = Math.Max(0, BufferBeforeDays * _colWidth - 80);
                    _gridScroll.ScrollToHorizontalOffset(targetOffset);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ==========================================
        // 6. Interactive Draggable Period Start/End Boundaries & Scissor Handles!
        // ==========================================
        if (_showPageBreaks)
        {
            // The start boundary is the left edge of the first plan day, just after the buffer
            // columns.
            double offsetStart = BufferBeforeDays * _colWidth;

            // A. START DATE BOUNDARY: Teal interactive draggable line + handle
            var startLineHeader = new Line { X1 = offsetStart, Y1 = 0, X2 = offsetStart, Y2 = topHeadersHeight, Stroke = Brush("#1E585B"), StrokeThickness = 3.0 };
            var startLineGrid = new Line { X1 = offsetStart, Y1 = 0, X2 = offsetStart, Y2 = totalGridHeight, Stroke = Brush("#1E585B"), StrokeThickness = 3.0 };
            _headerCanvas.Children.Add(startLineHeader);
            _gridCanvas.Children.Add(startLineGrid);

            var startHandle = new Border
            {
                Width = 52, Height = 20,
                Background = Brush("#1E585B"),
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.SizeWE,
                ToolTip = $"出力開始日: {_plan.StartDate:M/d (ddd)} (ドラッグで開始日を変更)"
            };
            var startHandleText = new TextBlock { Text = "▶ 開始", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            startHandle.Child = startHandleText;
            // A Z-index of 20 keeps the handle above the header cells it overlaps.
            Panel.SetZIndex(startHandle, 20);

            // The drag flag is a local captured by this redraw's handlers. Each redraw creates new
            // handles with their own flags.
            bool isDraggingStart = false;
            // Capturing the mouse keeps MouseMove arriving at the handle even when the pointer
            // leaves it.
            startHandle.MouseLeftButtonDown += (s, ev) => { isDraggingStart = true; startHandle.CaptureMouse(); ev.Handled = true; };
            startHandle.MouseMove += (s, ev) =>
            {
                if (isDraggingStart)
                {
                    var pos = ev.GetPosition(_gridCanvas);
                    // X is measured on the grid canvas and clamped to its width, so dragging past
                    // either end snaps to the view's first or last boundary.
                    double droppedX = Math.Max(0, Math.Min(pos.X, _totalViewDays * _colWidth));
                    // Snaps the pointer to the nearest day boundary, counted from the view start.
                    // Half a column is the rounding threshold, so a pointer at X=1420 with
                    // 190-wide columns gives round(7.47)=7, the plan start itself.
                    int droppedOffsetDays = (int)Math.Round(droppedX / _colWidth);
                    var candidateStartDate = _viewStartDate.Date.AddDays(droppedOffsetDays);

                    // Constrain: Cannot move past EndDate
                    if (candidateStartDate <= _plan.EndDate.Date)
                    {
                        // A start later than EndDate is ignored and the handle stays put. A start
                        // equal to EndDate is accepted, leaving a one-day period. The plan itself
                        // changes on every move, not only on release.
                        _plan.StartDate = candidateStartDate;
                        // Only the handle follows the drag; a redraw would remove the handle that
                        // holds the mouse. The release redraws through LostMouseCapture.
                        Canvas.SetLeft(startHandle, droppedOffsetDays * _colWidth - 26);
                    }
                    ev.Handled = true;
                }
            };
            // Release ends the drag and starts a save without awaiting it. Releasing capture also
            // raises LostMouseCapture.
            startHandle.MouseLeftButtonUp += (s, ev) => { isDraggingStart = false; startHandle.ReleaseMouseCapture(); _ = AutoSaveAsync(); ev.Handled = true; };
            // LostMouseCapture clears the flag even when capture ends without a button release.
            startHandle.LostMouseCapture += (s, ev) => { isDraggingStart = false; };
            startHandle.LostMouseCapture += OnStartHandleLostMouseCapture;
            // The handle is 52 wide, so an offset of -26 centres it on the boundary line.
            Canvas.SetLeft(startHandle, offsetStart - 26);
            Canvas.SetTop(startHandle, 2);
            _headerCanvas.Children.Add(startHandle);

            // B. END DATE BOUNDARY: Teal interactive draggable line + handle
            double offsetEnd = (BufferBeforeDays + periodDaysInclusive) * _colWidth;
            var endLineHeader = new Line { X1 = offsetEnd, Y1 = 0, X2 = offsetEnd, Y2 = topHeadersHeight, Stroke = Brush("#1E585B"), StrokeThickness = 3.0 };
            var endLineGrid = new Line { X1 = offsetEnd, Y1 = 0, X2 = offsetEnd, Y2 = totalGridHeight, Stroke = Brush("#1E585B"), StrokeThickness = 3.0 };
            _headerCanvas.Children.Add(endLineHeader);
            _gridCanvas.Children.Add(endLineGrid);

            var endHandle = new Border
            {
                Width = 52, Height = 20,
                Background = Brush("#1E585B"),
                CornerRadius = new CornerRadius(4),
                Cursor = Cursors.SizeWE,
                ToolTip = $"出力終了日: {_plan.EndDate:M/d (ddd)} (ドラッグで終了日を変更)"
            };
            var endHandleText = new TextBlock { Text = "終了 ◀", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            endHandle.Child = endHandleText;
            Panel.SetZIndex(endHandle, 20);

            bool isDraggingEnd = false;
            endHandle.MouseLeftButtonDown += (s, ev) => { isDraggingEnd = true; endHandle.CaptureMouse(); ev.Handled = true; };
            endHandle.MouseMove += (s, ev) =>
            {
                if (isDraggingEnd)
                {
                    var pos = ev.GetPosition(_gridCanvas);
                    double droppedX = Math.Max(0, Math.Min(pos.X, _totalViewDays * _colWidth));
                    // The end handle sits on the right edge of the last day, so that day is one before the boundary.
                    int droppedOffsetDays = (int)Math.Round(droppedX / _colWidth) - 1;
                    // For example, with 190-wide columns and the pointer at X 2660, round(14) - 1
                    // gives 13, the thirteenth day after the view start.
                    var candidateEndDate = _viewStartDate.Date.AddDays(droppedOffsetDays);

                    // Constrain: Minimum 1 day range covered
                    if (candidateEndDate >= _plan.StartDate.Date.AddDays(1))
                    {
                        // The end must be at least one day after StartDate, so dragging never
                        // shortens the period below two days inclusive. The handle moves to the
                        // right edge of the new end day.
                        _plan.EndDate = candidateEndDate;
                        Canvas.SetLeft(endHandle, (droppedOffsetDays + 1) * _colWidth - 26);
                    }
                    ev.Handled = true;
                }
            };
            endHandle.MouseLeftButtonUp += (s, ev) => { isDraggingEnd = false; endHandle.ReleaseMouseCapture(); _ = AutoSaveAsync(); ev.Handled = true; };
            endHandle.LostMouseCapture += (s, ev) => { isDraggingEnd = false; };
            endHandle.LostMouseCapture += OnEndHandleLostMouseCapture;
            Canvas.SetLeft(endHandle, offsetEnd - 26);
            Canvas.SetTop(endHandle, 2);
            _headerCanvas.Children.Add(endHandle);

            // C. INTERNAL INTERMEDIATE PAGE BREAKS (Scissor Dividers!)
            var pageBreakList = _plan.PageBreaks.ToList();
            if (pageBreakList.Count == 0)
            {
                // Fallback visual preview if empty
                for (var pb = _plan.StartDate.Date.AddDays(7); pb <= _plan.EndDate.Date; pb = pb.AddDays(7))
                {
                    // With no stored breaks, previews fall every 7 days after the start. For
                    // example, 3/1 to 3/20 gives 3/8 and 3/15.
                    pageBreakList.Add(pb);
                }
            }

            foreach (var pb in pageBreakList)
            {
                // Breaks on or before the start are skipped. A break on the day after the end is
                // kept, since it sits on the end boundary.
                if (pb <= _plan.StartDate.Date || pb > _plan.EndDate.Date.AddDays(1)) continue;

                int pbOffsetDays = (pb.Date - _plan.StartDate.Date).Days;
                // A break is drawn on the left edge of its day. A break 7 days after the start
                // lies BufferBeforeDays + 7 columns in.
                double pbOffsetX = (BufferBeforeDays + pbOffsetDays) * _colWidth;

                var pbLineHeader = new Line { X1 = pbOffsetX, Y1 = 0, X2 = pbOffsetX, Y2 = topHeadersHeight, Stroke = Brush("#B56A5F"), StrokeThickness = 2.5, StrokeDashArray = new DoubleCollection { 4, 3 } };
                var pbLineGrid = new Line { X1 = pbOffsetX, Y1 = 0, X2 = pbOffsetX, Y2 = totalGridHeight, Stroke = Brush("#B56A5F"), StrokeThickness = 2.5, StrokeDashArray = new DoubleCollection { 4, 3 } };
                _headerCanvas.Children.Add(pbLineHeader);
                _gridCanvas.Children.Add(pbLineGrid);

                var pbHandle = new Border
                {
                    Width = 18, Height = 18,
                    Background = Brush("#B56A5F"),
                    CornerRadius = new CornerRadius(9),
                    Cursor = Cursors.SizeWE,
                    ToolTip = $"ページ区切り: {pb:M/d} (ドラッグで移動)"
                };
                var pbHandleText = new TextBlock { Text = "✂", FontSize = 9, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                pbHandle.Child = pbHandleText;
                Panel.SetZIndex(pbHandle, 20);

                // A separate variable is needed because a foreach variable can't be reassigned,
                // and this handler must track where its break now is after each move.
                var localTargetPb = pb;
                bool isDraggingPb = false;

                pbHandle.MouseLeftButtonDown += (s, ev) => { isDraggingPb = true; pbHandle.CaptureMouse(); ev.Handled = true; };
                pbHandle.MouseMove += (s, ev) =>
                {
                    if (isDraggingPb)
                    {
                        var pos = ev.GetPosition(_gridCanvas);
                        double droppedX = Math.Max(0, Math.Min(pos.X, _totalViewDays * _colWidth));
                        // Break handles snap to the nearest day boundary, like the start handle,
                        // with no one-day shift.
                        int droppedOffsetDays = (int)Math.Round(droppedX / _colWidth);
                        var candidatePb = _viewStartDate.Date.AddDays(droppedOffsetDays);

                        if (candidatePb > _plan.StartDate.Date && candidatePb <= _plan.EndDate.Date.AddDays(1))
                        {
                            // Move break scissor!
                            if (_plan.PageBreaks.Any(b => b.Date == localTargetPb.Date))
                            {
                                // A stored break is swapped for the candidate, and the list is
                                // kept sorted.
                                var breaks = _plan.PageBreaks.Where(b => b.Date != localTargetPb.Date).ToList();
                                breaks.Add(candidatePb);
                                _plan.PageBreaks = breaks.OrderBy(b => b).ToList();
                                localTargetPb = candidatePb;
                            }
                            else
                            {
                                // Auto-add default 7 days legacy breaks first, then switch new coordinate
                                var newBreaks = pageBreakList.Where(b => b.Date != localTargetPb.Date).ToList();
                                // When a preview break is dragged, the whole preview list minus
                                // the moved one becomes the stored list, so the other previews
                                // stay where they were shown.
                                newBreaks.Add(candidatePb);
                                _plan.PageBreaks = newBreaks.OrderBy(b => b).ToList();
                                localTargetPb = candidatePb;
                            }
                            // An offset of -9 centres the 18-wide handle on the new boundary.
                            Canvas.SetLeft(pbHandle, droppedOffsetDays * _colWidth - 9);
                        }
                        ev.Handled = true;
                    }
                };
                // As with the boundary handles, release ends the drag and starts an unawaited
                // save.
                pbHandle.MouseLeftButtonUp += (s, ev) => { isDraggingPb = false; pbHandle.ReleaseMouseCapture(); _ = AutoSaveAsync(); ev.Handled = true; };
                pbHandle.LostMouseCapture += (s, ev) => { isDraggingPb = false; };
                pbHandle.LostMouseCapture += OnPageBreakHandleLostMouseCapture;
                
                Canvas.SetLeft(pbHandle, pbOffsetX - 9);
                Canvas.SetTop(pbHandle, 2);
                _headerCanvas.Children.Add(pbHandle);
            }
        }

        // ==========================================
        // 7. Update Summary View lists
        // ==========================================
        RefreshBottomListAndSummary(normalEvents, allEvents);
        // Edits on this page go straight to the store, so the window's undo and dirty state follow each redraw.
        _mainWindow.UpdateStatus();
    }
}
