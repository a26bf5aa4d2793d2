/*
 * Models one report page as a mutable slide of set size that holds a list of immutable shapes,
 * each carrying its own position, size and styling.
 */
using System;
using System.Collections.Generic;

namespace Brarivo.Core;

/// <summary>
/// Only Kind and geometry are required; styling has defaults, and changes are made by copying with
/// a with-expression.
/// </summary>
public sealed record ReportShape(
    string Kind,
    double X,
    double Y,
    double Width,
    double Height,
    string Fill = "",
    string Border = "",
    string Text = "",
    string TextColor = "#233444",
    double FontSize = 12,
    string Font = "Yu Gothic UI",
    bool Bold = false,
    double LineWidth = 1,
    string Dash = "Solid");

public sealed class ReportSlide
{
    public string BlockName { get; set; } = "";
    public bool ShowLegend { get; set; } = true;
    public Guid BlockId { get; set; }
    public int BlockPageNumber { get; set; }
    public int BlockPageCount { get; set; }
    public ReportBlockLayoutSpec? Layout { get; set; }
    public TimelineAxis? Timeline { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// 960 by 540 gives a 16:9 frame.
    /// </summary>
    public double Width { get; set; } = 960;
    public double Height { get; set; } = 540;
    public List<ReportShape> Shapes { get; set; } = new();
}
