namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport;

/// <summary>
/// Single row of the Heats table — one heat in the shift, with process timings and yield.
/// </summary>
public sealed record HeatRow(
    string  Heat,
    string  Status,
    string  Grade,
    string? Ladle,
    DateTime? StartUtc,
    DateTime? TapTimeUtc,
    decimal? TapToTapMinutes,
    decimal? ScrapTons,
    decimal? EnergyMWh,
    DateTime? LmfArriveUtc,
    DateTime? LmfShipUtc,
    decimal? LmfLastTemperature,
    DateTime? LadleOpenUtc,
    DateTime? LadleCloseUtc,
    decimal? SuperHeat,
    decimal? SteelWeight,
    decimal? BilletsWeight,
    decimal? YieldPercent);
