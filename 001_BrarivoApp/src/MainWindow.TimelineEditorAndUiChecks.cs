/*
 * Helpers of the main window for comparing two schedules, editing timeline profiles in a dialog,
 * and checking dialogs and layout in automated UI runs. The comparison helpers decide which diffs
 * animate, which rows were removed, and which placeholder rows let both charts show the same keys.
 * TimelineProfileEditor holds the dialog's controls and rebuilds a profile from them on every
 * input change to redraw a preview header and a range list. On save it writes the profile into the
 * store. TrialDialogCheck and UiSelfTest find buttons by their text, throw at the first failed
 * condition, log each pass and write screenshots to an output folder.
 */
using Brarivo.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A diff animates when its item is visible, or when its item is a project in either workspace
    /// and V.TargetProjects is empty or contains it.
    /// </summary>
    bool IsAnimatedDiff(ScheduleDiff d, HashSet<Guid> visible, Workspace old, Workspace current)
        => visible.Contains(d.ItemId) || (old.Projects.Concat(current.Projects).Any(p => p.Id == d.ItemId) && (V.TargetProjects.Count == 0 || V.TargetProjects.Contains(d.ItemId)));

    /// <summary>
    /// Rows without an item are never counted as removed; with an empty current list, every row
    /// that has an item is.
    /// </summary>
    static bool IsRemovedRow(ScheduleRow r, List<ScheduleRow> currentRows)
        => r.Item is not null && currentRows.All(c => c.Item?.Id != r.Item.Id);

    /// <summary>
    /// When the key is missing from source, the matching row from other is copied as a placeholder
    /// with no item. Its zero-length span falls the day after the display end, so no bar shows.
    /// First throws if the key is in neither list.
    /// </summary>
    ScheduleRow ComparisonRow(string key, List<ScheduleRow> source, List<ScheduleRow> other)
    {
        var row = source.FirstOrDefault(r => r.Key == key);
        if (row is null)
        {
            row = other.First(r => r.Key == key) with { Label = "（この計画にはありません）", Item = null, Start = V.DisplayEnd.AddDays(1), End = V.DisplayEnd.AddDays(1) };
        }
        return row;
    }

    /// <summary>A comparison chart under its own date header, scrolling together.</summary>
    UIElement ComparisonTimeline(GanttSurface surface)
    {
        // The header is built from the surface's own axis, so its date columns line up with the
        // chart below it.
        var header = new Canvas { Height = UiDensityService.GetColumnHeaderHeight(UiDensityService.CurrentDensity) };
        PopulateAxisHeader(header, surface.Axis, 0);
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left, Children = { header, surface } };
        return new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Fields are set by whoever opens the dialog. Build keeps every property of draft that it does
    /// not overwrite from a control.
    /// </summary>
    sealed class TimelineProfileEditor
    {
        /// <summary>
        /// Id of the profile being edited, checked by IsEdited.
        /// </summary>
        public Guid id;
        public DataGrid rows = null!;
        public TimelineProfile draft = null!;
        public TextBox name = null!;
        public ComboBox anchor = null!;
        public DatePicker customDate = null!;
        public ComboBox mode = null!;
        public ComboBox week = null!;
        public ObservableCollection<TimelineSegment> segments = null!;
        public CheckBox useRange = null!;
        public TextBox rangeValue = null!;
        public ComboBox rangeUnit = null!;
        public MainWindow owner = null!;
        public Canvas preview = null!;
        public TextBlock feedback = null!;
        /// <summary>
        /// Id of the profile written by Save or SaveAsNew, so the caller can select it after the
        /// dialog closes.
        /// </summary>
        public Guid? selected;
        public Window dialog = null!;
        public ComboBox presets = null!;
        public Action<Window> verify = null!;

        public bool IsEdited(TimelineProfile p) => p.Id == id;

        public TimelineProfile Build()
        {
            // The cell is committed before the row, so pending grid edits reach segments before
            // they are copied. A failed commit stops the build.
            if (!rows.CommitEdit(DataGridEditingUnit.Cell, true) || !rows.CommitEdit(DataGridEditingUnit.Row, true)) throw new InvalidDataException("区間の入力を確認してください。");
            // Works on a clone so draft is left unchanged until a save succeeds.
            var profile = WorkspaceFile.Clone(draft);
            profile.Name = name.Text.Trim();
            profile.AnchorMode = (AnchorMode)anchor.SelectedValue;
            // A missing reference date throws whatever anchor mode is chosen.
            profile.CustomReferenceDate = customDate.SelectedDate ?? throw new InvalidDataException("基準日を指定してください。");
            profile.WidthMode = (ScaleWidthMode)mode.SelectedValue;
            profile.WeekStart = (DayOfWeek)week.SelectedValue;
            // Each segment is cloned, so the saved profile shares no objects with the grid's
            // editable collection.
            profile.Segments = segments.Select(WorkspaceFile.Clone<TimelineSegment>).ToList();
            // int.Parse throws on non-numeric text; in the preview that exception becomes the
            // feedback text.
            profile.DisplayRange = useRange.IsChecked == true ? new TimelineDuration { Value = int.Parse(rangeValue.Text), Unit = (DurationUnit)rangeUnit.SelectedValue } : null;
            TimelineProfileService.Validate(profile);
            return profile;
        }

        public void UpdatePreview()
        {
            try
            {
                var profile = Build();
                // With a display range, the start comes from the anchor service given the current
                // display start and today. Without one, the preview covers the window's whole
                // display range.
                var start = profile.DisplayRange is not null ? TimelineProfileService.Anchor(profile, owner.V.DisplayStart, DateTime.Today) : owner.V.DisplayStart;
                // The range is added to start and one day taken off, giving an inclusive end date
                // to match the display end used otherwise.
                var end = profile.DisplayRange is { } range ? range.AddTo(start).AddDays(-1) : owner.V.DisplayEnd;
                var axis = new TimelineAxis(start, end, profile, 420, null, null);
                preview.Children.Clear();
                preview.Width = axis.Width;
                owner.PopulateAxisHeader(preview, axis, 0);
                // The calculator takes an exclusive end, so one day is added here. Each result's
                // EndExclusive has a day removed again to show an inclusive end.
                feedback.Text = $"{start:yyyy/MM/dd} ～ {end:yyyy/MM/dd}\n" + string.Join("\n", TimelineRangeCalculator.Calculate(profile, start, end.AddDays(1), DateTime.Today, null).Select(s =>
                {
                    // Any scale type other than day, week or month shows the year label.
                    var scale = s.Setting.ScaleType switch
                    {
                        TimelineScaleType.Day => "日",
                        TimelineScaleType.Week => "週",
                        TimelineScaleType.Month => "月",
                        _ => "年",
                    };
                    return $"{scale}: {s.Start:yyyy/MM/dd} ～ {s.EndExclusive.AddDays(-1):yyyy/MM/dd}";
                }));
            }
            catch (Exception ex) { feedback.Text = ex.Message; }
        }

        public void AddSegment()
        {
            // The list is capped at 32 segments; further adds are ignored.
            if (segments.Count >= 32) return;
            // The current last segment loses its until-end flag, because the newly appended
            // segment takes the last position. The new segment copies the previous scale type, or
            // Day when the list is empty.
            if (segments.Count > 0) segments[^1].IsUntilEnd = false;
            segments.Add(TimelineProfileService.Segment(segments.Count != 0 ? segments[^1].ScaleType : TimelineScaleType.Day, 1, DurationUnit.Month, true));
            // The grid is refreshed because the flag change on an existing segment is not a
            // collection change.
            rows.Items.Refresh();
            UpdatePreview();
        }

        public void RemoveSegment()
        {
            // The last remaining segment cannot be removed. With nothing selected only the preview
            // is refreshed.
            if (rows.SelectedItem is TimelineSegment segment && segments.Count > 1) segments.Remove(segment);
            UpdatePreview();
        }

        public void Save() => owner.Run(() =>
        {
            var profile = Build();
            owner._store.Execute("時間軸プロファイル保存", w =>
            {
                // The profile is replaced at the index of its Id, or appended when no stored
                // profile has that Id.
                var index = w.TimelineProfiles.FindIndex(p => p.Id == profile.Id);
                if (index < 0) { w.TimelineProfiles.Add(profile); return; }
                w.TimelineProfiles[index] = profile;
            });
            selected = profile.Id;
            // Setting DialogResult closes the dialog, and it returns true.
            dialog.DialogResult = true;
        });

        public void SaveAsNew() => owner.Run(() =>
        {
            var profile = Build();
            // A fresh Id makes the profile an addition, leaving the one it was copied from
            // unchanged.
            profile.Id = Guid.NewGuid();
            owner._store.Execute("時間軸プロファイル追加", w => w.TimelineProfiles.Add(profile));
            selected = profile.Id;
            dialog.DialogResult = true;
        });

        public void Presets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only name, anchor mode, width mode, range and segments are copied. The reference
            // date and week start keep their current values.
            if (presets.SelectedItem is not TimelineProfile preset) return;
            name.Text = preset.Name;
            anchor.SelectedValue = preset.AnchorMode;
            mode.SelectedValue = preset.WidthMode;
            useRange.IsChecked = preset.DisplayRange is not null;
            // Without a preset range, the text falls back to 12 and the unit to months, so the
            // value still parses if the range box is ticked later.
            rangeValue.Text = (preset.DisplayRange?.Value ?? 12).ToString();
            rangeUnit.SelectedValue = preset.DisplayRange?.Unit ?? DurationUnit.Month;
            segments.Clear();
            // Segments are cloned so grid edits never change the preset itself.
            foreach (var segment in preset.Segments) segments.Add(WorkspaceFile.Clone(segment));
            UpdatePreview();
        }

        public void Input_TextChanged(object sender, TextChangedEventArgs e) => UpdatePreview();
        public void Input_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
        public void Input_Click(object sender, RoutedEventArgs e) => UpdatePreview();
        public void Option_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdatePreview();
        /// <summary>
        /// The preview is queued on the dispatcher, so it runs after the cell edit has finished
        /// ending instead of inside the event.
        /// </summary>
        public void Rows_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) => owner.Dispatcher.BeginInvoke(UpdatePreview);
        public void Verify_Click(object sender, RoutedEventArgs e) => verify(dialog);
    }

    /// <summary>
    /// Check throws at the first false condition, so later steps never run on a dialog that failed
    /// one.
    /// </summary>
    sealed class TrialDialogCheck
    {
        public List<string> log = null!;
        public string output = null!;

        public void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
            log.Add("PASS " + message);
        }

        public void VerifyWelcome(Window dialog)
        {
            var start = VisualChildren<Button>(dialog).FirstOrDefault(b => b.Content?.ToString() == "始める");
            // Passes only when the start button exists and no button's text contains the purchase
            // wording.
            Check(start is not null && !VisualChildren<Button>(dialog).Any(b => b.Content?.ToString()?.Contains("購入") ?? false), "歓迎案内は開始ボタンだけで購入を強制しない");
            CaptureWindow(dialog, Path.Combine(output, "trial-welcome.png"));
            // Clicking start after the capture closes the dialog; the earlier Check guarantees the
            // button is not null here.
            start!.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        public void VerifyExpired(Window dialog)
        {
            var buttons = VisualChildren<Button>(dialog).ToList();
            var ok = buttons.FirstOrDefault(b => b.Content?.ToString() == "OK");
            Check(ok is not null && buttons.Any(b => b.Content?.ToString() == "シリアルキーを入力"), "Trial終了案内はFree継続とシリアル入力を選べる");
            CaptureWindow(dialog, Path.Combine(output, "trial-expired.png"));
            // Clicking OK dismisses the dialog once it is captured.
            ok!.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }

    sealed class UiSelfTest
    {
        public List<string> log = null!;
        public string output = null!;
        public MainWindow window = null!;

        /// <summary>
        /// After each pass the full log is rewritten to ui-progress.txt, so a later failure still
        /// leaves every pass recorded so far.
        /// </summary>
        public void Check(bool ok, string message)
        {
            if (!ok) throw new InvalidOperationException(message);
            log.Add("PASS " + message);
            File.WriteAllLines(Path.Combine(output, "ui-progress.txt"), log);
        }

        public async Task WaitForLayout()
        {
            // ApplicationIdle priority waits until higher-priority layout and render work queued
            // on the dispatcher has run. The delay then adds extra settling time.
            await window.Dispatcher.InvokeAsync(window.UpdateLayout, DispatcherPriority.ApplicationIdle);
            await Task.Delay(150);
        }

        public void VerifySaveDialog(Window dialog)
        {
            Check(dialog.Icon is not null && dialog.WindowStyle == WindowStyle.None, "ダイアログに共通アイコンと専用タイトル帯を設定");
            var buttons = VisualChildren<Button>(dialog).ToList();
            Check(buttons.Any(b => b.Content?.ToString() == "はい") && buttons.Any(b => b.Content?.ToString() == "いいえ") && buttons.Any(b => b.Content?.ToString() == "キャンセル"), "");
            // Buttons are sorted by their X position within the dialog content, so the check
            // follows visual left-to-right order, not tree order.
            var ordered = buttons.Where(b => new[] { "はい", "いいえ", "キャンセル" }.Contains(b.Content?.ToString())).OrderBy(b => b.TranslatePoint(new Point(), (UIElement)dialog.Content).X).ToList();
            Check(ordered.Select(b => b.Content?.ToString()).SequenceEqual(new[] { "はい", "いいえ", "キャンセル" }), "確認ボタンは左からはい・いいえ・キャンセル");
            // After sorting, index 0 must answer Enter as the default button and index 2 must
            // answer Esc as the cancel button.
            Check(ordered[0].IsDefault && ordered[2].IsCancel, "はいの既定操作とキャンセルのEsc操作を維持");
            var content = (FrameworkElement)dialog.Content;
            // The laid-out content is rendered at 96 DPI, with its size rounded up to whole
            // pixels.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(content);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(Path.Combine(output, "21-save-dialog.png"))) encoder.Save(file);
            // Clicking cancel closes the dialog without choosing yes or no.
            buttons.First(b => b.Content?.ToString() == "キャンセル").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        public async Task CheckRowAlignment(string scenario)
        {
            // The window is refreshed and allowed to settle before any positions are measured.
            window.Refresh(null, null);
            await WaitForLayout();
            for (int i = 0; i < window._rows.Count; i++)
            {
                var row = (DataGridRow)window.TaskGrid.ItemContainerGenerator.ContainerFromIndex(i);
                var gridY = row.TranslatePoint(new Point(), window).Y;
                // Row i is expected at i times RowHeight below the chart's top. With RowHeight 24,
                // row 3 (i = 2) must sit 48 units down, within one unit.
                var ganttY = window.Gantt.TranslatePoint(new Point(0, i * window.Gantt.RowHeight), window).Y;
                Check(Math.Abs(gridY - ganttY) < 1, $"{scenario}: 行{i + 1}の描画位置一致");
            }
        }
    }

    /// <summary>
    /// Carries items and ids captured in one self-test step for later steps. The predicates compare
    /// by Id, not by reference.
    /// </summary>
    sealed class UiSelfTestState
    {
        public GridRow editRow = null!;
        public ScheduleItem item = null!;
        public Guid assigneeId;
        public ScheduleItem first = null!;
        public Guid destination;
        public GridRow typedRow = null!;
        public Guid changed;
        public ReportSlide slide = null!;
        public byte[] pixels = null!;
        public Guid customId;
        public UiSelfTest test = null!;

        public bool IsEditRowItem(ScheduleItem i) => i.Id == editRow.Id;
        public bool IsCurrentItem(ScheduleItem i) => i.Id == item.Id;
        /// <summary>
        /// Rows without a schedule item never match.
        /// </summary>
        public bool HasAssignee(GridRow r) => r.Source.Item?.AssigneeIds.Contains(assigneeId) ?? false;
        public bool IsFirst(ScheduleItem i) => i.Id == first.Id;
        /// <summary>
        /// Single throws unless exactly one schedule item has the given id.
        /// </summary>
        public bool IsInDestination(Guid id) => test.window.W.ScheduleItems.Single(i => i.Id == id).ProjectId == destination;
        public bool IsTypedRowItem(ScheduleItem i) => i.Id == typedRow.Id;
    }
}
