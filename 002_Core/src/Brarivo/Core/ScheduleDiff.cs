/*
 * Immutable record describing one item's change, with old, new, delta and reason as strings.
 */
using System;

namespace Brarivo.Core;

public sealed record ScheduleDiff(Guid ItemId, string Task, string Change, string Old, string New, string Delta, string Reason);
