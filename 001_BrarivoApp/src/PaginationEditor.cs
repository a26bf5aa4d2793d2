/*
 * Edits a pagination policy in a panel of labelled controls. The constructor clones the given
 * policy, fills each control and raises Changed on every edit. Read starts again from that clone,
 * copies the control values over it and validates it, so fields without a control keep their
 * original values and each read returns a new object.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Brarivo.Core;
namespace Brarivo.App;
/// <summary>Edits a copy of a PaginationPolicy; raises Changed on every edit.</summary>
public sealed class PaginationEditor : StackPanel
{
	public event Action? Changed;
	readonly PaginationPolicy _source;
	/// <summary>
	/// _timeline cannot be built here because its list needs the workspace's profiles, so the
	/// constructor assigns it.
	/// </summary>
	readonly ComboBox _mode=Combo<PageMode>([new(PageMode.FitToOne,"1ページに収める"),new(PageMode.FixedPageCount,"ページ数を指定"),new(PageMode.Auto,"自動")]),_density=Combo<ReportDensity>([new(ReportDensity.Auto,"自動"),new(ReportDensity.Comfortable,"ゆったり"),new(ReportDensity.Standard,"標準"),new(ReportDensity.Compact,"コンパクト"),new(ReportDensity.Dense,"高密度")]),
		_split=Combo<SplitDirection>([new(SplitDirection.Rows,"行で分割"),new(SplitDirection.Timeline,"期間で分割")]),_timeline;
	readonly TextBox _count=new(),_font=new(),_row=new(),_symbol=new();
	readonly CheckBox _keep=new(){Content="グループを同じページに保つ"},_header=new(){Content="時間軸の見出しを各ページに表示"},_legend=new(){Content="凡例を各ページに表示"};
	public PaginationEditor(PaginationPolicy policy,Workspace w)
	{
		_source=WorkspaceFile.Clone(policy);
		// The leading null choice stands for using the view's own timeline profile.
		_timeline=Combo(new[]{new Choice<Guid?>(null,"表示テンプレートの時間軸")}.Concat(w.TimelineProfiles.Select(p=>new Choice<Guid?>(p.Id,p.Name))));
		static string N(double v)=>v.ToString(CultureInfo.InvariantCulture);
		(_mode.SelectedValue,_count.Text,_keep.IsChecked,_header.IsChecked,_legend.IsChecked,_font.Text,_row.Text,_symbol.Text,_density.SelectedValue,_split.SelectedValue,_timeline.SelectedValue)=(policy.PageMode,policy.PageCount.ToString(),policy.KeepGroupsTogether,policy.RepeatTimelineHeader,policy.RepeatLegend,N(policy.MinimumFontSize),N(policy.MinimumRowHeight),N(policy.MinimumSymbolSize),policy.Density,policy.SplitDirection,policy.UseViewTimelineProfile?null:policy.TimelineProfileId);
		// A stored profile Id that matches no profile leaves nothing selected, so the first choice
		// (the view's timeline) is taken instead.
		if(_timeline.SelectedIndex<0)_timeline.SelectedIndex=0;
		foreach(var (label,box) in new (string,FrameworkElement)[]{("ページ分割",_mode),("ページ数（1〜100）",_count),("",_keep),("",_header),("",_legend),("最低文字サイズ（4〜24）",_font),("最低行高（4〜48）",_row),("最低記号サイズ（2〜30）",_symbol),("密度",_density),("分割方向",_split),("時間軸",_timeline)})
		{
			if(label.Length>0)Children.Add(new TextBlock{Text=label,Margin=new(0,6,0,2)});Children.Add(box);
			// Each control raises Changed through the event it fires when edited: selection for
			// combos, text for boxes, Click for check boxes.
			if(box is ComboBox c)c.SelectionChanged+=(_,_)=>Changed?.Invoke();else if(box is TextBox t)t.TextChanged+=(_,_)=>Changed?.Invoke();else if(box is CheckBox k){k.Margin=new(0,6,0,0);k.Click+=(_,_)=>Changed?.Invoke();}
		}
	}
	static ComboBox Combo<T>(IEnumerable<Choice<T>> choices)=>new(){ItemsSource=choices.ToList(),DisplayMemberPath="Name",SelectedValuePath="Value"};
	/// <summary>The edited copy; throws when a value is not a number or is out of the ranges PaginationPolicy.Validate allows.</summary>
	public PaginationPolicy Policy=>Read();
	public PaginationPolicy Read()
	{
		// Unparsable numbers become NaN, so they reach Validate instead of being replaced by a
		// default.
		var p=WorkspaceFile.Clone(_source);static double D(TextBox t)=>double.TryParse(t.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var v)?v:double.NaN;
		// A page count that is not an integer becomes 0, outside the 1〜100 range shown on the
		// label, and is left for Validate.
		p.PageMode=(PageMode)_mode.SelectedValue;p.PageCount=int.TryParse(_count.Text,out var n)?n:0;p.KeepGroupsTogether=_keep.IsChecked==true;p.RepeatTimelineHeader=_header.IsChecked==true;p.RepeatLegend=_legend.IsChecked==true;
		p.MinimumFontSize=D(_font);p.MinimumRowHeight=D(_row);p.MinimumSymbolSize=D(_symbol);p.Density=(ReportDensity)_density.SelectedValue;p.SplitDirection=(SplitDirection)_split.SelectedValue;
		// Choosing the first (null) entry turns UseViewTimelineProfile on; any profile Id turns it
		// off.
		p.TimelineProfileId=(Guid?)_timeline.SelectedValue;p.UseViewTimelineProfile=p.TimelineProfileId is null;
		// Nothing is returned until Validate has accepted the policy, so every access to Policy
		// may throw.
		PaginationPolicy.Validate(p);return p;
	}
}
