/*
 * Configuration holding the id of the shift to report on.
 */
namespace WELSAVAN.TELBETEC_MS.Models.ShiftReport
{
    public sealed class ShiftReportConfig
    {
        public int ShiftId { get; set; }
    }
}
