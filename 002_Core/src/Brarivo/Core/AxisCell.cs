/*
 * Immutable description of one timeline axis cell: a half-open time span with its position, width,
 * label and scale.
 */
namespace Brarivo.Core;

public sealed record AxisCell(DateTime Start, DateTime EndExclusive, double X, double Width, string Label, TimeScale Scale);
