using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    // Unsaved changes are dropped only after the user agrees.
    bool MayDiscard() => CommitPending() && (!_store.IsDirty || Confirm("保存していない変更を破棄しますか？"));
    void FileNewClick(object sender, RoutedEventArgs e) { if (MayDiscard()) NewWorkspace(); }
    void FileOpenClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (!MayDiscard()) return;
        var dialog = new OpenFileDialog { Filter = "Brarivo ワークスペース (*.brarivo)|*.brarivo" };
        if (dialog.ShowDialog(this) == true) ReplaceWorkspace(WorkspaceFile.Read(dialog.FileName), dialog.FileName);
    });
    void FileSaveClick(object sender, RoutedEventArgs e) => Save(false, null);
    void FileSaveAsClick(object sender, RoutedEventArgs e) => Save(true, null);
    // The ★ toggles the saved template that the current view matches; a modified view has none.
    void FavoriteClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (W.ViewTemplates.FirstOrDefault(v => v.Id == V.Id) is not { } view || WorkspaceFile.Serialize(view) != WorkspaceFile.Serialize(V)) return;
        _store.Execute("お気に入り", w => { var t = w.ViewTemplates.Single(v => v.Id == view.Id); t.IsFavorite = !t.IsFavorite; V.IsFavorite = t.IsFavorite; });
        Refresh();
    });
    void SaveViewClick(object sender, RoutedEventArgs e) => OpenViewEditor(true);
    void LateSummaryClick(object sender, RoutedEventArgs e) { if (!CommitPending()) return; CaptureUiState(); V.Filters.LateOnly = true; Refresh("遅延タスクを表示しました"); }
    void MilestoneSummaryClick(object sender, RoutedEventArgs e) { if (!CommitPending()) return; CaptureUiState(); V.Filters.MilestoneOnly = true; Refresh("マイルストーンを表示しました"); }
}

/// <summary>A grid column shown as text and edited in a DatePicker, or, with ChoicesFrom, in an editable ComboBox listing that named element's items.</summary>
public sealed class GridEditColumn : DataGridBoundColumn
{
    public string ChoicesFrom { get; set; }
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var text = new TextBlock();
        BindingOperations.SetBinding(text, TextBlock.TextProperty, Binding);
        return text;
    }
    protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
    {
        if (ChoicesFrom != null)
        {
            var combo = new ComboBox { IsEditable = true, ItemsSource = (DataGridOwner.FindName(ChoicesFrom) as ItemsControl)?.ItemsSource };
            BindingOperations.SetBinding(combo, ComboBox.TextProperty, Binding);
            return combo;
        }
        var picker = new DatePicker();
        BindingOperations.SetBinding(picker, DatePicker.SelectedDateProperty, Binding);
        // Text the picker cannot parse is kept in Tag, where EditingValue reports it.
        picker.DateValidationError += (_, e) => picker.Tag = e.Text;
        picker.SelectedDateChanged += (_, _) => picker.Tag = null;
        return picker;
    }
}
