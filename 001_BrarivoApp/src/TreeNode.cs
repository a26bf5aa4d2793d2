/*
 * A node of the structure tree (project, group or item) whose display and state properties raise
 * PropertyChanged for the tree's bindings. Id, ProjectId, IsGroup and IsProject are plain
 * properties and raise nothing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace Brarivo.App;
/// <summary>A project, group or item in the structure tree; notifies the tree's bindings of changes.</summary>
public class TreeNode : INotifyPropertyChanged
{
    string _name = "", _editName = "", _color = ""; bool _expanded, _selected, _editing, _plan;
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public bool IsGroup { get; set; }
    public bool IsProject { get; set; }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string EditName { get => _editName; set => Set(ref _editName, value); }
    public string Color { get => _color; set => Set(ref _color, value); }
    public bool IsExpanded { get => _expanded; set => Set(ref _expanded, value); }
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
    public bool IsEditing { get => _editing; set => Set(ref _editing, value); }
    public bool HasDetailedPlan { get => _plan; set => Set(ref _plan, value); }
    public ObservableCollection<TreeNode> Children { get; } = new();
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Assigning an equal value raises no event. CallerMemberName fills in the calling property's
    /// name.
    /// </summary>
    void Set<T>(ref T field, T value, [CallerMemberName] string name = null) { if (EqualityComparer<T>.Default.Equals(field, value)) return; field = value; PropertyChanged?.Invoke(this, new(name)); }
}
