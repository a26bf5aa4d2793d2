using System.Globalization;
using System.Windows.Data;
namespace Brarivo.App;
/// <summary>A row of the custom fields page.</summary>
public sealed class CustomFieldRow { public string Name { get; set; } = ""; public string Value { get; set; } = ""; }
/// <summary>A value with its display name, for combo boxes (DisplayMemberPath Name, SelectedValuePath Value).</summary>
public sealed record Choice<T>(T Value, string Name) { public override string ToString() => Name; }
/// <summary>Shows the stored option values of the style and report editors by their Japanese labels.</summary>
public sealed class OptionLabelConverter : IValueConverter
{
    static readonly Dictionary<string, string> Labels = new() { [""] = "なし", ["None"] = "なし", ["Rectangle"] = "四角", ["RoundedRectangle"] = "角丸四角", ["Diamond"] = "ひし形", ["Ellipse"] = "楕円", ["Period"] = "期間", ["Phase"] = "フェーズ", ["ManufacturingStart"] = "製造開始", ["Circle"] = "丸", ["Arrow"] = "矢印", ["Solid"] = "実線", ["Dash"] = "破線", ["Dot"] = "点線", ["Inside"] = "内側", ["Outside"] = "外側", ["Above"] = "上", ["Top"] = "上", ["Bottom"] = "下" };
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is string s && Labels.TryGetValue(s, out var label) ? label : value;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
