/*
 * Builds the window's report output page and exports slides from it. Non-Pro licenses get a
 * simpler page that previews and saves the current view as PDF or PNG. The Pro page reads its
 * options from controls into the shared `_outputOptions` and rebuilds the slides through
 * `ReportEngine`. Every option change goes through `Status`, which rebuilds `_outputSlides`,
 * redraws the thumbnail strip and preview, and lists each block's pages. Template, size, style and
 * view choices are stored in `_output*` fields, so they survive a rebuild of the page. Exports
 * check the license feature, commit pending edits, build fresh slides and then ask for a file
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

partial class MainWindow
{
    /// <summary>
    /// Chooses between the Pro and free layouts; everything after the license check builds the Pro
    /// page with local controls that the nested functions capture.
    /// </summary>
    void ShowOutputPage()
    {
        // Without Pro the free page is built instead, and the return keeps any Pro controls from
        // being created.
        if (!_license.Features.IsPro)
        {
            ShowFreeOutputPage();
            return;
        }
        // Clearing first means calling this again replaces the previous page rather than stacking
        // a second one.
        OtherPage.Children.Clear();
        var workArea = new Grid();
        // Sets up a 330 px options column beside a preview column that takes the remaining width,
        // with a fixed 125 px row under the preview for thumbnails.
        workArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        workArea.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        workArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        workArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(125) });
        OtherPage.Children.Add(workArea);
        var optionsPanel = new StackPanel { Margin = new Thickness(14) };
        // Spanning both rows puts the options card beside both the preview and the thumbnail
        // strip.
        var optionsCard = Card(new ScrollViewer { Content = optionsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }); Grid.SetRowSpan(optionsCard, 2);
        workArea.Children.Add(optionsCard);
        var previewBox = new Viewbox
        {
            Stretch = Stretch.Uniform, Margin = new Thickness(20)
        };
        var previewInfo = Note("");
        previewInfo.Margin = new Thickness(20, 10, 20, 0); previewInfo.SetValue(DockPanel.DockProperty, Dock.Top);
        var pane = new DockPanel();
        Grid.SetColumn(pane, 1);
        // The info note is docked to the top and added first, so the preview box, added last,
        // fills the rest of the DockPanel by default.
        pane.Children.Add(previewInfo);
        pane.Children.Add(previewBox);
        workArea.Children.Add(pane);
        var thumbnailPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        var navigator = new ScrollViewer
        {
            Content = thumbnailPanel, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetColumn(navigator, 1); Grid.SetRow(navigator, 1);
        workArea.Children.Add(navigator);
        optionsPanel.Children.Add(Heading("PowerPointレポート", 21));
        var views = new ComboBox();
        // Guid.Empty stands for the live view, including unsaved settings; saved view templates
        // follow it.
        var viewChoices = new[] { new Choice<Guid>(Guid.Empty, "現在の表示（未保存の設定を含む）") }.Concat(W.ViewTemplates.Select(v => new Choice<Guid>(v.Id, v.Name))).ToList();
        // A stored `_outputView` that is null or matches no choice falls back to the live view.
        BindChoices(views, viewChoices); views.SelectedValue = viewChoices.Any(c => c.Value == _outputView) ? _outputView : Guid.Empty; Field(optionsPanel, "出力元ビュー", views);
        var title = new TextBox { Text = _outputOptions.Title };
        Field(optionsPanel, "レポートタイトル", title);
        var date = new DatePicker { SelectedDate = _outputOptions.Date };
        Field(optionsPanel, "報告日", date);
        var sources = new ComboBox();
        BindChoices(sources, new[] { new Choice<Guid>(Guid.Empty, "Current") }.Concat(W.Snapshots.Select(s => new Choice<Guid>(s.Id, s.Name))));
        // A remembered snapshot is reselected only if a snapshot with that Id still exists;
        // otherwise current data (Guid.Empty) is used.
        sources.SelectedValue = W.Snapshots.Any(s => s.Id == _outputOptions.SnapshotId) ? _outputOptions.SnapshotId : Guid.Empty;
        Field(optionsPanel, "日程データ", sources);
        // Prefers the template picked earlier on this page, then the view's own report template.
        var templates = new ComboBox { ItemsSource = W.ReportTemplates, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = _outputTemplate ?? V.ReportTemplateId };
        // If neither Id matches a template, the first template is selected so `BuildSlides` has
        // one whenever any exist.
        if (templates.SelectedIndex < 0 && W.ReportTemplates.Count > 0)
            templates.SelectedIndex = 0;
        Field(optionsPanel, "レポートテンプレート", templates);
        // Size precedence is the earlier page choice, then the template's SlideSize, then "16:9".
        var size = Options(new[] { "16:9", "4:3", "A4横" }, _outputSize ?? (templates.SelectedItem as ReportTemplate)?.SlideSize ?? "16:9");
        Field(optionsPanel, "スライドサイズ", size);
        var styles = new ComboBox
        {
            ItemsSource = W.StylePresets, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = _outputStyle ?? V.StylePresetId
        }; Field(optionsPanel, "テーマ（既定スタイル）", styles);
        optionsPanel.Children.Add(Heading("含める内容", 15));
        var summary = Toggle(optionsPanel, "全体サマリー", _outputOptions.Summary);
        var schedule = Toggle(optionsPanel, "日程", _outputOptions.Schedule);
        var projects = Toggle(optionsPanel, "プロジェクト別進捗", _outputOptions.ProjectProgress);
        var milestones = Toggle(optionsPanel, "主要マイルストーン", _outputOptions.Milestones);
        var changes = Toggle(optionsPanel, "Baselineからの変更点", _outputOptions.Changes);
        var risks = Toggle(optionsPanel, "リスク・課題", _outputOptions.Risks);
        var resources = Toggle(optionsPanel, "担当者・簡易稼働", _outputOptions.Resources);
        var notes = Toggle(optionsPanel, "タスクのメモ", _outputOptions.Notes);
        var important = Toggle(optionsPanel, "重要タスクに限定", _outputOptions.ImportantOnly);
        var overlay = Toggle(optionsPanel, "Baselineの旧日程を重ねる", _outputOptions.Overlay);
        optionsPanel.Children.Add(Heading("ブロックごとのページ設定", 15));
        // Each name is paired with a view Id through `ReportOptions.BlockKey` to form the keys of
        // per-block pagination policies.
        var blockNames = new[] { "全体サマリー", "日程", "プロジェクト別進捗", "主要マイルストーン", "変更点", "リスク・課題", "担当者・簡易稼働", "メモ" };
        var blockSelector = new ComboBox();
        Field(optionsPanel, "出力構成（ビュー / 内容）", blockSelector);
        var policyHost = new Border(); optionsPanel.Children.Add(policyHost);
        var blockChoices = new List<Choice<string>>();
        // One choice is made per view and block. DistinctBy keeps a view only once when V shares
        // an Id with a saved template, so V plus two distinct templates gives 3 × 8 = 24 entries.
        foreach (var view in new[] { V }.Concat(W.ViewTemplates).DistinctBy(v => v.Id))
            for (var index = 0; index < blockNames.Length; index++)
                blockChoices.Add(new Choice<string>(ReportOptions.BlockKey(view.Id, blockNames[index]), view.Name + " / " + blockNames[index]));
        BindChoices(blockSelector, blockChoices);
        // Editors are cached per block key, so switching blocks and back keeps an editor's unsaved
        // state.
        var policies = new Dictionary<string, PaginationEditor>();
        var edited = new HashSet<string>();
        var status = Note("");
        optionsPanel.Children.Add(status);
        // Gathers the page's state and callbacks into one object that the helper handlers receive
        // instead of the locals.
        var page = new OutputPageState { owner = this, editedPolicies = edited, status = status, previewInfo = previewInfo };
        page.render = RenderOutputPreview; page.refresh = Status;
        // The handler is attached before the initial selection is set, so ShowPolicyEditor also
        // runs for the default "日程" block.
        blockSelector.SelectionChanged += (_, _) => ShowPolicyEditor();
        // Starts on the schedule block of the selected view. `SelectedView` also records the view
        // choice in `_outputView`.
        blockSelector.SelectedValue = ReportOptions.BlockKey(SelectedView().Id, "日程");
        optionsPanel.Children.Add(ActionButton("PowerPointを生成", Generate, true));
        // Slides are built at click time from the current control values, then handed to
        // `ExportRaster`.
        optionsPanel.Children.Add(ActionButton("PDFを保存", () => Run(() => ExportRaster("pdf", BuildSlides())), false));
        optionsPanel.Children.Add(ActionButton("PNGを保存", () => Run(() => ExportRaster("png", BuildSlides())), false));
        optionsPanel.Children.Add(Heading("複数ビューを一括出力", 15));
        optionsPanel.Children.Add(Note("保存済みの表示テンプレートを順番に1つの資料へまとめます。"));
        optionsPanel.Children.Add(ActionButton("全ビューをPDFへ", () => ExportBatch("pdf"), false));
        optionsPanel.Children.Add(ActionButton("全ビューをPowerPointへ", () => ExportBatch("pptx"), false));
        views.SelectionChanged += (_, _) => { RenderOutputPreview(); Status(); };
        // A template change also adopts the template's slide size when it defines one; otherwise
        // the previous size is kept.
        templates.SelectionChanged += (_, _) => { _outputTemplate = templates.SelectedValue as Guid?; _outputSize = (templates.SelectedItem as ReportTemplate)?.SlideSize ?? _outputSize; Status(); };
        size.SelectionChanged += (_, _) => { _outputSize = size.SelectedItem as string; Status(); };
        styles.SelectionChanged += (_, _) => { _outputStyle = styles.SelectedValue as Guid?; Status(); };
        // A data source change affects the slide contents, so thumbnails are rebuilt before
        // `Status` runs.
        sources.SelectionChanged += (_, _) => { RefreshOutputThumbnails(); Status(); };
        title.TextChanged += (_, _) => Status(); date.SelectedDateChanged += (_, _) => Status();
        // CheckBoxes raise Click on user toggles, which triggers a full rebuild through `Status`.
        foreach (var box in new[] { summary, schedule, projects, milestones, changes, risks, resources, notes, important, overlay })
            box.Click += (_, _) => Status();
        // Builds the first preview once all controls and handlers exist.
        RefreshOutputThumbnails();

        // Shows the selected block's pagination editor; each block keeps one editor, whose changes
        // become that block's policy.
        void ShowPolicyEditor()
        {
            // Nothing is shown while no block is selected.
            if (blockSelector.SelectedValue is not string key) return;
            if (!policies.TryGetValue(key, out var editor))
            {
                var scope = new PolicyKeyScope { Key = key, Page = page };
                var view = new[] { V }.Concat(W.ViewTemplates).First(scope.Matches);
                // Policy precedence is the block's saved policy, then the view's, then the
                // selected report template's, then a default `PaginationPolicy`.
                editor = policies[key] = new PaginationEditor(_outputOptions.BlockPolicies.GetValueOrDefault(key) ?? view.PaginationPolicy ?? (templates.SelectedItem as ReportTemplate)?.PaginationPolicy ?? new PaginationPolicy(), W);
                editor.Changed += new PolicyEditorScope { LocalEditor = editor, Scope = scope }.Apply;
            }
            // Replaces whatever editor was hosted before with this block's editor.
            policyHost.Child = editor;
        }
        ViewTemplate SelectedView()
        {
            // Storing the selection here keeps the chosen view when the page is rebuilt.
            _outputView = views.SelectedValue as Guid?;
            // Null or Guid.Empty means the live view V. Otherwise the saved template with that Id
            // is used, and Single requires exactly one match.
            return _outputView is Guid id && id != Guid.Empty ? W.ViewTemplates.Single(new TemplateIdMatch { Id = id }.Matches) : V;
        }
        // Reads the options from the page and builds the selected view, or every saved view for a
        // batch, with the chosen template, size and style.
        List<ReportSlide> BuildSlides(List<ViewTemplate>? batch = null)
        {
            // Control values are written back into `_outputOptions` before every build, so the
            // stored options always match the last build.
            _outputOptions.Title = title.Text.Trim();
            // With no date picked, the report uses today.
            _outputOptions.Date = date.SelectedDate ?? DateTime.Today;
            // The current data choice (Guid.Empty) is stored as null.
            _outputOptions.SnapshotId = sources.SelectedValue is Guid snapshot && snapshot != Guid.Empty ? snapshot : null;
            (_outputOptions.Summary, _outputOptions.Schedule, _outputOptions.ProjectProgress, _outputOptions.Milestones, _outputOptions.Changes) = (summary.IsChecked == true, schedule.IsChecked == true, projects.IsChecked == true, milestones.IsChecked == true, changes.IsChecked == true);
            (_outputOptions.Risks, _outputOptions.Resources, _outputOptions.Notes, _outputOptions.ImportantOnly, _outputOptions.Overlay) = (risks.IsChecked == true, resources.IsChecked == true, notes.IsChecked == true, important.IsChecked == true, overlay.IsChecked == true);
            // Falls back to a new `ReportTemplate` when the clone result is null. The size
            // override is then set on this object.
            var report = WorkspaceFile.Clone(templates.SelectedItem as ReportTemplate) ?? new ReportTemplate();
            report.SlideSize = _outputSize ?? report.SlideSize;
            // The style override is set on the result of Clone rather than on the view
            // `SelectedView` returns.
            var view = WorkspaceFile.Clone(SelectedView());
            view.StylePresetId = styles.SelectedValue as Guid? ?? view.StylePresetId;
            // The view and style override only feed a single-view build; a batch is built from the
            // given view list.
            return batch == null ? ReportEngine.Build(W, view, report, _outputOptions) : ReportEngine.BuildBatch(W, batch, report, _outputOptions);
        }
        // A single-view PowerPoint export gated by the PowerPointExport feature.
        void Generate() => Export("pptx", Feature.PowerPointExport, null);
        // A batch export covers every saved view template and is gated by BatchExport.
        void ExportBatch(string format) => Export(format, Feature.BatchExport, W.ViewTemplates);
        void Export(string format, Feature feature, List<ViewTemplate>? batch) => Run(() =>
        {
            // Short-circuit order means `CommitPending` runs only when the feature is available. A
            // false result from either check ends the export silently.
            if (!_license.Features.IsAvailable(feature) || !CommitPending()) return;
            // Drafts are committed before building so the slides include them.
            CommitPageDrafts();
            // Slides are built before the dialog opens, so a build error stops the export before a
            // path is asked for.
            var slides = BuildSlides(batch);
            // Batch exports get a "-全ビュー" suffix on the title-based file name.
            var dialog = new SaveFileDialog { Filter = format == "pdf" ? "PDF 文書 (*.pdf)|*.pdf" : "PowerPoint プレゼンテーション (*.pptx)|*.pptx", DefaultExt = "." + format, FileName = ExportFileName(_outputOptions.Title + (batch == null ? "" : "-全ビュー"), format), OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            // Any format other than "pdf" is written as PowerPoint.
            if (format == "pdf") RasterReportWriter.WritePdf(dialog.FileName, slides); else PowerPointWriter.Write(dialog.FileName, slides);
            status.Text = $"保存しました: {dialog.FileName}\n{slides.Count}ページ";
            UpdateStatus(format.ToUpperInvariant() + "を保存しました");
        });
        // Draws the selected slide in the large preview.
        void RenderOutputPreview()
        {
            // With no slides the preview is left as is, for example showing a build error.
            if (_outputSlides.Count == 0) return;
            // A rebuild can shrink the slide list, so the index is clamped; index 7 with 5 slides
            // becomes 4.
            _outputSlideIndex = Math.Clamp(_outputSlideIndex, 0, _outputSlides.Count - 1);
            var slide = _outputSlides[_outputSlideIndex];
            previewBox.Child = new ReportCanvas(slide);
            previewInfo.Text = $"{_outputSlideIndex + 1} / {_outputSlides.Count}　{slide.BlockName} {slide.BlockPageNumber} / {slide.BlockPageCount}" + (slide.Layout?.Warning is { Length: > 0 } warning ? "\n" + warning : "");
        }
        // Rebuilds the slides and the thumbnail strip; a build error is shown in place of the
        // preview.
        void RefreshOutputThumbnails()
        {
            // The strip is cleared first, so a failed build leaves it empty.
            thumbnailPanel.Children.Clear();
            try { _outputSlides = BuildSlides(); }
            catch (Exception ex) { _outputSlides = []; previewBox.Child = Note(ex.Message); status.Text = previewInfo.Text = ex.Message; return; }
            for (var i = 0; i < _outputSlides.Count; i++)
            {
                var thumbnail = new Button { Content = new Viewbox { Child = new ReportCanvas(_outputSlides[i]), Width = 150, Height = 86 }, Padding = new Thickness(3), Margin = new Thickness(4), ToolTip = _outputSlides[i].BlockName };
                // The index is stored in a new object per button. A lambda would capture the
                // single shared loop variable i and see its final value.
                thumbnail.Click += new PageIndexScope { Index = i, Page = page }.Select_Click;
                thumbnailPanel.Children.Add(thumbnail);
            }
            // Redraws the large preview for the current index against the new slides.
            RenderOutputPreview();
        }
        // Applies the changed options and reports the page count and layout of each block.
        void Status()
        {
            // Every option change rebuilds all slides before the summary is written.
            RefreshOutputThumbnails();
            // Writes one line per block via `DescribeBlock`. The line is skipped when there are no
            // slides, so an error message stays visible.
            if (_outputSlides.Count > 0) status.Text = string.Join("\n", ReportPackage.FromSlides(_outputSlides).Blocks.Select(DescribeBlock));
        }
    }

    /// <summary>
    /// Lays out the free page: options on the left, a preview card on the right, and a page bar
    /// below the preview.
    /// </summary>
    void ShowFreeOutputPage()
    {
        OtherPage.Children.Clear();
        var area = new Grid();
        area.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(385) });
        area.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        OtherPage.Children.Add(area);
        var panel = new StackPanel { Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Stretch };
        area.Children.Add(panel);
        var dock = new DockPanel { Margin = new Thickness(12, 20, 24, 20) };
        Grid.SetColumn(dock, 1); area.Children.Add(dock);
        var pageBar = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center
        };
        // The page bar is docked to the bottom and added before the card, so the card fills the
        // remaining space.
        dock.Children.Add(pageBar); DockPanel.SetDock(pageBar, Dock.Bottom);
        var preview = new Viewbox
        {
            Stretch = Stretch.Uniform, Margin = new Thickness(12)
        };
        dock.Children.Add(Card(preview));
        panel.Children.Add(Heading("日程を出力", 23)); panel.Children.Add(Note("現在の表示を PDF または PNG に保存します。複数ページの PNG は連番ファイルになります。"));
        // A blank saved title defaults to the workspace name.
        var title = new TextBox { Text = string.IsNullOrWhiteSpace(_outputOptions.Title) ? W.Name : _outputOptions.Title };
        Field(panel, "タイトル", title);
        // The editor starts from the view's policy or a default one. Its changes only re-render
        // this page's preview.
        var pagination = new PaginationEditor(V.PaginationPolicy ?? new PaginationPolicy(), W);
        Field(panel, "ページ設定", pagination);
        var status = Note(""); panel.Children.Add(status);
        // pages is captured by the export buttons and RenderFreePages, so exports
        // always use the most recently rendered pages.
        var pages = new List<ReportSlide>();
        panel.Children.Add(ActionButton("PDFを保存", () => Run(() => { if (ExportRaster("pdf", pages)) UpdateStatus("PDFを保存しました"); }), true));
        panel.Children.Add(ActionButton("PNGを保存", () => Run(() => { if (ExportRaster("png", pages)) UpdateStatus("PNGを保存しました"); }), false));
        // Hands the controls to `ReportPreview`, whose `Reload` produces the pages shown and
        // exported here.
        var free = new ReportPreview { Owner = this, Title = title, Pagination = pagination, Preview = preview, PageBar = pageBar, Status = status };
        // Pagination and title edits both re-render the pages, so the export buttons see the
        // result.
        pagination.Changed += () => RenderFreePages();
        title.TextChanged += (_, _) => RenderFreePages();
        RenderFreePages();
        void RenderFreePages() { free.Reload(); pages = free.Pages; }
    }

    /// <summary>
    /// Returns true only when a file was written. It returns false when the format's feature is
    /// unavailable or the dialog is cancelled.
    /// </summary>
    bool ExportRaster(string format, IReadOnlyList<ReportSlide> slides)
    {
        // PDF and PNG are licensed separately, and any format other than "pdf" is treated as PNG.
        if (!_license.Features.IsAvailable(format == "pdf" ? Feature.PdfExport : Feature.PngExport)) return false;
        var dialog = new SaveFileDialog
        {
            Filter = format == "pdf" ? "PDF 文書 (*.pdf)|*.pdf" : "PNG 画像 (*.png)|*.png", DefaultExt = "." + format, FileName = ExportFileName(_outputOptions.Title, format), OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return false;
        // The same slide list goes either to one PDF or to the PNG writer.
        if (format == "pdf") RasterReportWriter.WritePdf(dialog.FileName, slides); else RasterReportWriter.WritePng(dialog.FileName, slides);
        UpdateStatus(format.ToUpperInvariant() + "を保存しました: " + dialog.FileName);
        return true;
    }
}
