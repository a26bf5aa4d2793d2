using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    const string ReportSlide16x9 = "16:9", ReportSlideA4Landscape = "A4横", ReportSlideA4Portrait = "A4縦";
    static Brush MutedBrush => Brush("#6B6B6B");
    List<ViewTemplate> Views() => W.ViewTemplates;
    List<StylePreset> EditableStyles() => W.StylePresets;
    List<ReportTemplate> EditableReports() => W.ReportTemplates;
    static void AddGrid(GridView view, string header, string path, double width) => view.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new Binding(path), Width = width });
    /// <summary>A cell showing the change kind in bold.</summary>
    static DataTemplate ChangeCellTemplate { get { var text = new FrameworkElementFactory(typeof(TextBlock)); text.SetBinding(TextBlock.TextProperty, new Binding(nameof(ScheduleDiff.Change))); text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold); return new DataTemplate { VisualTree = text }; } }
    static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(0, 8, 0, 3) };
    static UIElement LabeledCombo(string label, ComboBox combo) => StackPanel("縦", Label(label), combo);
    /// <summary>"横" lays the children out in a row, anything else in a column.</summary>
    static UIElement StackPanel(string orientation, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation == "横" ? Orientation.Horizontal : Orientation.Vertical, Margin = new Thickness(0, 4, 0, 4) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }
    static UIElement Group(string header, params UIElement[] children) => new GroupBox { Header = header, Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 8), Content = StackPanel("縦", children) };

    /// <summary>The title with characters a file name cannot hold replaced by "_", then the time; a blank title becomes "Planvy出力".</summary>
    static string ExportFileName(string title, string extension) =>
        (string.IsNullOrWhiteSpace(title) ? "Planvy出力" : string.Concat(title.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c))) + $"_{DateTime.Now:yyyyMMdd_HHmmss}.{extension}";

    /// <summary>The summary page (サマリー): ComparisonEngine.Resources for the active view over its resolved display range, as the schedule and the report, one row per member.</summary>
    void ShowResourcePage()
    {
        OtherPage.Children.Clear();
        var panel = new DockPanel { Margin = new Thickness(16) };
        var heading = Heading("担当者・簡易稼働 / " + V.Name, 20); DockPanel.SetDock(heading, Dock.Top); panel.Children.Add(heading);
        var grid = new DataGrid { ItemsSource = ComparisonEngine.Resources(W, TimelineProfileService.ResolveView(W, V, DateTime.Today), DateTime.Today), AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false };
        foreach (var (header, path) in new[] { ("担当者", "Member"), ("タスク", "Tasks"), ("プロジェクト", "Projects"), ("簡易稼働 %", "Workload"), ("遅延", "Late"), ("重要", "Important") })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = path == "Workload" ? "0" : null } });
        panel.Children.Add(grid);
        OtherPage.Children.Add(Card(panel));
    }
}
