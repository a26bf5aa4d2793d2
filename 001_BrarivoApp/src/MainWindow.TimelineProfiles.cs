/*
 * Opens a modal editor for a variable timeline profile and runs a UI check of the whole path from
 * timeline to report. EditTimelineProfile edits a cloned draft and redraws a live preview on a
 * canvas whenever a control changes. It writes into W.TimelineProfiles only when one of its two
 * save buttons runs. DurationChoices supplies the unit picker for the display range.
 * VerifyTimelineReports drives that dialog through its verify callback, then uses the saved
 * profile in the schedule and member views, the output pages, the PDF/PNG/PPTX writers and a
 * workspace round trip, passing each outcome to check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the id the dialog saved under, or null when the dialog is closed without saving. The
    /// optional verify callback runs once the dialog has loaded, and only in test mode.
    /// </summary>
    private Guid? EditTimelineProfile(Guid? selected, Action<Window> verify = null)
    {
        // Edits go into a clone, so cancelling leaves the workspace untouched. An existing id must
        // match exactly one profile or Single throws. With no id, the profile the view currently
        // resolves to is the starting point.
        var draft = WorkspaceFile.Clone(selected is { } id
            ? W.TimelineProfiles.Single(p => p.Id == id)
            : TimelineProfileService.Resolve(W, V));
        // A new profile gets a fresh id, a default name and today as its anchor.
        if (selected is null)
        {
            draft.Id = Guid.NewGuid();
            draft.Name = "カスタム時間軸";
            draft.AnchorMode = AnchorMode.Today;
        }
        var dialog = new Window
        {
            Owner = this,
            Title = "時間軸プロファイル — Brarivo",
            Width = 1050,
            Height = 760,
            MinWidth = 800,
            MinHeight = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new Grid
        {
            Margin = new Thickness(18)
        };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var editor = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        root.Children.Add(new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var preview = new StackPanel();
        var previewScroll = new ScrollViewer
        {
            Content = preview,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetColumn(previewScroll, 1);
        root.Children.Add(previewScroll);
        preview.Children.Add(Heading("ライブプレビュー"));
        var previewCanvas = new Canvas { Height = 110 };
        preview.Children.Add(previewCanvas);
        var feedback = Note("");
        preview.Children.Add(feedback);
        editor.Children.Add(Heading("可変時間軸"));
        var presets = new ComboBox { ItemsSource = TimelineProfileService.Presets(), DisplayMemberPath = "Name" };
        Field(editor, "標準パターン（選択して読み込み）", presets);
        var name = new TextBox { Text = draft.Name };
        Field(editor, "保存名", name);
        var anchor = new ComboBox();
        BindChoices<AnchorMode>(anchor, [
            new(AnchorMode.Today, "今日"),
            new(AnchorMode.ViewStartDate, "表示開始日"),
            new(AnchorMode.CustomReferenceDate, "指定した基準日")
        ]);
        anchor.SelectedValue = draft.AnchorMode;
        Field(editor, "基準日", anchor);
        var customDate = new DatePicker { SelectedDate = draft.CustomReferenceDate };
        Field(editor, "指定基準日", customDate);
        var useRange = new CheckBox
        {
            Content = "基準日からの全体表示期間を指定",
            IsChecked = draft.DisplayRange is not null
        };
        editor.Children.Add(useRange);
        // With no stored range the box shows 12 and the unit Month, so those values apply if the
        // range checkbox is then turned on.
        var rangeValue = new TextBox { Text = (draft.DisplayRange?.Value ?? 12).ToString() };
        var rangeUnit = DurationChoices(draft.DisplayRange?.Unit ?? DurationUnit.Month);
        Field(editor, "全体表示期間（未指定時はビューの開始・終了を使用）", rangeValue);
        editor.Children.Add(rangeUnit);
        var week = new ComboBox();
        BindChoices<DayOfWeek>(week, [
            new(DayOfWeek.Monday, "月曜始まり"),
            new(DayOfWeek.Sunday, "日曜始まり")
        ]);
        week.SelectedValue = draft.WeekStart;
        Field(editor, "週の開始", week);
        var mode = new ComboBox();
        BindChoices<ScaleWidthMode>(mode, [
            new(ScaleWidthMode.Fixed, "固定幅（横スクロール）"),
            new(ScaleWidthMode.AutoFit, "全体を表示幅に合わせる"),
            new(ScaleWidthMode.Weighted, "比率で表示幅に合わせる")
        ]);
        mode.SelectedValue = draft.WidthMode;
        Field(editor, "列幅の設定", mode);
        // The grid edits the segment objects held in this collection in place. Save and Preview
        // each copy the collection's current order into a new list.
        var segments = new ObservableCollection<TimelineSegment>(draft.Segments);
        var rows = new DataGrid
        {
            ItemsSource = segments,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            Height = 210,
            MinWidth = 470
        };
        rows.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "粒度",
            ItemsSource = new[] { new Choice<TimelineScaleType>(TimelineScaleType.Day, "日"), new Choice<TimelineScaleType>(TimelineScaleType.Week, "週"), new Choice<TimelineScaleType>(TimelineScaleType.Month, "月"), new Choice<TimelineScaleType>(TimelineScaleType.Year, "年") },
            DisplayMemberPath = "Name", SelectedValuePath = "Value",
            SelectedValueBinding = new System.Windows.Data.Binding(nameof(TimelineSegment.ScaleType)), Width = 65
        });
        rows.Columns.Add(new DataGridTextColumn { Header = "期間", Binding = new System.Windows.Data.Binding(nameof(TimelineSegment.DurationValue)), Width = 55 });
        rows.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "単位",
            ItemsSource = new[] { new Choice<DurationUnit>(DurationUnit.Day, "日間"), new Choice<DurationUnit>(DurationUnit.Week, "週間"), new Choice<DurationUnit>(DurationUnit.Month, "か月"), new Choice<DurationUnit>(DurationUnit.Year, "年間") },
            DisplayMemberPath = "Name", SelectedValuePath = "Value",
            SelectedValueBinding = new System.Windows.Data.Binding(nameof(TimelineSegment.DurationUnit)), Width = 65
        });
        rows.Columns.Add(new DataGridCheckBoxColumn { Header = "終了まで", Binding = new System.Windows.Data.Binding(nameof(TimelineSegment.IsUntilEnd)), Width = 65 });
        rows.Columns.Add(new DataGridTextColumn { Header = "幅", Binding = new System.Windows.Data.Binding(nameof(TimelineSegment.ColumnWidth)), Width = 55 });
        rows.Columns.Add(new DataGridTextColumn { Header = "比率", Binding = new System.Windows.Data.Binding(nameof(TimelineSegment.WidthWeight)), Width = 55 });
        Field(editor, "区間（日→週→月→年 / 期間は各区間の長さ）", rows);
        editor.Children.Add(Note("各区間は直前の区間の終了から開始します。終了までの指定は最後の区間だけに設定してください。日程データは日単位のまま保持します。"));
        var buttons = new WrapPanel();
        editor.Children.Add(buttons);
        buttons.Children.Add(ActionButton("＋ 区間を追加", () => segments.Add(new TimelineSegment())));
        // Removal needs a selected row and at least two rows, so this button can never empty the
        // list.
        buttons.Children.Add(ActionButton("選択区間を削除", () => { if (rows.SelectedItem is TimelineSegment s && segments.Count > 1) segments.Remove(s); }));
        buttons.Children.Add(ActionButton("プレビュー更新", Preview));
        editor.Children.Add(ActionButton("保存して使用", () => Save(true), true));
        editor.Children.Add(ActionButton("別名で保存", () => Save(false)));
        editor.Children.Add(ActionButton("キャンセル", dialog.Close));
        // Loading a preset replaces the draft with a clone of it and pushes every field back into
        // the controls, including the segments. The name box is refilled too, so a preset
        // overrides any typed name.
        presets.SelectionChanged += (_, _) =>
        {
            if (presets.SelectedItem is not TimelineProfile p) return;
            draft = WorkspaceFile.Clone(p);
            name.Text = p.Name;
            anchor.SelectedValue = draft.AnchorMode;
            customDate.SelectedDate = draft.CustomReferenceDate;
            useRange.IsChecked = draft.DisplayRange is not null;
            rangeValue.Text = (draft.DisplayRange?.Value ?? 12).ToString();
            rangeUnit.SelectedValue = draft.DisplayRange?.Unit ?? DurationUnit.Month;
            week.SelectedValue = draft.WeekStart;
            mode.SelectedValue = draft.WidthMode;
            // The collection is cleared and refilled rather than replaced, because the grid stays
            // bound to this instance.
            segments.Clear();
            foreach (var segment in draft.Segments) segments.Add(segment);
            Preview();
        };
        // Each control change redraws the preview. Many of these fire several times while a preset
        // loads, and each redraw starts from a cleared canvas.
        foreach (var box in new[] { name, rangeValue })
            box.TextChanged += (_, _) => Preview();
        foreach (var box in new ComboBox[] { anchor, week, mode, rangeUnit })
            box.SelectionChanged += (_, _) => Preview();
        useRange.Click += (_, _) => Preview();
        customDate.SelectedDateChanged += (_, _) => Preview();
        // CellEditEnding fires before the edited value is written to the segment, so the preview
        // is queued on the dispatcher to run after the commit.
        rows.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(Preview);
        dialog.Content = root;
        Dialogs.ApplyChrome(dialog);
        Preview();
        if (verify is not null && _testMode) dialog.Loaded += (_, _) => verify(dialog);
        // Save sets selected to the id it wrote, so a true result returns that id. For a save
        // under a new name, that is the new id, not the one passed in.
        return dialog.ShowDialog() == true ? selected : null;

        // With use true, the edited profile keeps its id (or gets a new one when created), becomes
        // the view's active profile, and Refresh runs. With use false, a new id is always minted,
        // so the profile it came from stays as it was.
        void Save(bool use)
        {
            // Controls with no selection fall back to the draft's values, or to Monday and
            // AutoFit. DisplayRange is set only when the box is checked and the text parses to a
            // positive int: "6" with Week gives six weeks, while "0" or "abc" leave it null.
            var profile = new TimelineProfile
            {
                Id = use ? selected ?? Guid.NewGuid() : Guid.NewGuid(),
                Name = name.Text.Trim(),
                AnchorMode = (AnchorMode)(anchor.SelectedValue ?? draft.AnchorMode),
                CustomReferenceDate = customDate.SelectedDate ?? draft.CustomReferenceDate,
                DisplayRange = useRange.IsChecked == true && int.TryParse(rangeValue.Text, out var range) && range > 0
                    ? new TimelineDuration { Value = range, Unit = (DurationUnit)(rangeUnit.SelectedValue ?? DurationUnit.Month) } : null,
                WeekStart = (DayOfWeek)(week.SelectedValue ?? DayOfWeek.Monday),
                WidthMode = (ScaleWidthMode)(mode.SelectedValue ?? ScaleWidthMode.AutoFit),
                Segments = [.. segments]
            };
            try
            {
                // Removing by id and then adding replaces an existing entry, which also moves it
                // to the end of the list. A new id simply appends.
                W.TimelineProfiles.RemoveAll(p => p.Id == profile.Id);
                W.TimelineProfiles.Add(profile);
                selected = profile.Id;
                if (use) { V.TimelineProfileId = profile.Id; Refresh(); }
                // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
                // Any exception in these steps is shown in the feedback line and keeps the dialog
                // open.
                dialog.DialogResult = true;
            }
            catch (Exception exception)
            {
                feedback.Text = exception.Message;
            }
        }

        void Preview()
        {
            if (anchor is null) return;
            try
            {
                // Unlike Save, empty choices here fall back to fixed defaults, including Today as
                // anchor and today's date, rather than to the draft.
                var probe = new TimelineProfile
                {
                    Name = name.Text.Trim(), AnchorMode = (AnchorMode)(anchor.SelectedValue ?? AnchorMode.Today),
                    CustomReferenceDate = customDate.SelectedDate ?? DateTime.Today,
                    DisplayRange = useRange.IsChecked == true && int.TryParse(rangeValue.Text, out var r) && r > 0
                        ? new TimelineDuration { Value = r, Unit = (DurationUnit)(rangeUnit.SelectedValue ?? DurationUnit.Month) } : null,
                    WeekStart = (DayOfWeek)(week.SelectedValue ?? DayOfWeek.Monday),
                    WidthMode = (ScaleWidthMode)(mode.SelectedValue ?? ScaleWidthMode.AutoFit),
                    Segments = [.. segments]
                };
                // A redraw draws a gray baseline 900 wide at y = 34, then one tick and one label
                // per segment.
                previewCanvas.Children.Clear();
                const double y = 34, width = 900;
                previewCanvas.Width = width;
                previewCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = y, X2 = width, Y2 = y, Stroke = Brushes.Gray, StrokeThickness = 2 });
                // Segments share the width equally whatever their duration: with three segments
                // the step is 300 and ticks fall at 0, 300 and 600. Max keeps an empty list from
                // dividing by zero.
                var step = width / Math.Max(1, segments.Count);
                var index = 0;
                foreach (var segment in segments)
                {
                    var x = index * step;
                    // Any scale other than Day, Week or Month is labelled as a year, and the unit
                    // switch below follows the same rule.
                    var scale = segment.ScaleType switch
                    {
                        TimelineScaleType.Day => "日",
                        TimelineScaleType.Week => "週",
                        TimelineScaleType.Month => "月",
                        _ => "年"
                    };
                    var unit = segment.DurationUnit switch
                    {
                        DurationUnit.Day => "日間",
                        DurationUnit.Week => "週間",
                        DurationUnit.Month => "か月",
                        _ => "年間"
                    };
                    previewCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = x, Y1 = y - 7, X2 = x, Y2 = y + 7, Stroke = Brushes.Black, StrokeThickness = 1 });
                    var label = new TextBlock
                    {
                        Text = segment.IsUntilEnd == true ? $"{scale} 終了まで" : $"{scale} {segment.DurationValue}{unit}",
                        Width = step
                    };
                    Canvas.SetLeft(label, x + 4);
                    Canvas.SetTop(label, y + 12);
                    previewCanvas.Children.Add(label);
                    index++;
                }
                // Preview errors land in the same feedback line as save errors.
                feedback.Text = $"{probe.Name}: {segments.Count} 区間";
            }
            catch (Exception exception)
            {
                feedback.Text = exception.Message;
            }
        }
    }


    /// <summary>
    /// Builds the four-unit picker and preselects the given unit.
    /// </summary>
    private static ComboBox DurationChoices(DurationUnit unit)
    {
        var combo = new ComboBox();
        BindChoices<DurationUnit>(combo, [
            new(DurationUnit.Day, "日間"), new(DurationUnit.Week, "週間"),
            new(DurationUnit.Month, "か月"), new(DurationUnit.Year, "年間")
        ]);
        combo.SelectedValue = unit;
        return combo;
    }


    /// <summary>
    /// Drives the timeline editor and the report output end to end, passing each result and its
    /// description to check. Screenshots and exported files are written into the output folder.
    /// </summary>
    private async Task VerifyTimelineReports(string output, Action<bool, string> check)
    {
        // An exception thrown inside the dialog callback is stored here and the dialog is closed
        // so that ShowDialog returns. The error is then rethrown.
        Exception dialogError = null;
        var saved = EditTimelineProfile(null, dialog =>
        {
            try
            {
                // The preset must be picked before the name is set, because loading a preset
                // overwrites the name box. The preset picker is found as the combo bound to a List
                // of TimelineProfile.
                VisualChildren<ComboBox>(dialog).First(c => c.ItemsSource is List<TimelineProfile>).SelectedIndex = 0;
                VisualChildren<TextBox>(dialog).First().Text = "検証用の可変時間軸";
                dialog.UpdateLayout();
                // Layout is updated first so the position and width read here are real. The
                // preview pane must start right of x = 500 within the dialog content and be wider
                // than 300.
                var scroll = VisualChildren<ScrollViewer>(dialog).First(s =>
                    s.Content is StackPanel ts && ts.Children.OfType<TextBlock>().Any(t => t.Text == "ライブプレビュー"));
                check(scroll.TranslatePoint(new Point(), (UIElement)dialog.Content).X > 500 &&
                      scroll.ActualWidth > 300, "時間軸設定とプレビューは重ならない別ペイン");
                var panel = (FrameworkElement)dialog.Content;
                // Renders the dialog content at 96 dpi and saves it as a PNG.
                var snapshot = new RenderTargetBitmap((int)panel.ActualWidth, (int)panel.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                snapshot.Render(panel);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(snapshot));
                using var file = File.Create(Path.Combine(output, "21-timeline-editor.png"));
                encoder.Save(file);
                // Raising Click runs Save(true), which sets DialogResult and lets
                // EditTimelineProfile return the new id.
                VisualChildren<Button>(dialog).First(b => b.Content?.ToString() == "保存して使用")
                    .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            catch (Exception exception) { dialogError = exception; dialog.Close(); }
        });
        if (dialogError is not null) throw dialogError;
        check(saved is not null && W.TimelineProfiles.Any(p => p.Id == saved && p.Name == "検証用の可変時間軸"),
            "時間軸管理UIから標準パターンを編集・保存");
        // Puts the saved profile on the view with a twelve-month span from today and no filters,
        // then opens the schedule page.
        V.TimelineProfileId = saved;
        V.DisplayStart = DateTime.Today;
        V.DisplayEnd = DateTime.Today.AddMonths(12);
        V.Filters = new ViewFilter();
        NavigateClick(new Button { Tag = "日程" }, new RoutedEventArgs());
        Refresh();
        // Each short delay yields so that queued dispatcher work, such as layout and rendering,
        // can run before the UI is read.
        await Task.Delay(80);
        UpdateLayout();
        // Copies the axis cells so the member view's axis can be compared element by element.
        var schedule = Gantt.Axis.Cells.ToList();
        QuickViewClick(new Button { Tag = "Member", Content = "担当者別" }, new RoutedEventArgs());
        check(V.TimelineProfileId == saved && Gantt.Axis.Cells.SequenceEqual(schedule), "担当者別への切替で可変時間軸を維持");
        CaptureWindow(Path.Combine(output, "22-variable-timeline.png"));

        V.PaginationPolicy = new PaginationPolicy { PageMode = PageMode.FixedPageCount, PageCount = 2, KeepGroupsTogether = false };
        _outputOptions = new ReportOptions { Title = "可変時間軸・共通レイアウト検証", Summary = false, Milestones = false };
        // Clearing the cached output state and the cached page forces the output page to be
        // rebuilt with these options.
        _outputView = _outputTemplate = _outputStyle = null; _outputSize = null;
        _pageCache.Remove("出力");
        NavigateClick(new Button { Tag = "出力" }, new RoutedEventArgs());
        await Task.Delay(80);
        UpdateLayout();
        // The two pages must share one layout object by reference, not merely hold equal ones.
        check(_outputSlides.Count == 2 && ReferenceEquals(_outputSlides[0].Layout, _outputSlides[1].Layout),
            "出力UIで2ページが同じLayoutSpecを参照");
        var editor = FindVisual<PaginationEditor>(OtherPage);
        // Changes made through the pagination editor's first combo and text box must re-paginate
        // to three pages that share one font size.
        VisualChildren<ComboBox>(editor).First().SelectedValue = PageMode.FixedPageCount;
        VisualChildren<TextBox>(editor).First().Text = "3";
        await Task.Delay(80);
        UpdateLayout();
        check(_outputSlides.Count == 3 && _outputSlides.Select(p => p.Layout.FontSize).Distinct().Count() == 1,
            "ページ設定UIの変更を全ページの共通サイズへ反映");
        CaptureWindow(Path.Combine(output, "23-block-preview.png"));
        var reportSlides = _outputSlides.ToList();
        RasterReportWriter.WritePdf(Path.Combine(output, "variable-block.pdf"), reportSlides);
        var files = RasterReportWriter.WritePng(Path.Combine(output, "variable-block.png"), reportSlides);
        PowerPointWriter.Write(Path.Combine(output, "variable-block.pptx"), reportSlides);
        // Reading the PDF as ASCII is enough to find the page tree's /Count entry, which must
        // report three pages.
        var pdfText = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(output, "variable-block.pdf")));
        check(pdfText.Contains("/Count 3") && files.Count == 3 && files.All(File.Exists),
            "PPTXと同じ3ページの共通シーンをPDF・PNGへ出力");

        // Leaving and returning to the output page must keep the three-page setting.
        NavigateClick(new Button { Tag = "日程" }, new RoutedEventArgs());
        NavigateClick(new Button { Tag = "出力" }, new RoutedEventArgs());
        await Task.Delay(80);
        check(_outputSlides.Count == 3, "ブロックごとのページ設定を画面往復で保持");
        // Round-trips the workspace through a file to confirm that the active view keeps the saved
        // profile id and that the profile itself is stored.
        var path = Path.Combine(output, "variable-timeline.brarivo");
        WorkspaceFile.Write(path, W);
        var loaded = WorkspaceFile.Read(path);
        check(loaded.Settings.ActiveView.TimelineProfileId == saved &&
              loaded.TimelineProfiles.Any(p => p.Id == saved), "UIで保存した可変時間軸をWorkspaceで再読込");
        // After the window shrinks, at least one scroll viewer on the output page must be able to
        // scroll vertically.
        Width = 1050;
        Height = 650;
        await Task.Delay(80);
        UpdateLayout();
        CaptureWindow(Path.Combine(output, "24-block-small-window.png"));
        check(VisualChildren<ScrollViewer>(OtherPage).Any(s => s.ScrollableHeight > 0),
            "小さい出力画面で設定欄を縦スクロール可能");
    }
}
