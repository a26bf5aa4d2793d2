/*
 * Provides the main window's commands for deleting projects or items, editing one schedule task in
 * a modal dialog and checking that the Gantt header lines up with its bars, and it builds the
 * report output page. Edits to data go through _store.Execute, which is given a label and a change
 * applied to the workspace w, and Refresh redraws the window afterwards. On the report page, local
 * functions share the captured controls: CommitOptions copies the control values into
 * _outputOptions, and ReportEngine then builds slides from W, the current view, the current report
 * template and those options. Page-split editors are cached per block key, and only the ones the
 * user changed are written back.
 */
using Brarivo.Core;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Deletes either one project subtree or the selected items with their descendants. If
    /// CommitPending returns false, nothing is deleted and the selection is kept.
    /// </summary>
    private void DeleteSelectedCommand(object? sender)
    {
        if (!CommitPending()) return;
        // The tree's selection is used only when the command comes from the tree. Otherwise node
        // stays null and the ids come from SelectedIds.
        var node = IsTreeCommand(sender) ? StructureTree.SelectedItem as TreeNode : null;
        if (node is not null && node.IsProject)
        {
            if (!Confirm($"「{node.Name}」と子プロジェクト・日程を削除しますか？取り消し可能です。")) return;
            _store.Execute("プロジェクト削除", w =>
            {
                // Builds the transitive set of descendant projects by repeating passes until a
                // pass adds nothing. For example, if A is the parent of B and B of C, and C is
                // listed before B, pass one adds only B, pass two adds C, and pass three adds
                // nothing and ends the loop.
                var ids = new HashSet<Guid> { node.Id };
                bool changed;
                do
                {
                    changed = false;
                    foreach (var p in w.Projects)
                        if (p.ParentId is { } parent && ids.Contains(parent))
                            changed |= ids.Add(p.Id);
                } while (changed);
                // These ids are taken before the schedules are removed, so that links pointing at
                // them can be stripped from the surviving items afterwards.
                var removedSchedules = w.ScheduleItems.Where(i => ids.Contains(i.ProjectId)).Select(i => i.Id).ToHashSet();
                w.Projects.RemoveAll(p => ids.Contains(p.Id));
                w.ScheduleItems.RemoveAll(i => ids.Contains(i.ProjectId));
                // Leaves no surviving item with a predecessor id that belongs to a removed
                // schedule.
                foreach (var i in w.ScheduleItems) i.PredecessorIds.RemoveAll(removedSchedules.Contains);
            });
        }
        else
        {
            // When nothing is selected in the list, the current detail selection is the fallback
            // target.
            var targets = node is null ? SelectedIds() : [node.Id];
            if (targets.Count == 0 && _selected is not null) targets.Add(_selected.Value);
            if (targets.Count == 0) return;
            // Distinct makes an item that is reachable from two selected targets count only once
            // in the confirmation count.
            var count = targets.SelectMany(_store.Descendants).Distinct().Count();
            if (!Confirm($"選択項目と子階層 {count}件を削除しますか？取り消し可能です。")) return;
            _store.Delete(targets);
        }
        // The detail state is cleared because the item it described may no longer exist.
        _detailOriginal = null;
        _selected = null;
        Refresh("削除しました。Ctrl+Zで元に戻せます");
    }

    /// <summary>
    /// Waits for layout and rendering to settle, then reports three checks through check as a pass
    /// flag plus a label.
    /// </summary>
    private async Task VerifyGanttAlignmentAsync(Action<bool, string> check)
    {
        await Task.Delay(150);
        UpdateLayout();
        await Task.Delay(100);
        // The header is shifted by a TranslateTransform rather than scrolled, so its X must be the
        // negative of the scroll offset. For example, an offset of 240 needs X = -240, which gives
        // a sum of 0.
        var moved = ((TranslateTransform)AxisHeader.RenderTransform).X;
        check(Math.Abs(moved + GanttScroll.HorizontalOffset) < 0.1, "日付見出し全体とバーの横スクロール位置が一致");
        // Only Borders with a height of 25 are treated as date cells. They are compared by index
        // with the axis cells using a 0.1 px tolerance, and a count mismatch fails the check.
        var headerCells = AxisHeader.Children.OfType<Border>().Where(b => b.Height == 25).ToList();
        check(headerCells.Count == Gantt.Axis.Cells.Count && headerCells.Select((b, i) => Math.Abs(Canvas.GetLeft(b) - Gantt.Axis.Cells[i].X) < 0.1 && Math.Abs(b.Width - Gantt.Axis.Cells[i].Width) < 0.1).All(x => x),
            "全日付セルの開始位置・幅がバーの軸と一致");
        // Converts the left and right edges of the viewport to dates. The check requires both to
        // fall within the axis range and the axis width to cover the viewport.
        var first = Gantt.Axis.ToDate(GanttScroll.HorizontalOffset);
        var last = Gantt.Axis.ToDate(GanttScroll.HorizontalOffset + GanttScroll.ViewportWidth);
        check(first >= Gantt.Axis.Start && last < Gantt.Axis.EndExclusive &&
              Gantt.Axis.Width >= GanttScroll.HorizontalOffset + GanttScroll.ViewportWidth,
            "表示領域の右端までカレンダーが途切れない");
    }

    /// <summary>
    /// The edit is applied only after the dialog is confirmed with a non-blank name and a start
    /// date that is not later than the end date.
    /// </summary>
    private void EditSelectedTask()
    {
        var id = _selected;
        if (id is null) return;
        var item = W.ScheduleItems.FirstOrDefault(i => i.Id == id.Value);
        if (item is null) return;
        var name = new TextBox { Text = item.Name };
        var start = new DatePicker { SelectedDate = item.StartDate };
        var end = new DatePicker { SelectedDate = item.EndDate };
        // The status can be edited only for a task that no schedule item names as its parent.
        var status = new ComboBox { ItemsSource = Enum.GetValues<ItemStatus>(), SelectedItem = item.Status, IsEnabled = W.ScheduleItems.All(i => i.ParentId != item.Id) };
        // Names are joined with "、". Every assignee id must match a member, because First is used
        // to look it up.
        var assignee = new TextBox { Text = string.Join("、", item.AssigneeIds.Select(a => W.Members.First(m => m.Id == a).Name)) };
        var deliverable = new TextBox { Text = item.Deliverable };
        var dialog = new Window
        {
            Title = "タスクの編集", Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            Content = new StackPanel
            {
                Margin = new Thickness(18), Width = 390, Children =
                {
                    Label("タスク名"), name, Label("開始日"), start, Label("終了日"), end,
                    Label("状態（子を持つタスクは子から集約）"), status, Label("担当者"), assignee, Label("成果物"), deliverable,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0),
                        Children =
                        {
                            new Button { Content = "更新", MinWidth = 82, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) },
                            new Button { Content = "キャンセル", MinWidth = 82, IsCancel = true },
                        },
                    },
                },
            },
        };
        dialog.Focusable = true;
        ((Button)((StackPanel)((StackPanel)dialog.Content).Children[^1]).Children[0]).Click += (_, _) =>
        { dialog.DialogResult = true; dialog.Close(); };
        ((Button)((StackPanel)((StackPanel)dialog.Content).Children[^1]).Children[1]).Click += (_, _) => dialog.Close();
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(name.Text)) return;
        // A cleared picker falls back to the stored date before the comparison. For example, if
        // the start is cleared with a stored start on the 5th and the end is set to the 3rd, an
        // error is shown.
        if ((start.SelectedDate ?? item.StartDate) > (end.SelectedDate ?? item.EndDate)) { Error("終了日は開始日以降にしてください。"); return; }
        // The item is looked up again by id inside the store's workspace w, because the change is
        // applied there, not to the W item that was used to fill the dialog.
        _store.Execute("日程の更新", w =>
        {
            var target = w.ScheduleItems.First(i => i.Id == id.Value);
            target.Name = name.Text.Trim();
            target.StartDate = start.SelectedDate ?? target.StartDate;
            target.EndDate = end.SelectedDate ?? target.EndDate;
            target.Status = (ItemStatus)(status.SelectedItem ?? target.Status);
            // The assignee text is split into names, and Resolve maps them to the member ids that
            // are stored.
            target.AssigneeIds = MemberDirectory.Resolve(w, GridRow.Split(assignee.Text));
            target.Deliverable = deliverable.Text.Trim();
        });
        // Reselects the edited item in both the list and the Gantt chart before redrawing.
        Select(id.Value);
        Gantt.SelectedId = id;
        Refresh();
    }

    /// <summary>
    /// Builds the report page from _outputOptions and the stored output selections. Most control
    /// changes re-render the preview.
    /// </summary>
    private void RenderReport()
    {
        var panel = new StackPanel { Margin = new Thickness(20) };
        void Add(UIElement element) => panel.Children.Add(element);
        Add(Heading("定型フォーマット反復出力"));
        var title = new TextBox { Text = _outputOptions.Title };
        var date = new DatePicker { SelectedDate = _outputOptions.Date };
        var views = new ComboBox
        {
            DisplayMemberPath = nameof(ViewTemplate.Name),
            SelectedValuePath = nameof(ViewTemplate.Id), ItemsSource = Views(), SelectedValue = _outputView,
        };
        var styles = new ComboBox
        {
            DisplayMemberPath = nameof(StylePreset.Name),
            SelectedValuePath = nameof(StylePreset.Id), ItemsSource = EditableStyles(), SelectedValue = _outputStyle,
        };
        var templates = new ComboBox
        {
            DisplayMemberPath = nameof(ReportTemplate.Name),
            SelectedValuePath = nameof(ReportTemplate.Id), ItemsSource = EditableReports(), SelectedValue = _outputTemplate,
        };
        var size = new ComboBox { ItemsSource = new[] { ReportSlide16x9, ReportSlideA4Landscape, ReportSlideA4Portrait }, SelectedItem = _outputSize };
        var snapshots = new ComboBox
        {
            DisplayMemberPath = nameof(Snapshot.Name),
            SelectedValuePath = nameof(Snapshot.Id), ItemsSource = W.Snapshots, SelectedValue = _outputOptions.SnapshotId,
        };
        var summary = new CheckBox { Content = "要約文", IsChecked = _outputOptions.Summary };
        var schedule = new CheckBox { Content = "ガント", IsChecked = _outputOptions.Schedule };
        var projects = new CheckBox { Content = "進捗集約", IsChecked = _outputOptions.ProjectProgress };
        var milestones = new CheckBox { Content = "マイルストーン", IsChecked = _outputOptions.Milestones };
        var changes = new CheckBox { Content = "変更履歴", IsChecked = _outputOptions.Changes };
        var risks = new CheckBox { Content = "リスク・判断", IsChecked = _outputOptions.Risks };
        var resources = new CheckBox { Content = "資料・共有", IsChecked = _outputOptions.Resources };
        var notes = new CheckBox { Content = "ノート", IsChecked = _outputOptions.Notes };
        var important = new CheckBox { Content = "重要変更のみ", IsChecked = _outputOptions.ImportantOnly };
        var overlay = new CheckBox { Content = "前版以降を差分表示", IsChecked = _outputOptions.Overlay };
        // One choice per view and block, valued by the block key that the policies are stored under.
        var blocks = new[] { V }.Concat(W.ViewTemplates).DistinctBy(v => v.Id).SelectMany(v => new[] { "全体サマリー", "日程", "プロジェクト別進捗", "主要マイルストーン", "変更点", "リスク・課題", "担当者・簡易稼働", "メモ" }.Select(b => new Choice<string>(ReportOptions.BlockKey(v.Id, b), v.Name + " / " + b))).ToList();
        var blockSelector = new ComboBox
        {
            ItemsSource = blocks,
            DisplayMemberPath = nameof(Choice<string>.Name),
            SelectedValuePath = nameof(Choice<string>.Value),
            MinWidth = 220,
        };
        // Editors are kept per block key across selection changes. editedPolicies records which
        // keys the user changed, so only those are stored in BlockPolicies.
        var policyEditors = new Dictionary<string, PaginationEditor>();
        var editedPolicies = new HashSet<string>();
        Border policyHost = new();
        var policyEditor = Group("ページ割り",
            StackPanel("横", LabeledCombo("ブロック", blockSelector)),
            policyHost);
        var status = new TextBlock { Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap };
        var previewInfo = new TextBlock { Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        void UpdateBlockPolicy()
        {
            if (blockSelector.SelectedValue is not string key) return;
            var view = new[] { V }.Concat(W.ViewTemplates).First(v => key.StartsWith(v.Id + "/"));
            // Precedence order: the policy already stored for the block, then the view's own
            // policy, then the selected template's policy, then a new default.
            var policy = _outputOptions.BlockPolicies.GetValueOrDefault(key) ?? view.PaginationPolicy
                ?? (templates.SelectedItem as ReportTemplate)?.PaginationPolicy ?? new PaginationPolicy();
            if (!policyEditors.TryGetValue(key, out var editor))
            {
                editor = new PaginationEditor(policy, W);
                policyEditors[key] = editor;
                // Each edit stores the policy at once and re-renders. An exception from Read or
                // from rendering is shown in both the status text and the preview text.
                editor.Changed += () =>
                {
                    editedPolicies.Add(key);
                    try
                    {
                        _outputOptions.BlockPolicies[key] = editor.Read();
                        RenderPreview();
                    }
                    catch (Exception ex)
                    {
                        status.Text = ex.Message;
                        previewInfo.Text = ex.Message;
                    }
                };
            }
            policyHost.Child = editor;
        }
        var previewBox = new Viewbox();
        var thumbnailPanel = new StackPanel();
        // RenderPreview clamps the index before calling this. For example, with 5 slides a
        // remembered index of 7 becomes 4.
        void ShowSlide(int index)
        {
            _outputSlideIndex = index;
            var slide = _outputSlides[index];
            previewBox.Child = new ReportCanvas(slide);
            previewInfo.Text = $"{slide.BlockName} {slide.BlockPageNumber} / {slide.BlockPageCount}   文字 {slide.Layout.FontSize:0.0} / 行高 {slide.Layout.RowHeight:0.0}"
                + (slide.Layout.Warning.Length == 0 ? "" : "\n" + slide.Layout.Warning);
        }
        // Also stores the chosen view and style ids in fields. A null or empty id means V. The
        // style is set on the result of WorkspaceFile.Clone rather than on the stored view.
        ViewTemplate CurrentView()
        {
            _outputView = views.SelectedValue as Guid?;
            _outputStyle = styles.SelectedValue as Guid?;
            ViewTemplate view = _outputView is { } id && id != Guid.Empty
                ? W.ViewTemplates.Single(v => v.Id == id) : V;
            var copy = WorkspaceFile.Clone(view);
            copy.StylePresetId = _outputStyle;
            return copy;
        }
        ReportTemplate CurrentReport()
        {
            _outputTemplate = templates.SelectedValue as Guid?;
            _outputSize = (string)size.SelectedItem;
            // When Clone yields null, such as when no template is selected, a new ReportTemplate
            // is used instead.
            var report = WorkspaceFile.Clone(templates.SelectedItem as ReportTemplate) ?? new ReportTemplate();
            report.SlideSize = _outputSize;
            return report;
        }
        // Throws InvalidDataException when no report date is chosen, so every preview and export
        // that calls this stops there.
        void CommitOptions()
        {
            foreach (var (key, editor) in policyEditors)
            {
                // Read is called for every cached editor, so an invalid value in any editor stops
                // the commit. Only keys the user edited are stored.
                var policy = editor.Read();
                if (editedPolicies.Contains(key))
                    _outputOptions.BlockPolicies[key] = policy;
            }
            _outputOptions.Title = title.Text.Trim();
            _outputOptions.Date = date.SelectedDate ?? throw new InvalidDataException("報告日を指定してください。");
            // An empty Guid counts as no snapshot.
            _outputOptions.SnapshotId = snapshots.SelectedValue is Guid id && id != Guid.Empty ? id : null;
            _outputOptions.Summary = summary.IsChecked == true;
            _outputOptions.Schedule = schedule.IsChecked == true;
            _outputOptions.ProjectProgress = projects.IsChecked == true;
            _outputOptions.Milestones = milestones.IsChecked == true;
            _outputOptions.Changes = changes.IsChecked == true;
            _outputOptions.Risks = risks.IsChecked == true;
            _outputOptions.Resources = resources.IsChecked == true;
            _outputOptions.Notes = notes.IsChecked == true;
            _outputOptions.ImportantOnly = important.IsChecked == true;
            _outputOptions.Overlay = overlay.IsChecked == true;
        }
        // Rebuilds the slides, thumbnails and per-block status lines. On any exception, the slides
        // are cleared and the message is shown in place of the preview.
        void RenderPreview()
        {
            try
            {
                CommitOptions();
                _outputSlides = ReportEngine.Build(W, CurrentView(), CurrentReport(), _outputOptions);
                thumbnailPanel.Children.Clear();
                _outputSlideIndex = Math.Clamp(_outputSlideIndex, 0, _outputSlides.Count - 1);
                ShowSlide(_outputSlideIndex);
                for (var i = 0; i < _outputSlides.Count; i++)
                {
                    // The loop variable is copied so that each Click closure keeps its own slide
                    // index.
                    var index = i;
                    var viewbox = new Viewbox { Child = new ReportCanvas(_outputSlides[i]), Width = 150, Height = 86, Stretch = Stretch.Uniform };
                    var button = new Button { Content = viewbox };
                    button.ToolTip = $"{_outputSlides[i].BlockName} {_outputSlides[i].BlockPageNumber} / {_outputSlides[i].BlockPageCount}";
                    button.Padding = new Thickness(3);
                    button.Click += (_, _) => ShowSlide(index);
                    thumbnailPanel.Children.Add(button);
                }
                var package = ReportPackage.FromSlides(_outputSlides);
                status.Text = string.Join("\n", package.Blocks.Select(b =>
                    $"{b.Name}: {b.Slides.Count}ページ / 文字 {b.Layout.FontSize:0.0} / 行高 {b.Layout.RowHeight:0.0} / 推奨 {b.Layout.RecommendedPageCount}ページ"
                    + (b.Layout.Warning.Length == 0 ? "" : "\n" + b.Layout.Warning)));
            }
            catch (Exception ex)
            {
                _outputSlides = [];
                previewBox.Child = Note(ex.Message);
                thumbnailPanel.Children.Clear();
                status.Text = ex.Message;
            }
        }
        // Returns without any message when the PowerPoint feature is unavailable. It commits
        // pending edits and page drafts and rebuilds the slides, so the file does not rely on the
        // last preview.
        void Export()
        {
            if (!_license.Features.IsAvailable(Feature.PowerPointExport)) return;
            if (!CommitPending()) return;
            CommitPageDrafts();
            CommitOptions();
            var slides = ReportEngine.Build(W, CurrentView(), CurrentReport(), _outputOptions);
            var dialog = new SaveFileDialog { Filter = "PowerPoint プレゼンテーション (*.pptx)|*.pptx", DefaultExt = ".pptx", FileName = ExportFileName(_outputOptions.Title, "pptx"), OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            PowerPointWriter.Write(dialog.FileName, slides);
            status.Text = $"生成しました: {dialog.FileName}\n{slides.Count}スライド。図形・文字をPowerPointで編集できます。";
            UpdateStatus("PowerPointを生成しました");
        }
        void ExportPdf()
        {
            ExportRaster("pdf", ReportEngine.Build(W, CurrentView(), CurrentReport(), CurrentOptions()));
        }

        void ExportPng()
        {
            ExportRaster("png", ReportEngine.Build(W, CurrentView(), CurrentReport(), CurrentOptions()));
        }

        /// <summary>画面入力値を保存してから、出力オプションを返す。</summary>
        ReportOptions CurrentOptions()
        {
            CommitOptions();
            return _outputOptions;
        }

        // Needs the batch feature and at least one view template. It builds slides for every entry
        // in W.ViewTemplates, and V is not one of them.
        void ExportBatch(string format)
        {
            if (!_license.Features.IsAvailable(Feature.BatchExport) || W.ViewTemplates.Count == 0) return;
            if (!CommitPending()) return;
            CommitOptions();
            var report = CurrentReport();
            var slides = ReportEngine.BuildBatch(W, W.ViewTemplates, report, _outputOptions);
            // Only the format "pdf" selects PDF. Any other value writes PowerPoint.
            var dialog = new SaveFileDialog { Filter = format == "pdf" ? "PDF 文書 (*.pdf)|*.pdf" : "PowerPoint プレゼンテーション (*.pptx)|*.pptx", DefaultExt = "." + format, FileName = ExportFileName(_outputOptions.Title + "-全ビュー", format), OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            if (format == "pdf") RasterReportWriter.WritePdf(dialog.FileName, slides);
            else PowerPointWriter.Write(dialog.FileName, slides);
            status.Text = $"{W.ViewTemplates.Count}ビュー / {slides.Count}ページを保存しました。";
            UpdateStatus("複数ビューを一括出力しました");
        }

        // Setting the template and style here raises their SelectionChanged handlers, which run
        // ApplyReport and RenderPreview, so one view change can render several times.
        void ApplyView()
        {
            if (views.SelectedValue is Guid id)
            {
                var view = id == Guid.Empty ? V : W.ViewTemplates.Single(v => v.Id == id);
                templates.SelectedValue = view.ReportTemplateId;
                styles.SelectedValue = view.StylePresetId;
            }
            blockSelector.SelectedValue = ReportOptions.BlockKey(CurrentView().Id, "日程");
            RenderPreview();
        }

        // The slide size follows the new template. Editors the user never changed are dropped so
        // they are rebuilt with the new template's fallback policy, while edited ones are kept.
        void ApplyReport()
        {
            if (templates.SelectedItem is ReportTemplate template) size.SelectedItem = template.SlideSize;
            foreach (var key in policyEditors.Keys.Where(k => !editedPolicies.Contains(k)).ToList())
                policyEditors.Remove(key);
            UpdateBlockPolicy();
            RenderPreview();
        }

        views.SelectionChanged += (_, _) => ApplyView();
        templates.SelectionChanged += (_, _) => ApplyReport();
        styles.SelectionChanged += (_, _) => RenderPreview();
        title.TextChanged += (_, _) => RenderPreview();
        date.SelectedDateChanged += (_, _) => RenderPreview();
        size.SelectionChanged += (_, _) => RenderPreview();
        snapshots.SelectionChanged += (_, _) => RenderPreview();
        foreach (var control in new CheckBox[] { summary, schedule, projects, milestones, changes, risks, resources, notes, important, overlay })
            control.Click += (_, _) => RenderPreview();
        // The handlers are attached only after the local functions they call are defined.
        blockSelector.SelectionChanged += (_, _) => UpdateBlockPolicy();
        // The handler is attached first, so the initial selection builds the policy editor; the
        // first preview is rendered at once.
        blockSelector.SelectedValue = ReportOptions.BlockKey(CurrentView().Id, "日程");
        RenderPreview();
        // The page-split group is added after the first render, so it follows the heading.
        panel.Children.Add(policyEditor);

        panel.Children.Add(Group("生成済みページ", new ScrollViewer { MaxHeight = 220, Content = thumbnailPanel }));
        var generateButton = new Button { Content = "スライドを生成", HorizontalAlignment = HorizontalAlignment.Left, Width = 160, Margin = new Thickness(0, 10, 0, 0) };
        generateButton.Click += (_, _) => Run(Export);
        var pdfButton = new Button { Content = "PDFを保存", HorizontalAlignment = HorizontalAlignment.Left, Width = 160, Margin = new Thickness(0, 6, 0, 0) };
        pdfButton.Click += (_, _) => Run(ExportPdf);
        var pngButton = new Button { Content = "PNGを保存", HorizontalAlignment = HorizontalAlignment.Left, Width = 160, Margin = new Thickness(0, 6, 0, 0) };
        pngButton.Click += (_, _) => Run(ExportPng);
        var batchPdfButton = new Button { Content = "複数ビューをPDF保存", HorizontalAlignment = HorizontalAlignment.Left, Width = 180, Margin = new Thickness(0, 6, 0, 0) };
        batchPdfButton.Click += (_, _) => Run(() => ExportBatch("pdf"));
        var batchPptxButton = new Button { Content = "複数ビューをPPTX保存", HorizontalAlignment = HorizontalAlignment.Left, Width = 180, Margin = new Thickness(0, 6, 0, 0) };
        batchPptxButton.Click += (_, _) => Run(() => ExportBatch("pptx"));
        Add(Group("設計ファイルと報告書",
            LabeledCombo("見やすくするビュー（見やすさ・背景を含む）", views),
            LabeledCombo("レポート書式 ※書式ファイルを編集", templates),
            LabeledCombo("スライド ※書式ファイルを編集", size),
            Label("出力ビュー名"), title, Label("報告日"), date,
            Label("履歴（指定した版で出力を固定）"), snapshots,
            StackPanel("横", summary, schedule, projects, milestones),
            StackPanel("横", changes, risks, resources, notes),
            StackPanel("横", important, overlay),
            generateButton,
            pdfButton,
            pngButton,
            batchPdfButton,
            batchPptxButton,
            status));
        Add(Group("生成されるファイル", previewBox, previewInfo));
        panel.Children.Add(Note("一度に生成されたページ数の一覧。全ページはPDFを保存すると得られます。1枚は必要な資料だけ抜き出す下書きです。"));
        // The page appears only once the whole panel is attached to OtherPage.
        OtherPage.Children.Add(panel);
    }
}
