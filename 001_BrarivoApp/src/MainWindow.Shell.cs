using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    // Unsaved changes are dropped only after the user agrees; はい saves them first, and a failed or cancelled save stops.
    bool MayDiscard() => CommitPending() && AskSave() switch { MessageBoxResult.Yes => Save(false, null), MessageBoxResult.No => true, _ => false };
    /// <summary>Asks whether to save when the title bar shows unsaved work (store or page drafts); No when there is none. Test modes do not ask (Cancel), as Confirm.</summary>
    MessageBoxResult AskSave() => !_store.IsDirty && !HasPageDrafts ? MessageBoxResult.No : _testMode ? MessageBoxResult.Cancel
        : Dialogs.Show(this, "未保存の変更があります。保存しますか？\n「いいえ」は変更を破棄します。", "Brarivo", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
    void FileNewClick(object sender, RoutedEventArgs e) { if (MayDiscard()) NewWorkspace(); }
    void FileOpenClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (!MayDiscard()) return;
        var dialog = new OpenFileDialog { Filter = "Brarivo ワークスペース (*.brarivo)|*.brarivo" };
        if (dialog.ShowDialog(this) == true) ReplaceWorkspace(WorkspaceFile.Read(dialog.FileName), dialog.FileName);
    });
    void FileSaveClick(object sender, RoutedEventArgs e) => Save(false, null);
    void FileSaveAsClick(object sender, RoutedEventArgs e) => Save(true, null);
    // The ★ toggles the saved template that the current view matches; a modified view has none. Pro only, as 表示を保存.
    void FavoriteClick(object sender, RoutedEventArgs e) => Run(() =>
    {
        if (!_license.Features.IsAvailable(Feature.CustomViewTemplate) || W.ViewTemplates.FirstOrDefault(v => v.Id == V.Id) is not { } view || WorkspaceFile.Serialize(view) != WorkspaceFile.Serialize(V)) return;
        _store.Execute("お気に入り", w => { var t = w.ViewTemplates.Single(v => v.Id == view.Id); t.IsFavorite = !t.IsFavorite; V.IsFavorite = t.IsFavorite; });
        Refresh();
    });
    void SaveViewClick(object sender, RoutedEventArgs e) => OpenViewEditor(true);
    // The summary buttons (no Tag) show the schedule page with their filter.
    void LateSummaryClick(object sender, RoutedEventArgs e) { if (!CommitPending()) return; CaptureUiState(); V.Filters.LateOnly = true; NavigateClick(sender, e); UpdateStatus("遅延タスクを表示しました"); }
    void MilestoneSummaryClick(object sender, RoutedEventArgs e) { if (!CommitPending()) return; CaptureUiState(); V.Filters.MilestoneOnly = true; NavigateClick(sender, e); UpdateStatus("マイルストーンを表示しました"); }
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
