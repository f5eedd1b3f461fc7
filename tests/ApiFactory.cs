/*
 * Starts the program in a test host with its own temporary uploads folder. It can also wrap the
 * plant database so that a test's function sees each procedure call and the answer from a fresh
 * in-memory database, and decides what the program gets back. `SignedIn` gives a client that sends
 * a bearer user name. `GradeImport` drives an import in the order the API needs: upload the file
 * and get a `fileId`, post it to process-file and get a `jobId`, then poll the status until it is
 * complete.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;

namespace WELSAVAN.TELBETEC_MS.Tests;

/// <summary>
/// The program as started, with its own uploads folder and, where a test says so, the plant
/// database's answers altered on their way back.
/// </summary>
public sealed class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Gets each procedure request with the in-memory answer and returns the answer the program
    /// receives; when null, no replacement service is registered.
    /// </summary>
    private readonly Func<ExecuteRequest, ExecuteResponse, ExecuteResponse>? _alter;

    public ApiFactory(Func<ExecuteRequest, ExecuteResponse, ExecuteResponse>? alter = null) => _alter = alter;

    /// <summary>
    /// Built once per factory from a new GUID under the temp path, so uploads from different
    /// factories never share a folder.
    /// </summary>
    public string UploadsFolder { get; } = Path.Combine(Path.GetTempPath(), "telbetec-tests", Guid.NewGuid().ToString());

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Overrides the `AppSettings:UploadsFolder` configuration key, which binds to
        // `AppSettings.UploadsFolder`.
        builder.UseSetting("AppSettings:UploadsFolder", UploadsFolder);
        if (_alter != null)
            builder.ConfigureServices(services => services.AddSingleton<IExecutionService>(new AlteredExecutionService(_alter)));
    }

    public HttpClient SignedIn()
    {
        var client = CreateClient();
        // The bearer handler in this document takes the text after "Bearer " as the user name, so
        // requests run as "tester".
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "tester");
        return client;
    }

    private sealed class AlteredExecutionService(Func<ExecuteRequest, ExecuteResponse, ExecuteResponse> alter) : IExecutionService
    {
        /// <summary>
        /// Each wrapper reads the seed into its own database, so grades imported through one
        /// factory are not seen by another.
        /// </summary>
        private readonly InMemoryExecutionService _database = new();

        /// <summary>
        /// The in-memory database answers first; `alter` may return that answer unchanged, edit it
        /// or replace it.
        /// </summary>
        public ExecuteResponse ExecuteWithoutUser(ExecuteRequest request) => alter(request, _database.ExecuteWithoutUser(request));
    }
}

/// <summary>
/// Upload, process-file and polling, as a client runs an import.
/// </summary>
public static class GradeImport
{
    public static async Task<HttpResponseMessage> Upload(HttpClient client, string content, string fileName = "grades.csv")
    {
        // The part is named "file". `Encoding.UTF8.GetBytes` writes no byte-order mark, so the
        // upload starts with the CSV's first character.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file", fileName } };
        return await client.PostAsync("/api/grades", form);
    }

    public static async Task<string> Start(HttpClient client, string csv, bool processAllRows = true)
    {
        // An upload answer without `fileId`, such as an error body, makes `GetProperty` throw
        // `KeyNotFoundException` here.
        var upload = await (await Upload(client, csv)).Content.ReadFromJsonAsync<JsonElement>();
        var job = await client.PostAsJsonAsync("/api/grades/process-file", new { fileId = upload.GetProperty("fileId").GetString(), processAllRows });
        return (await job.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString()!;
    }

    public static async Task<JsonElement> Run(HttpClient client, string csv, bool processAllRows = true)
        => await Complete(client, await Start(client, csv, processAllRows));

    /// <summary>
    /// Polls until the job is complete and returns its result.
    /// </summary>
    public static async Task<JsonElement> Complete(HttpClient client, string jobId)
    {
        // 200 polls with 25 ms pauses give about five seconds plus request time before
        // `TimeoutException`.
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var status = await client.GetFromJsonAsync<JsonElement>($"/api/grades/processing-status/{jobId}");
            if (status.GetProperty("isComplete").GetBoolean())
                return status.GetProperty("result");
            await Task.Delay(25);
        }
        throw new TimeoutException("The import did not complete");
    }

    /// <summary>
    /// One status per entry of `processedGrades`, in the order the result lists them.
    /// </summary>
    public static string[] Statuses(JsonElement result)
        => result.GetProperty("processedGrades").EnumerateArray().Select(grade => grade.GetProperty("importStatus").GetString()!).ToArray();
}
