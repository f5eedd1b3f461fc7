/*
 * Contract for gathering all shift-report data for a configuration and turning that data into a
 * QuestPDF document.
 */
using WELSAVAN.TELBETEC_MS.Components.ShiftReport;
using WELSAVAN.TELBETEC_MS.Models.ShiftReport;

namespace WELSAVAN.TELBETEC_MS.Services;

public interface IShiftReportService
{
    Task<ShiftReportData> GetAllReportData(ShiftReportConfig config);

    Task<QuestPDF.Infrastructure.IDocument> GenerateShiftReportPdf(ShiftReportData data);
}
