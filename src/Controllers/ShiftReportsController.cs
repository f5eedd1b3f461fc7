/*
 * Builds a shift report PDF on request. The shift id is wrapped in a config, and the service
 * gathers all report data for that shift and turns it into a QuestPDF document. The controller
 * then renders that document to bytes and returns it as a download named after the shift's date,
 * shift code and crew. Failures are logged, and those whose message says the shift or its data is
 * missing become 404.
 */
using Microsoft.AspNetCore.Mvc;
using WELSAVAN.TELBETEC_MS.Models.ShiftReport;
using WELSAVAN.TELBETEC_MS.Services;
using QuestPDF.Fluent;

namespace WELSAVAN.TELBETEC_MS.Controllers;

[ApiController]
[Route("api/shift-reports")]
public class ShiftReportsController : Controller
{
    private readonly IShiftReportService _shiftReportService;
    private readonly ILogger<ShiftReportsController> _logger;

    public ShiftReportsController(
        IShiftReportService shiftReportService,
        ILogger<ShiftReportsController> logger)
    {
        _shiftReportService = shiftReportService ?? throw new ArgumentNullException(nameof(shiftReportService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Generate a complete shift report PDF
    /// </summary>
    /// <param name="shiftId">The shift ID to generate report for</param>
    /// <returns>PDF file for download</returns>
    [HttpPost("pdf/{shiftId:int}")]
    [ProducesResponseType(typeof(FileResult), 200)]
    [ProducesResponseType(typeof(string), 400)]
    [ProducesResponseType(typeof(string), 500)]
    public async Task<IActionResult> GetPdf([FromRoute] int shiftId)
    {
        _logger.LogInformation("Generating TELBETEC shift report by shiftId: shiftId={ShiftId}", shiftId);

        // The :int route constraint already rejects non-numeric ids; zero and negative ids are
        // rejected here with 400.
        if (shiftId <= 0)
            return BadRequest("Invalid shift ID");

        try
        {
            var config = new ShiftReportConfig
            {
                ShiftId = shiftId,
            };

            var data = await _shiftReportService.GetAllReportData(config);

            var document = await _shiftReportService.GenerateShiftReportPdf(data);
            using var stream = new MemoryStream();
            document.GeneratePdf(stream);
            stream.Position = 0;

            // Shift codes N and D are spelled out; any other code appears unchanged in the file
            // name.
            var shiftName = data.Shift.Shift switch
            {
                "N" => "Night",
                "D" => "Day",
                _ => data.Shift.Shift
            };
            // The production date is formatted as year-month-day, so a day shift for crew B yields
            // "Meltshop Shift Report - <date> - Day - Crew B.pdf".
            var fileName = $"Meltshop Shift Report - {data.Shift.ProductionDate:yyyy-MM-dd} - {shiftName} - Crew {data.Shift.Crew}.pdf";
            return File(stream.ToArray(), "application/pdf", fileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating TELBETEC shift report by shiftId. shiftId={ShiftId}", shiftId);

            // Not-found cases are recognised only by these message substrings, so any change to
            // the service's wording turns them into 500 responses.
            if (ex.Message.Contains("No data available for this shift") || 
                ex.Message.Contains("No production data available for this shift") ||
                ex.Message.Contains("Shift not found"))
                return NotFound(ex.Message);

            return StatusCode(500, "An error occurred while generating the shift report");
        }
    }
}
