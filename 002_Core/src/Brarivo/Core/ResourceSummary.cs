/*
 * Immutable record with value equality, holding one member's task, project, workload, late and
 * important totals.
 */
using System;

namespace Brarivo.Core;

public sealed record ResourceSummary(Guid MemberId, string Member, int Tasks, int Projects, double Workload, int Late, int Important);
