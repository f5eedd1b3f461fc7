/*
 * Declares value-equality records holding gantt chart data; each event and strand loss spans a UTC
 * start and end time.
 */
using System;
using System.Collections.Generic;

namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport
{
	// Container combining processes, events, and strand losses for gantt-style reporting.
	public sealed record GanttData(
		IReadOnlyList<GanttProcess> Processes,
		IReadOnlyList<GanttEvent> Events,
		IReadOnlyList<GanttStrandLoss> StrandLosses
	);

	/// <summary>
	/// ProcessId and DelayId are nullable, so an event may exist without a process or delay;
	/// Duration is preformatted text.
	/// </summary>
	public sealed record GanttEvent(
		int? ProcessId,
		string SourceEventId,
		int AssetId,
		int? DelayId,
		string EventCode,
		DateTime StartUtc,
		DateTime EndUtc,
		string Color,
		string Duration,
		string Comments,
		string DelayCodeName,
		string DelayCategoryName
	);

	/// <summary>
	/// No range rule is enforced on Strand here.
	/// </summary>
	public sealed record GanttStrandLoss(
		int Strand,
		DateTime StartUtc,
		DateTime EndUtc,
		string DelayCodeName
	);
}
