/*
 * Builds the older template page's editor panel inside MainWindow. Name edits and the two display
 * checkboxes write straight into the passed ViewTemplate and then call markDirty with it. The logo
 * button and the save buttons only call the callbacks they were given. The window also gets two
 * small wrappers: one routes a labelled change to the workspace store, the other shows an
 * information dialog. IconVisual.Resolve hands back the icon table unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    /// <summary>
    /// The older template page's editor: name, display options and report logo of a cloned
    /// template; every change is reported through markDirty, and the buttons hand on to the page.
    /// </summary>
    private sealed class TemplateEditor : StackPanel
    {
        public TemplateEditor(ViewTemplate editing, StylePreset? preset, bool canEdit, Action<ViewTemplate> markDirty, Action<string> useCustom, Action showPro,
            Action save, Action<string> saveAs, Action reset, Action? back, Action<Guid> selectTemplate)
        {
            Margin = new Thickness(15);
            Children.Add(Heading(editing.Name, 16));
            var name = new TextBox { Text = editing.Name, IsEnabled = canEdit };
            // Every keystroke writes the name into the template and marks it dirty.
            name.TextChanged += (_, _) => { editing.Name = name.Text; markDirty(editing); };
            Field(this, "名前", name);
            // Each tuple pairs a label, its current value and a setter, so both checkboxes share
            // one handler.
            foreach (var (label, value, set) in new (string, bool, Action<bool>)[] { ("カレンダーを表示", editing.ShowCalendar, v => editing.ShowCalendar = v), ("担当者レーンを表示", editing.ShowAssigneeLanes, v => editing.ShowAssigneeLanes = v) })
            {
                var box = new CheckBox { Content = label, IsChecked = value, IsEnabled = canEdit };
                // Click fires only on user clicks, so setting IsChecked at creation marks nothing
                // dirty. A null IsChecked counts as false.
                box.Click += (_, _) => { set(box.IsChecked == true); markDirty(editing); };
                Children.Add(box);
            }
            // The template's own Gantt preset wins over the passed preset; if both are null the
            // style name is empty. The text is built once and does not follow later changes.
            Children.Add(Note("スタイル: " + (editing.GanttPreset ?? preset)?.Name + "\nロゴ: " + (editing.Logo?.CustomPath ?? "アプリケーションロゴ")));
            Children.Add(ActionButton("報告用ロゴを選択…", () =>
            {
                // Without edit rights the button shows the upgrade notice instead of the file
                // dialog.
                if (!canEdit) { showPro(); return; }
                var dialog = new OpenFileDialog { Filter = "画像 (*.png;*.jpg)|*.png;*.jpg" };
                // The chosen file reaches useCustom only when the dialog is confirmed.
                if (dialog.ShowDialog() == true) useCustom(dialog.FileName);
            }));
            // This box stays enabled even without edit rights, but only the Save As button reads
            // it.
            var newName = new TextBox { Text = editing.Name + " のコピー" };
            Field(this, "別名", newName);
            var actions = new WrapPanel();
            // Save, Save As and Reset exist only with edit rights. Back is added whenever a back
            // action is given.
            if (canEdit)
            {
                actions.Children.Add(ActionButton("保存", save, true));
                actions.Children.Add(ActionButton("別名で保存", () => saveAs(newName.Text)));
                actions.Children.Add(ActionButton("初期化", reset));
            }
            if (back is not null) actions.Children.Add(ActionButton("戻る", back));
            Children.Add(actions);
        }
    }

    /// <summary>
    /// The label and the change go to the store's Execute.
    /// </summary>
    void CommitMutation(string label, Action<Workspace> change) => _store.Execute(label, change);
    void ShowUpgradeNotice(string feature, string message) => Dialogs.Show(this, message, feature, MessageBoxButton.OK, MessageBoxImage.Information);
}

/// <summary>The template's label symbols that the chart draws at a time scale.</summary>
public static class IconVisual
{
    /// <summary>
    /// Returns the same dictionary whatever the scale, so a caller that changes the result changes
    /// the template's Icons.
    /// </summary>
    public static Dictionary<string, string> Resolve(Dictionary<string, string> icons, TimeScale scale) => icons;
}
