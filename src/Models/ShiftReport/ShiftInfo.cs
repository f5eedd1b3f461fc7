/*
 * Immutable record of one production shift, its crew, and its UTC start and end times.
 */
namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport
{
    public sealed record ShiftInfo(
        int ShiftId,
        DateTime ProductionDate,
        int ProductionShift,
        string Shift,
        string Crew,
        DateTime StartUtc,
        DateTime EndUtc);
}
