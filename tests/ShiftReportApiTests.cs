/*
 * Requests shift report PDFs over HTTP with an unauthenticated client. The tests check the
 * returned file, the not-found and invalid-id replies, and the server error when the report query
 * returns a different number of result sets.
 */
using System.Net;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.TELBETEC_MS.Tests;

public class ShiftReportApiTests
{
    [Fact]
    public async Task Pdf_OfTheLatestShift_IsTheWholeReport()
    {
        using var factory = new ApiFactory();

        var response = await factory.CreateClient().PostAsync("/api/shift-reports/pdf/102", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("Meltshop Shift Report - 2026-12-12 - Night - Crew B.pdf", response.Content.Headers.ContentDisposition?.FileName);
        // Latin1 maps every byte to one character, so the binary PDF can be searched as a string
        // without decoding errors.
        var pdf = System.Text.Encoding.Latin1.GetString(await response.Content.ReadAsByteArrayAsync());
        Assert.StartsWith("%PDF", pdf);
        // The word boundary after Page skips the /Type /Pages tree node, so more than one match
        // means the report spans several pages.
        Assert.True(System.Text.RegularExpressions.Regex.Matches(pdf, @"/Type\s*/Page\b").Count > 1);
    }

    [Theory]
    [InlineData(999, HttpStatusCode.NotFound)]
    [InlineData(0, HttpStatusCode.BadRequest)]
    public async Task Pdf_OfAnUnknownOrInvalidShift_IsRefused(int shiftId, HttpStatusCode expected)
    {
        using var factory = new ApiFactory();

        var response = await factory.CreateClient().PostAsync($"/api/shift-reports/pdf/{shiftId}", null);

        Assert.Equal(expected, response.StatusCode);
        if (expected == HttpStatusCode.NotFound)
            Assert.Contains("No data available for this shift", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Pdf_FromAResponseWithTheWrongNumberOfResultSets_IsAServerError()
    {
        // The report query's result is cut down to its first twelve tables. The endpoint treats
        // that count as invalid and answers 500.
        using var factory = new ApiFactory((request, response) => request.Method == "TELBETEC.GetShiftReport"
            ? new ExecuteResponse { Tables = response.Tables.Take(12).ToList() }
            : response);

        var response = await factory.CreateClient().PostAsync("/api/shift-reports/pdf/102", null);

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
    }
}
