/*
 * Exposes an authorized HTTP API for grade file imports, handing each request to the grades
 * service and turning its results and exceptions into JSON responses. A client uploads a file and
 * gets back a FileId. It sends that id to process-file to start a job and get a JobId, then uses
 * the job id to poll status, download the import log as text or delete the job. Every action
 * catches its own exceptions: argument errors become 400, missing items 404, and anything else a
 * logged 500 with a fixed message.
 */
using Microsoft.AspNetCore.Mvc;
using WELSAVAN.Core.API.Models;
using WELSAVAN.TELBETEC_MS.Services;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using WELSAVAN.TELBETEC_MS.Models;

namespace WELSAVAN.TELBETEC_MS.Controllers;

[ApiController]
[Route("api/grades")]
public class GradesController : Controller
{
    private readonly ILogger<GradesController> _logger;
    private readonly IGradesService _gradesService;

    public GradesController(
        ILogger<GradesController> logger,
        IGradesService gradesService)
    {
        // Null dependencies fail at construction rather than on the first request.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _gradesService = gradesService ?? throw new ArgumentNullException(nameof(gradesService));
    }

    [Authorize]
    [HttpPost]
    public async Task<IActionResult> UploadGradeFile([FromForm] IFormFile file)
    {
        // A missing form field and a zero-byte file are both rejected here, before any service
        // call.
        if (file == null || file.Length == 0)
        {
            return BadRequest(new
            {
                Success = false,
                Error = "No file uploaded"
            });
        }

        try
        {
            // The service receives the raw upload stream and the client-supplied file name;
            // whatever id it returns is sent back as FileId for the process-file call.
            var result = await _gradesService.UploadGradeFileAsync(file.OpenReadStream(), file.FileName);
            return Ok(new
            {
                FileId = result,
                Success = true,
                Message = "File uploaded successfully"
            });
        }
        catch (ArgumentException ex)
        {
            // ArgumentException, including its ArgumentNullException subtype, is treated as bad
            // client input and its message is shown to the caller; this catch must stay ahead of
            // the general Exception catch or it would never be reached.
            return BadRequest(new
            {
                Success = false,
                Error = ex.Message
            });
        }
        catch (Exception ex)
        {
            // Other failures are logged with full detail, while the client only sees a fixed
            // message.
            _logger.LogError(ex, "Error uploading grade file");
            return StatusCode(500, new
            {
                Success = false,
                Error = "An error occurred while uploading the file"
            });
        }
    }

    [Authorize]
    [HttpPost("process-file")]
    public async Task<IActionResult> ProcessGradeFile([FromBody] FileIdRequest request)
    {
        // A null body, or an id that is empty or only whitespace, is rejected with 400.
        if (request == null || string.IsNullOrWhiteSpace(request.FileId))
        {
            return BadRequest(new
            {
                Success = false,
                Error = "FileId is required"
            });
        }

        try
        {
            // The caller is read from HttpContext.Items, so an earlier pipeline step must store a
            // User under the "User" key; its username is passed to the service with the job.
            var user = (User)HttpContext.Items["User"]!;

            // The whole request goes along with its FileId, and CancellationToken.None keeps the
            // processing call from being cancelled if the client disconnects.
            var result = await _gradesService.ProcessGradeFileAsync(
                request.FileId,
                request,
                user.Username,
                CancellationToken.None);

            return Ok(new
            {
                Success = true,
                JobId = result
            });
        }
        catch (FileNotFoundException)
        {
            // A FileNotFoundException from the service means the FileId matched no stored upload,
            // which becomes 404.
            return NotFound(new
            {
                Success = false,
                Error = "File not found"
            });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new
            {
                Success = false,
                Error = ex.Message
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing grade file");
            return StatusCode(500, new
            {
                Success = false,
                Error = "An error occurred while processing the file"
            });
        }
    }

    [Authorize]
    [HttpGet("processing-status/{jobId}")]
    public async Task<IActionResult> GetProcessingStatus(string jobId)
    {
        try
        {
            // A null status is how the service signals an unknown or finished job, returned as
            // 404.
            var status = await _gradesService.GetProcessingStatusAsync(jobId);

            if (status != null)
            {
                return Ok(status);
            }

            return NotFound(new
            {
                Success = false,
                Error = "Job not found or already completed."
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting processing status for job {JobId}", jobId);
            return StatusCode(500, new
            {
                Success = false,
                Error = "An error occurred while getting the processing status"
            });
        }
    }

    [Authorize]
    [HttpGet("import-log/{jobId}")]
    public async Task<IActionResult> DownloadImportLog(string jobId)
    {
        try
        {
            var logContent = await _gradesService.GetImportLogAsync(jobId);
            if (logContent != null)
            {
                // The log text is encoded as UTF-8 and sent as a plain text attachment; for job id
                // abc the file is named import_log_abc.txt.
                var logBytes = Encoding.UTF8.GetBytes(logContent);
                return File(logBytes, "text/plain", $"import_log_{jobId}.txt");
            }
            // Unlike the other endpoints, a missing log returns 404 with no body.
            return NotFound();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading import log for job {JobId}", jobId);
            return StatusCode(500, new
            {
                Success = false,
                Error = "An error occurred while downloading the import log"
            });
        }
    }

    [Authorize]
    [HttpDelete("job/{jobId}")]
    public async Task<IActionResult> DeleteJob(string jobId)
    {
        try
        {
            await _gradesService.DeleteJobAsync(jobId);
            // Returns 200 with no body whenever the service call completes without throwing.
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting job {JobId}", jobId);
            return StatusCode(500, new
            {
                Success = false,
                Error = "An error occurred while deleting the job"
            });
        }
    }

    [Authorize]
    [HttpPost("cleanup-orphaned-files")]
    public async Task<IActionResult> CleanupOrphanedFiles()
    {
        try
        {
            // The count the service reports also goes into the message, so 3 gives "Cleaned up 3
            // orphaned files".
            var deletedCount = await _gradesService.CleanupOrphanedFilesAsync();
            return Ok(new
            {
                Success = true,
                DeletedCount = deletedCount,
                Message = $"Cleaned up {deletedCount} orphaned files"
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up orphaned files");
            return StatusCode(500, new
            {
                Success = false,
                Error = "An error occurred while cleaning up orphaned files"
            });
        }
    }

    [Authorize]
    [HttpGet("download-demo")]
    public async Task<IActionResult> DownloadDemo()
    {
        try
        {
            var result = await _gradesService.GetDemoFileAsync();
            // The service returns a nullable value; null means no demo file exists and gives 404,
            // otherwise its content and file name are sent as CSV.
            if (result == null)
            {
                return NotFound(new
                {
                    Success = false,
                    Error = "Demo file not found"
                });
            }
            return File(result.Value.Content, "text/csv", result.Value.FileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading demo file");
            return StatusCode(500, new
            {
                Success = false,
                Error = "An error occurred while downloading the demo file"
            });
        }
    }
}
