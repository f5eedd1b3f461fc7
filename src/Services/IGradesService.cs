/*
 * Contract for grade files: uploading a file, starting a processing job for it, polling the job's
 * status and import log, deleting jobs, cleaning up orphaned files and fetching a demo file.
 */
using WELSAVAN.TELBETEC_MS.Models;
using Microsoft.AspNetCore.Http;

namespace WELSAVAN.TELBETEC_MS.Services;

public interface IGradesService
{
    Task<string> UploadGradeFileAsync(Stream fileStream, string fileName);

    Task<string> ProcessGradeFileAsync(string fileId, FileIdRequest request, string userName, CancellationToken cancellationToken);

    Task<ProcessGradeStatus?> GetProcessingStatusAsync(string jobId);

    Task<string?> GetImportLogAsync(string jobId);

    Task DeleteJobAsync(string jobId);

    Task<int> CleanupOrphanedFilesAsync();

    Task<(byte[] Content, string FileName)?> GetDemoFileAsync();
}
