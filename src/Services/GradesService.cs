/*
 * Stores uploaded CSV grade files on disk under generated ids, then imports them on a background
 * task while callers poll for progress. UploadGradeFileAsync returns a file id.
 * ProcessGradeFileAsync turns that id into a path, registers a status object and a cancellation
 * source under a new job id in two static dictionaries, and starts ProcessFileInBackground without
 * awaiting it. Callers read progress through GetProcessingStatusAsync, then GetImportLogAsync or
 * DeleteJobAsync removes the job's entries and files. Files older than an hour are swept on each
 * upload.
 */
using System.Collections.Concurrent;
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Services;
using Microsoft.Extensions.Options;
using WELSAVAN.TELBETEC_MS.Models;
using WELSAVAN.TELBETEC_MS.Services.Helpers;

namespace WELSAVAN.TELBETEC_MS.Services
{
    public class GradesService : IGradesService
    {
        private readonly IExecutionService _executionService;
        private readonly ILogger<GradesService> _logger;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Static, so every instance of the service in the process sees the same jobs; an entry
        /// stays until GetImportLogAsync or DeleteJobAsync removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ProcessGradeStatus> _processingTasks = new ConcurrentDictionary<string, ProcessGradeStatus>();
        /// <summary>
        /// Holds one cancellation source per job id, and each source is disposed when its entry is
        /// removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokens = new ConcurrentDictionary<string, CancellationTokenSource>();

        public GradesService(IExecutionService executionService, ILogger<GradesService> logger, IOptions<AppSettings> appSettings)
        {
            _executionService = executionService ?? throw new ArgumentNullException(nameof(executionService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // Unwraps the options once and throws if either the options object or its Value is
            // null.
            _appSettings = appSettings?.Value ?? throw new ArgumentNullException(nameof(appSettings));
        }

        public async Task<string> UploadGradeFileAsync(Stream fileStream, string fileName)
        {
            // Sweeps stale files before storing the new one; the returned count is ignored, and
            // deletion failures are only logged inside the sweep.
            await CleanupOrphanedFilesAsync();

            var allowedExtensions = new[] { ".csv" };
            // The extension is lower-cased first, so "Grades.CSV" is accepted; a name with no
            // extension yields an empty string and is rejected.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();

            if (!allowedExtensions.Contains(extension))
            {
                throw new ArgumentException("File type not supported. Allowed: " + string.Join(", ", allowedExtensions));
            }

            var uploadsFolder = GetUploadsFolder();
            if (!Directory.Exists(uploadsFolder))
            {
                Directory.CreateDirectory(uploadsFolder);
            }

            // The GUID becomes the stored file name and is returned as the file id, which
            // ProcessGradeFileAsync later matches against file names without their extension.
            var fileId = Guid.NewGuid().ToString();
            var filePath = Path.Combine(uploadsFolder, fileId + extension);

            // The destination stream is closed before returning, so the file is complete on disk
            // before any processing can open it.
            using (var fileStreamDest = new FileStream(filePath, FileMode.Create))
            {
                await fileStream.CopyToAsync(fileStreamDest);
            }

            return fileId;
        }

        public Task<string> ProcessGradeFileAsync(string fileId, FileIdRequest request, string userName, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(fileId))
            {
                throw new ArgumentException("FileId is required");
            }

            // Scans the uploads folder and compares each name without its extension; log files
            // never match because of their "import_log_" prefix.
            var filePath = Directory.GetFiles(GetUploadsFolder())
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == fileId);

            if (filePath == null)
            {
                throw new FileNotFoundException("File not found");
            }

            var jobId = Guid.NewGuid().ToString();
            // The status must be in the dictionary before the background task starts, because
            // ProcessFileInBackground fetches it with the indexer.
            _processingTasks[jobId] = new ProcessGradeStatus
            {
                ProgressPercent = 0,
                CurrentStatus = "Starting...",
                IsComplete = false,
                FileId = fileId
            };

            // Created separately from the caller's token, so this job can be cancelled only
            // through DeleteJobAsync.
            var cts = new CancellationTokenSource();
            _cancellationTokens[jobId] = cts;

            // Fire-and-forget: the job id goes back at once, and all results reach the caller
            // through the shared status object.
            _ = Task.Run(async () => await ProcessFileInBackground(jobId, filePath, request, userName, cts.Token));

            return Task.FromResult(jobId);
        }

        public Task<ProcessGradeStatus?> GetProcessingStatusAsync(string jobId)
        {
            // Returns the live status object shared with the running job, or null for an unknown
            // or already removed job id.
            return Task.FromResult(_processingTasks.TryGetValue(jobId, out var status) ? status : null);
        }

        public Task<string?> GetImportLogAsync(string jobId)
        {
            // Only finished jobs with a result qualify; a running or unknown job returns null and
            // is left untouched.
            if (_processingTasks.TryGetValue(jobId, out var status) && status.IsComplete && status.Result != null)
            {
                // Reading the log consumes the job: the entries and the log file are removed
                // below, so a second call for the same id returns null.
                var log = string.Join("\n", status.Result.ImportLog);

                DeleteFileIfExists(GetImportLogFilePath(status.FileId), "Import log file");

                _processingTasks.TryRemove(jobId, out _);
                _cancellationTokens.TryRemove(jobId, out var cancellationToken);
                cancellationToken?.Dispose();

                return Task.FromResult<string?>(log);
            }

            return Task.FromResult<string?>(null);
        }

        public Task DeleteJobAsync(string jobId)
        {
            // Cancel only raises a flag; the background loop checks it after reading the file and
            // before each row, so a row already in progress still completes.
            if (_cancellationTokens.TryRemove(jobId, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
            }

            // Removes "<fileId>.csv" directly, since .csv is the only accepted extension, along
            // with any import log for the same file id.
            if (_processingTasks.TryRemove(jobId, out var status) && !string.IsNullOrEmpty(status.FileId))
            {
                DeleteFileIfExists(Path.Combine(GetUploadsFolder(), status.FileId + ".csv"), "CSV file");
                DeleteFileIfExists(GetImportLogFilePath(status.FileId), "Import log file");
            }

            return Task.CompletedTask;
        }

        private string GetUploadsFolder()
        {
            // Falls back to "UploadedGrades" under the current working directory when no folder is
            // configured.
            return _appSettings.UploadsFolder ?? Path.Combine(Directory.GetCurrentDirectory(), "UploadedGrades");
        }

        private string GetImportLogFilePath(string fileId)
        {
            // Log names use the "import_log_" prefix so the orphan sweep can find them with a
            // wildcard pattern.
            return Path.Combine(GetUploadsFolder(), "import_log_" + fileId + ".txt");
        }

        /// <summary>
        /// Best-effort deletion: exceptions are logged as warnings and swallowed, so cleanup never
        /// fails the caller.
        /// </summary>
        private void DeleteFileIfExists(string filePath, string description)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation("{Description} deleted: {FilePath}", description, filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete {Description}: {FilePath}", description, filePath);
            }
        }

        /// <summary>
        /// Runs one job. It reads the CSV, checks it, validates every row before any database call,
        /// then looks up, compares and imports each row in turn. Every exit path writes Result and
        /// IsComplete.
        /// </summary>
        private async Task ProcessFileInBackground(string jobId, string filePath, FileIdRequest request, string userName, CancellationToken cancellationToken)
        {
            // The status object is shared with pollers by reference; every field set below is
            // visible to GetProcessingStatusAsync while the job runs, so IsComplete is set
            // after Result on each exit path.
            var status = _processingTasks[jobId];

            try
            {
                var extension = Path.GetExtension(filePath).ToLowerInvariant();
                var dataRows = new List<string[]>();

                if (extension == ".csv")
                {
                    dataRows = await GradeImportHelpers.ReadCsvRowsAsync(filePath, cancellationToken);
                    // Checks cancellation once after the possibly long read, before anything else
                    // happens.
                    if (cancellationToken.IsCancellationRequested) { status.CurrentStatus = "Cancelled by user."; status.Result = new ProcessGradeResponse { Success = false, Message = "Import process was cancelled by the user." }; status.IsComplete = true; return; }
                }
                else { status.CurrentStatus = "Error: Unsupported file extension"; status.Result = new ProcessGradeResponse { Success = false, Message = "Unsupported file extension" }; status.IsComplete = true; return; }

                // Row 0 is the header, so a file with only a header has Count 1 and is rejected.
                if (dataRows.Count < 2) { status.CurrentStatus = "Error: File does not contain data rows"; status.Result = new ProcessGradeResponse { Success = false, Message = "File does not contain data rows" }; status.IsComplete = true; return; }

                var headers = dataRows[0];
                var csvErrors = new List<string>();
                // MapColumns adds header problems to csvErrors, and row validation runs only when
                // the header mapped cleanly.
                var colMap = GradeImportHelpers.MapColumns(headers, csvErrors);
                var processedGrades = new List<GradeDetails>();
                // When ProcessAllRows is false, only the first data row is processed, which
                // matches the "First row processed" message below.
                var processList = request.ProcessAllRows ? dataRows.Skip(1).ToList() : dataRows.Skip(1).Take(1).ToList();

                var importLog = new List<string>();
                if (csvErrors.Count == 0)
                {
                    GradeImportHelpers.ValidateRows(processList, headers.Length, colMap, csvErrors);
                }

                // All-or-nothing: any header or row error stops the job before any execution call.
                // The message quotes the first error, and the full list goes into ImportLog.
                if (csvErrors.Count > 0)
                {
                    status.CurrentStatus = "Error: The file has errors, nothing was imported";
                    status.Result = new ProcessGradeResponse { Success = false, Message = $"The file has {csvErrors.Count} error(s), nothing was imported. First error: {csvErrors[0]}", ImportLog = csvErrors };
                    status.IsComplete = true;
                    return;
                }

                var total = processList.Count;
                var current = 0;

                foreach (var row in processList)
                {
                    // Rows imported before cancellation stay imported, and no log file is written
                    // on this path.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        status.CurrentStatus = "Cancelled by user.";
                        status.Result = new ProcessGradeResponse { Success = false, Message = "Import process was cancelled by the user." };
                        status.IsComplete = true;
                        return;
                    }

                    current++;
                    // Progress counts rows started, so with 3 rows the first gives 100.0 / 3 =
                    // 33.3, which becomes 33.
                    status.ProgressPercent = (int)((current * 100.0) / total);
                    status.CurrentStatus = $"Processing row {current} of {total}";

                    // "Row {current}" in the log is the 1-based data row position, with the header
                    // excluded.
                    var gradeName = row[colMap.GradeNameIndex];
                    var comments = colMap.CommentsIndex.HasValue ? GradeImportHelpers.CleanHtml(row[colMap.CommentsIndex.Value]) : "";

                    // Validate grade name
                    if (string.IsNullOrWhiteSpace(gradeName))
                    {
                        // Blank-named rows are logged but not added to processedGrades.
                        importLog.Add($"Row {current}, grade name \"\" -> Error: grade name can't be empty -> Row ignored");
                        continue;
                    }

                    var gradeDetails = new GradeDetails { GradeName = gradeName, Comments = comments, TotalElements = colMap.Elements.Count };
                    var incomingLimits = GradeImportHelpers.ReadIncomingLimits(row, colMap);

                    // A grade counts as existing only when the first result table has a first row
                    // with a GradeId column.
                    var gradeIdExec = _executionService.ExecuteWithoutUser(new WELSAVAN.Core.API.Models.ExecuteRequest
                    {
                        Method = "STEEL.GetGradeId",
                        Parameters = new List<WELSAVAN.Core.API.Models.Parameter> {
                            new WELSAVAN.Core.API.Models.Parameter { Name = "GradeName", Value = gradeName }
                        }
                    });

                    int? gradeId = null;
                    bool isExistingGrade = false;
                    string? gradeComments = null;

                    if (gradeIdExec != null && gradeIdExec.Tables.Count > 0 && gradeIdExec.Tables[0].Rows.Count > 0 && gradeIdExec.Tables[0].Rows[0].TryGetValue("GradeId", out var gidVal))
                    {
                        // A GradeId that cannot be converted throws, and the outer catch then
                        // fails the whole job.
                        gradeId = Convert.ToInt32(gidVal);
                        gradeDetails.GradeId = gradeId;
                        isExistingGrade = true;
                        var gradeDataRow = gradeIdExec.Tables[0].Rows[0];
                        // In-house grades are reported but never compared or imported.
                        if (GradeImportHelpers.IsInHouseGrade(gradeDataRow))
                        {
                            GradeImportHelpers.SkipInHouseGrade(gradeDetails, current, importLog);
                            processedGrades.Add(gradeDetails);
                            continue;
                        }
                        gradeComments = GradeImportHelpers.GetGradeComments(gradeDataRow);

                        var chemExec = _executionService.ExecuteWithoutUser(new WELSAVAN.Core.API.Models.ExecuteRequest
                        {
                            Method = "LAB.GetCatGradeChemistryLimits",
                            Parameters = new List<WELSAVAN.Core.API.Models.Parameter> {
                                new WELSAVAN.Core.API.Models.Parameter { Name = "GradeId", Value = gradeId.ToString() },
                                new WELSAVAN.Core.API.Models.Parameter { Name = "User", Value = userName }
                            }
                        });

                        // A failed chemistry lookup aborts the whole job, and the grades handled
                        // so far are reported with Success false.
                        if (chemExec.ErrorMessage != null)
                        {
                            status.CurrentStatus = "Error getting existing chemistry limits: " + chemExec.ErrorMessage;
                            status.Result = new ProcessGradeResponse { Success = false, Message = status.CurrentStatus, ImportLog = importLog, ProcessedGrades = processedGrades };
                            status.IsComplete = true;
                            return;
                        }

                        var currentLimits = GradeImportHelpers.ReadCurrentLimits(chemExec);

                        // A row is skipped only when both limits and comments match; a difference
                        // in either one sends it to the import call.
                        if (GradeImportHelpers.LimitsMatch(incomingLimits, currentLimits) && GradeImportHelpers.CommentsMatch(comments, gradeComments))
                        {
                            GradeImportHelpers.MarkGradeUnchanged(gradeDetails, current, importLog);
                            processedGrades.Add(gradeDetails);
                            continue;
                        }
                    }

                    // Reached by new grades and by existing grades whose data changed.
                    GradeImportHelpers.LogLimitWarnings(row, colMap, current, gradeName, importLog);

                    // New and changed grades share one import call, with the incoming limits sent
                    // as JSON.
                    var execResponse = _executionService.ExecuteWithoutUser(new WELSAVAN.Core.API.Models.ExecuteRequest
                    {
                        Method = "STEEL.ImportGradeFromCsv",
                        Parameters = new List<WELSAVAN.Core.API.Models.Parameter> {
                            new WELSAVAN.Core.API.Models.Parameter { Name = "GradeName", Value = gradeName },
                            new WELSAVAN.Core.API.Models.Parameter { Name = "Comments", Value = comments },
                            new WELSAVAN.Core.API.Models.Parameter { Name = "LimitsJson", Value = GradeImportHelpers.BuildLimitsJson(incomingLimits) },
                            new WELSAVAN.Core.API.Models.Parameter { Name = "User", Value = userName }
                        }
                    });

                    // Set only on this import path; in-house and unchanged grades leave the
                    // property as it was.
                    gradeDetails.IsExistingGrade = isExistingGrade;

                    // A failed import for one grade is recorded on that grade, and the loop moves
                    // on to the next row.
                    if (execResponse.ErrorMessage != null)
                    {
                        GradeImportHelpers.MarkGradeFailed(gradeDetails, current, execResponse.ErrorMessage, importLog);
                    }
                    else
                    {
                        GradeImportHelpers.ReadImportResult(execResponse, gradeDetails, incomingLimits.Count, current, importLog);
                    }
                    processedGrades.Add(gradeDetails);
                }

                // The log file is written only after the loop completes and is named by file id so
                // GetImportLogAsync and DeleteJobAsync can find it.
                File.WriteAllLines(GetImportLogFilePath(status.FileId), importLog);

                status.ProgressPercent = 100;
                status.CurrentStatus = "Processing complete.";
                // Success is true even if some rows failed; the outcome of each row is in
                // ProcessedGrades and ImportLog.
                status.Result = new ProcessGradeResponse
                {
                    Success = true,
                    Message = request.ProcessAllRows ? "All rows processed successfully" : "First row processed successfully",
                    ProcessedGrades = processedGrades,
                    ImportLog = importLog
                };
                status.IsComplete = true;
            }
            catch (Exception ex)
            {
                // Setting IsComplete lets pollers stop, and the exception message is passed into
                // Result.
                status.CurrentStatus = "An unexpected error occurred.";
                status.Result = new ProcessGradeResponse { Success = false, Message = "Error processing file: " + ex.Message };
                status.IsComplete = true;
            }
            finally
            {
                // The upload is deleted on every exit, so a file id can be processed only once; a
                // second ProcessGradeFileAsync throws FileNotFoundException.
                DeleteFileIfExists(filePath, "Uploaded file");
                // The log file is kept only for successful jobs; a cancelled job has Success
                // false, so its log is removed.
                if (!status.IsComplete || status.Result?.Success == false)
                    DeleteFileIfExists(GetImportLogFilePath(status.FileId), "Import log file after failed process");
            }
        }

        public Task<int> CleanupOrphanedFilesAsync()
        {
            var uploadsFolder = GetUploadsFolder();
            if (!Directory.Exists(uploadsFolder))
            {
                return Task.FromResult(0);
            }

            var deletedCount = 0;
            // Age is measured from each file's creation time, and any file older than one hour is
            // deleted.
            var cutoffTime = DateTime.UtcNow;

            try
            {
                // Each CSV in the folder is checked, whether or not a job refers to it.
                var orphanedCsvFiles = Directory.GetFiles(uploadsFolder, "*.csv");

                foreach (var filePath in orphanedCsvFiles)
                {
                    // Each file has its own try, so one failed deletion does not stop the sweep.
                    try
                    {
                        var fileInfo = new FileInfo(filePath);
                        var fileAge = cutoffTime - fileInfo.CreationTimeUtc;

                        if (fileAge > TimeSpan.FromHours(1))
                        {
                            File.Delete(filePath);
                            _logger.LogInformation("Orphaned CSV file deleted: {FilePath}", filePath);
                            deletedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete orphaned CSV file: {FilePath}", filePath);
                    }
                }

                // This pattern matches the names built by GetImportLogFilePath.
                var orphanedLogFiles = Directory.GetFiles(uploadsFolder, "import_log_*.txt");

                foreach (var filePath in orphanedLogFiles)
                {
                    try
                    {
                        var fileInfo = new FileInfo(filePath);
                        var fileAge = cutoffTime - fileInfo.CreationTimeUtc;

                        if (fileAge > TimeSpan.FromHours(1))
                        {
                            File.Delete(filePath);
                            _logger.LogInformation("Orphaned log file deleted: {FilePath}", filePath);
                            deletedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete orphaned log file: {FilePath}", filePath);
                    }
                }

                // The outer catch covers listing failures, so the sweep logs an error instead of
                // throwing.
                _logger.LogInformation("Cleanup completed. {DeletedCount} orphaned files deleted.", deletedCount);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during orphaned files cleanup");
            }

            // Counts deleted CSV and log files together and returns 0 when the folder does not
            // exist.
            return Task.FromResult(deletedCount);
        }

        public Task<(byte[] Content, string FileName)?> GetDemoFileAsync()
        {
            try
            {
                // Resolved from the current working directory, not from the configured uploads
                // folder.
                var resourcePath = Path.Combine(Directory.GetCurrentDirectory(), "Resources", "Grades", "GradesDemo.csv");

                if (!File.Exists(resourcePath))
                {
                    // Returns null when the file is missing and also when reading it fails.
                    return Task.FromResult<(byte[] Content, string FileName)?>(null);
                }

                var content = File.ReadAllBytes(resourcePath);
                return Task.FromResult<(byte[] Content, string FileName)?>((content, "GradesDemo.csv"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading demo file");
                return Task.FromResult<(byte[] Content, string FileName)?>(null);
            }
        }
    }
}
