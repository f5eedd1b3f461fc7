namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport;

/// <summary>One stoppage-class state window (Delay or Breakdown) that overlaps the shift.</summary>
/// <param name="Asset">ShortName (or Id fallback) of the source asset.</param>
/// <param name="StartUtc">Start of the overlapping span, clipped to the shift window.</param>
/// <param name="EndUtc">End of the overlapping span, clipped to the shift window. <see langword="null"/> for an open downtime event.</param>
/// <param name="DurationSeconds">Overlap length in seconds.</param>
/// <param name="Category">
/// Delay → "Till Hours"/"Excess Till Hours"/"Strand Hours" from <c>TillSeconds</c>/<c>ExcessSeconds</c>/<c>StrandSeconds</c>; Downtime → the Code's <c>Category</c>.
/// </param>
/// <param name="CategoryColor">Colour from reason-seed <c>colorsByCategory</c> for this state window's Code.</param>
/// <param name="Code">The reason Code for this span.</param>
/// <param name="Comments">Comment or Reason free text for this span.</param>
public sealed record DelayRow(
    string Asset,
    DateTime StartUtc,
    DateTime? EndUtc,
    int DurationSeconds,
    string Category,
    string CategoryColor,
    string? Code,
    string? Comments);

/// <summary>A run of Strand-Loss spans.</summary>
/// <param name="StartUtc">Start of the run, clipped to the shift window.</param>
/// <param name="EndUtc">End of the run, clipped to the shift window. <see langword="null"/> if any span in the run was open.</param>
/// <param name="Strand">The strand that was lost.</param>
/// <param name="DurationSeconds">Run length in seconds.</param>
/// <param name="Category">Reason Category for the run's Code.</param>
/// <param name="CategoryColor">Colour from reason-seed <c>colorsByCategory</c>.</param>
/// <param name="Code">The reason Code.</param>
/// <param name="Comments">Comment or Reason free text.</param>
public sealed record StrandLossRow(
    DateTime StartUtc,
    DateTime? EndUtc,
    int? Strand,
    int DurationSeconds,
    string Category,
    string CategoryColor,
    string? Code,
    string? Comments);
