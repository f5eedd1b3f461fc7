/*
 * Exercises the grades HTTP endpoints: the signed-in check on the demo download, upload
 * validation, the import job with its per-row statuses and one-time log, job deletion and orphan
 * cleanup, and how an import reacts when single database calls fail. Each test builds its own
 * factory in a using block, so no uploads or jobs are shared between tests. Failures are produced
 * by giving the factory a callback that replaces chosen responses and passes the rest through
 * unchanged.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.TELBETEC_MS.Tests;

public class GradesApiTests
{
    /// <summary>
    /// This is the CSV header row that the tests share. Uploading the header alone gives a valid
    /// file with no data rows.
    /// </summary>
    private const string Header = "GradeName,Comments,C_Max,C_Min,Mn_Max,Mn_Min\n";

    [Fact]
    public async Task DemoDownload_ReturnsTheCsvToASignedInUserOnly()
    {
        using var factory = new ApiFactory();

        // An unauthenticated client must get 401 before the signed-in client is tried on the same
        // URL.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/api/grades/download-demo")).StatusCode);
        var response = await factory.SignedIn().GetAsync("/api/grades/download-demo");

        Assert.Equal("text/csv", response.Content.Headers.ContentType?.MediaType);
        // Only the opening columns of the header are checked, so extra columns in the demo file
        // would still pass.
        Assert.StartsWith("GradeName,Comments,", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Upload_RejectsAMissingFileAndOtherTypes_AndStoresACsv()
    {
        using var factory = new ApiFactory();
        var client = factory.SignedIn();

        // An empty multipart body carries no file part, and the endpoint must answer it with 400
        // and success false.
        var missing = await client.PostAsync("/api/grades", new MultipartFormDataContent());
        // The .txt name is what gets refused here; the error text names .csv as the only allowed
        // type.
        var text = await GradeImport.Upload(client, "x", "grades.txt");
        var csv = await GradeImport.Upload(client, Header);

        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.False((await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, text.StatusCode);
        Assert.Equal("File type not supported. Allowed: .csv", (await text.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        var fileId = (await csv.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("fileId").GetString();
        // The returned fileId is the stored file's name, without its extension, inside the
        // factory's uploads folder.
        Assert.True(File.Exists(Path.Combine(factory.UploadsFolder, fileId + ".csv")));
    }

    [Fact]
    public async Task Import_MeetsEveryBranch_ThenTheSameRowsAreUnchanged_AndTheLogIsReadOnce()
    {
        using var factory = new ApiFactory();
        var client = factory.SignedIn();
        // The four rows are chosen to hit each outcome. 1050 is new. 1018 already exists and loses
        // its P and S limits. 1045 has a negative Mn_Min and comes back Partial. SBQ-IH comes back
        // Skipped.
        var csv = Header
            + "1050,New medium-carbon grade,0.55,0.48,0.9,0.6\n"
            + "1018,,0.21,0.16,0.9,0.6\n"
            + "1045,,0.5,0.43,0.9,-0.6\n"
            + "SBQ-IH,,0.52,0.45,0.95,0.7\n";

        // The first import goes through Start and Complete so that its job id is kept for the log
        // request later. The second import uses Run on the same CSV.
        var firstJob = await GradeImport.Start(client, csv);
        var first = await GradeImport.Complete(client, firstJob);
        var second = await GradeImport.Run(client, csv);

        Assert.True(first.GetProperty("success").GetBoolean());
        Assert.Equal(new[] { "Success", "Success", "Partial", "Skipped" }, GradeImport.Statuses(first));
        var grades = first.GetProperty("processedGrades").EnumerateArray().ToArray();
        Assert.False(grades[0].GetProperty("isExistingGrade").GetBoolean());
        Assert.True(grades[1].GetProperty("isExistingGrade").GetBoolean());
        Assert.Equal(new[] { "P", "S" }, grades[1].GetProperty("deletedElements").EnumerateArray().Select(element => element.GetProperty("elementName").GetString()));
        // Re-importing identical rows changes nothing: the three imported grades report Unchanged
        // and SBQ-IH stays Skipped.
        Assert.Equal(new[] { "Unchanged", "Unchanged", "Unchanged", "Skipped" }, GradeImport.Statuses(second));

        var log = await client.GetAsync($"/api/grades/import-log/{firstJob}");
        Assert.Contains("element \"Mn\" was not imported due to negative value", await log.Content.ReadAsStringAsync());
        // The log is used up by the first read, so a second request for the same job returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/grades/import-log/{firstJob}")).StatusCode);
    }

    [Fact]
    public async Task Import_WithoutAGradeNameColumn_CompletesWithNothingImported()
    {
        using var factory = new ApiFactory();

        // The CSV has data but no GradeName header. The job completes with success false and
        // processedGrades null rather than an empty array.
        var result = await GradeImport.Run(factory.SignedIn(), "C_Max,C_Min\n0.23,0.17\n");

        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Contains("Missing required column: GradeName", result.GetProperty("message").GetString());
        Assert.Equal(JsonValueKind.Null, result.GetProperty("processedGrades").ValueKind);
    }

    [Fact]
    public async Task Jobs_UnknownFileIsNotFound_DeletedJobIsGone_AndCleanupKeepsFreshUploads()
    {
        using var factory = new ApiFactory();
        var client = factory.SignedIn();

        var jobId = await GradeImport.Start(client, Header + "1020,,0.23,0.17,0.6,0.3\n");
        // A well-formed but unknown fileId gives 404, while a body with no fileId is refused with
        // a specific error message.
        var unknown = await client.PostAsJsonAsync("/api/grades/process-file", new { fileId = Guid.NewGuid().ToString() });
        var blank = await client.PostAsJsonAsync("/api/grades/process-file", new { });
        var deleted = await client.DeleteAsync($"/api/grades/job/{jobId}");
        await GradeImport.Upload(client, Header);
        var cleanup = await (await client.PostAsync("/api/grades/cleanup-orphaned-files", null)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("FileId is required", (await blank.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        // After deletion the job's status endpoint answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/grades/processing-status/{jobId}")).StatusCode);
        // The upload made just before cleanup is too recent to count as orphaned. Nothing is
        // deleted, and it is the only csv left in the folder.
        Assert.Equal(0, cleanup.GetProperty("deletedCount").GetInt32());
        Assert.Single(Directory.GetFiles(factory.UploadsFolder, "*.csv"));
    }

    [Fact]
    public async Task Import_FailedLimitsLookupStopsTheJob_KeepingTheGradesDoneSoFar()
    {
        // Every chemistry-limits lookup fails, and all other database calls keep their normal
        // response.
        using var factory = new ApiFactory((request, response) =>
            request.Method == "LAB.GetCatGradeChemistryLimits" ? new ExecuteResponse { ErrorMessage = "database unavailable" } : response);

        var result = await GradeImport.Run(factory.SignedIn(), Header + "1020,,0.23,0.17,0.6,0.3\n1018,,0.2,0.15,0.9,0.6\n1035,,0.38,0.32,0.9,0.6\n");

        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Equal("Error getting existing chemistry limits: database unavailable", result.GetProperty("message").GetString());
        // Only 1020 is reported, as Success. The failed lookup stops the job after that grade, and
        // the result already done is kept even though overall success is false.
        Assert.Equal(new[] { "Success" }, GradeImport.Statuses(result));
    }

    [Fact]
    public async Task Import_FailedImportMarksThatGradeAndGoesOn()
    {
        // Only the import call whose first parameter is the grade name 1020 fails; 1035 goes
        // through.
        using var factory = new ApiFactory((request, response) =>
            request.Method == "STEEL.ImportGradeFromCsv" && Equals(request.Parameters[0].Value, "1020")
                ? new ExecuteResponse { ErrorMessage = "grade locked" }
                : response);

        var result = await GradeImport.Run(factory.SignedIn(), Header + "1020,,0.23,0.17,0.6,0.3\n1035,,0.38,0.32,0.9,0.6\n");

        // One grade's import error does not fail the job. Success stays true, the grade is marked
        // Error, and a log line names the row and the error.
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal(new[] { "Error", "Success" }, GradeImport.Statuses(result));
        Assert.Contains("Row 1, grade name \"1020\" -> Error: grade locked -> grade not imported", result.GetProperty("importLog").EnumerateArray().Select(line => line.GetString()));
    }

    [Fact]
    public async Task Import_OfTheFirstRowOnly_LeavesTheOthers()
    {
        using var factory = new ApiFactory();

        // With processAllRows false the import is limited to the first data row, so 1035 is never
        // processed.
        var result = await GradeImport.Run(factory.SignedIn(), Header + "1020,,0.23,0.17,0.6,0.3\n1035,,0.38,0.32,0.9,0.6\n", processAllRows: false);

        Assert.Equal("First row processed successfully", result.GetProperty("message").GetString());
        Assert.Equal(new[] { "Success" }, GradeImport.Statuses(result));
    }
}
