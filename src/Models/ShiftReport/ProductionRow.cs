namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport;

/// <summary>
/// Single row of the Production table — aggregated per product grade and size
/// including disposition of billets (cut / unidentified / scrapped / shipped).
/// </summary>
public sealed record ProductionRow(
    string   Grade,
    string   Size,
    decimal? BilletLength,
    int      Heats,
    decimal? ProductionTons,
    int?     Cuts,
    int?     Unidentified,
    int?     Scrapped,
    int?     Billets);
