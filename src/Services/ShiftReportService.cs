/*
 * Builds shift report data and the report document from database procedures. GetAllReportData runs
 * TELBETEC.GetShiftReport once, requires exactly 13 result sets and maps each one by position into
 * the parts of ShiftReportData. GenerateShiftReportPdf then takes that data and, at the same time,
 * asks MES.GetShiftByParameters whether the shift is the latest one and reads colour thresholds
 * from UTL.GetSettings, before building a ShiftReportDocument. Each database call runs on a
 * thread-pool task through ExecuteAsync. Static helpers read typed values from row dictionaries
 * and define how missing keys and database nulls become defaults.
 */
using System.Globalization;
using System.Linq;
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using WELSAVAN.TELBETEC_MS.Components.ShiftReport;
using WELSAVAN.TELBETEC_MS.Models.ShiftReport;
using Microsoft.Extensions.Logging;
using QuestPDF.Infrastructure;

namespace WELSAVAN.TELBETEC_MS.Services
{
    /// <summary>
    /// Executes the database-owned TELBETEC.GetShiftReport aggregate and adapts its flat result sets
    /// to the report view model.
    /// </summary>
    public class ShiftReportService : IShiftReportService
    {
        /// <summary>
        /// Runs every stored procedure this service uses; the constructor rejects null.
        /// </summary>
        private readonly IExecutionService _executionService;
        private readonly ILogger<ShiftReportService> _logger;
        /// <summary>
        /// Names of the UTL.GetSettings rows read by GetPresentationThresholdsAsync. Each name
        /// feeds one constructor argument of ShiftReportPresentationThresholds, matched by position
        /// there, whatever the constant is called.
        /// </summary>
        private const string EafTargetTapToTapSetting = "EAF_TARGET_TTT";
        private const string EafMaxAverageEnergySetting = "EAF_TARGET_ENERGY_KWH_T";
        private const string EafTargetYieldSetting = "EAF_TARGET_YIELD";
        private const string LmfMaxAverageTreatmentTimeSetting = "LMF_TARGET_TREATMENT_TIME";
        private const string CasterTargetTonsPerHourSetting = "CAS_TARGET_TPH";
        private const string CasterTargetYieldSetting = "CAS_TARGET_YIELD";
        private const string CasterMinAverageSuperHeatSetting = "CAS_DE_SUPER_HEAT_MIN_TEMP";

        public ShiftReportService(IExecutionService executionService, ILogger<ShiftReportService> logger)
        {
            _executionService = executionService ?? throw new ArgumentNullException(nameof(executionService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<IDocument> GenerateShiftReportPdf(ShiftReportData data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            // Both tasks start before either is awaited, so the shift lookup and the settings load
            // run at the same time.
            Task<bool> showHeatStatusTask = ShouldShowHeatStatusAsync(data.Shift.ShiftId, data);
            Task<ShiftReportPresentationThresholds> thresholdsTask = GetPresentationThresholdsAsync();

            // Reading Result after WhenAll does not block because both tasks have finished. A
            // failure in the heat-status lookup surfaces here. The thresholds task catches its own
            // failures and returns defaults, so it does not fail this await.
            await Task.WhenAll(showHeatStatusTask, thresholdsTask);

            return new ShiftReportDocument(
                data,
                showHeatStatusTask.Result,
                thresholdsTask.Result);
        }

        /// <summary>
        /// Live status is current-operational context, not a retained snapshot of
        /// a historical shift. It is shown only when the requested shift is the latest shift.
        /// </summary>
        private async Task<bool> ShouldShowHeatStatusAsync(int requestedShiftId, ShiftReportData data)
        {
            // Guard against a non-positive id or data belonging to another shift; either case
            // hides live status without a database call.
            if (requestedShiftId <= 0 || data.Shift.ShiftId != requestedShiftId)
            {
                return false;
            }

            ExecuteResponse latestShiftResponse = await ExecuteAsync(
                "MES.GetShiftByParameters",
                ShiftParameter(requestedShiftId));

            // An empty result set gives a null row, so latestShiftId is null and the method
            // returns false.
            Dictionary<string, object>? latestShift = FirstRow(latestShiftResponse);
            int? latestShiftId = latestShift == null ? null : NullableInteger(latestShift, "LastShiftId");
            // Requires a positive id equal to the requested one. For example, requested 512 with
            // LastShiftId 514 gives false, and requested 514 with LastShiftId 514 gives true.
            return latestShiftId is > 0 && latestShiftId == requestedShiftId;
        }

        /// <summary>
        /// Loads the thresholds used to color the report from UTL settings.
        /// Defaults are used for missing or unparsable settings and when loading fails.
        /// </summary>
        private async Task<ShiftReportPresentationThresholds> GetPresentationThresholdsAsync()
        {
            // The defaults object serves two roles: it supplies a fallback for each setting that
            // is missing or unparsable, and it is the whole result when the query throws.
            ShiftReportPresentationThresholds defaults = ShiftReportPresentationThresholds.Default;

            try
            {
                ExecuteResponse settings = await ExecuteAsync("UTL.GetSettings");

                return new ShiftReportPresentationThresholds(
                    SettingInteger(settings, EafTargetTapToTapSetting, defaults.EafMaxAverageTapToTap),
                    SettingInteger(settings, EafMaxAverageEnergySetting, defaults.EafMaxAverageEnergy),
                    SettingInteger(settings, EafTargetYieldSetting, defaults.EafTargetYield),
                    SettingInteger(settings, LmfMaxAverageTreatmentTimeSetting, defaults.LmfMaxAverageTreatmentTime),
                    SettingInteger(settings, CasterTargetTonsPerHourSetting, defaults.CasterTargetTonsPerHour),
                    SettingInteger(settings, CasterTargetYieldSetting, defaults.CasterTargetYield),
                    SettingInteger(settings, CasterMinAverageSuperHeatSetting, defaults.CasterMinAverageSuperHeat));
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and swallowed, so the report still gets
                // defaults rather than an error.
                _logger.LogWarning(
                    ex,
                    "Failed to load Shift Report presentation thresholds from UTL.GetSettings; using defaults");
                return defaults;
            }
        }

        /// <inheritdoc />
        public async Task<ShiftReportData> GetAllReportData(ShiftReportConfig config)
        {
            // The null check sits outside the try, so it surfaces as a plain ArgumentNullException
            // and is not wrapped.
            if (config == null) throw new ArgumentNullException(nameof(config));

            try
            {
                ExecuteResponse response = await ExecuteAsync("TELBETEC.GetShiftReport", ShiftParameter(config.ShiftId));
                // The shift row is checked before the result-set count. An empty first table
                // therefore reports "No data available" even when the count is also wrong.
                ShiftInfo? shift = MapShift(response);
                if (shift == null)
                {
                    throw new Exception("No data available for this shift");
                }

                // The mappers use table indexes 0 through 12, so exactly 13 result sets are
                // required. Fewer would quietly yield empty sections through Rows, and more would
                // point to a changed procedure shape.
                const int expectedResultSetCount = 13;
                if (response.Tables.Count != expectedResultSetCount)
                {
                    throw new InvalidOperationException(
                        $"TELBETEC.GetShiftReport returned a malformed response: expected {expectedResultSetCount} result sets but received {response.Tables.Count}.");
                }

                return new ShiftReportData(
                    shift,
                    MapEaf(response),
                    MapLmf(response),
                    MapCaster(response),
                    MapQuality(response),
                    MapGantt(response),
                    MapHeats(response),
                    MapProduction(response),
                    MapMissedChemistries(response),
                    MapDelays(response),
                    MapStrandLosses(response));
            }
            catch (Exception ex)
            {
                // Every failure inside the try, including the two checks above, is rethrown with
                // this prefix and the original as the inner exception. For example, a missing
                // shift becomes "Error creating Shift Report PDF: No data available for this
                // shift".
                throw new Exception("Error creating Shift Report PDF: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs the given procedure without a user context on a thread-pool task.
        /// </summary>
        private Task<ExecuteResponse> ExecuteAsync(string procedure, params Parameter[] parameters)
        {
            // The synchronous ExecuteWithoutUser call is moved onto the thread pool so callers can
            // await it and run calls side by side. The params array becomes the parameter list; a
            // call with no parameters sends an empty list.
            return Task.Run(() => _executionService.ExecuteWithoutUser(new ExecuteRequest
            {
                Method = procedure,
                Parameters = parameters.ToList()
            }));
        }

        /// <summary>
        /// Every shift-scoped procedure here receives a single integer parameter named ShiftId.
        /// </summary>
        private static Parameter ShiftParameter(int shiftId) => new() { Name = "ShiftId", Value = shiftId };

        /// <summary>
        /// Returns a result set by index, or an empty list when the response holds fewer result sets.
        /// </summary>
        private static IReadOnlyList<Dictionary<string, object>> Rows(ExecuteResponse response, int tableIndex = 0)
        {
            // Returns an empty list instead of throwing on a short response. For example, with 3
            // tables, asking for index 5 gives no rows.
            return response.Tables.Count <= tableIndex ? [] : response.Tables[tableIndex].Rows;
        }

        private static Dictionary<string, object>? FirstRow(ExecuteResponse response, int tableIndex = 0)
        {
            // Returns null when the chosen result set has no rows; the mappers turn that null into
            // their empty summaries.
            return Rows(response, tableIndex).FirstOrDefault();
        }

        /// <summary>
        /// Reads an integer from the UTL.GetSettings row whose SettingName matches case-insensitively.
        /// Falls back to the supplied default when the row is missing or the value doesn't parse.
        /// </summary>
        private static int SettingInteger(ExecuteResponse response, string settingName, int defaultValue)
        {
            // Searches only the first result set, and the first matching SettingName wins if a
            // name appears twice. A row with no SettingName reads as an empty string and never
            // matches.
            Dictionary<string, object>? row = Rows(response)
                .FirstOrDefault(candidate => string.Equals(
                    Text(candidate, "SettingName"),
                    settingName,
                    StringComparison.OrdinalIgnoreCase));
            string? rawValue = row == null
                ? null
                : Convert.ToString(OptionalValue(row, "Value"), CultureInfo.InvariantCulture);

            // NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
            // point or thousands separator. So " 95 " gives 95, while "12.5", an empty value or a
            // null value gives the default.
            return int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedValue)
                ? parsedValue
                : defaultValue;
        }

        private static object? Value(Dictionary<string, object> row, string key)
        {
            // A missing key and a stored null both come back as null. DBNull is returned as is and
            // is left for OptionalValue to handle.
            return row.TryGetValue(key, out object? value) ? value : null;
        }

        private static object? OptionalValue(Dictionary<string, object> row, string key)
        {
            object? value = Value(row, key);
            // Treats DBNull the same as a missing key, so the Nullable readers and Text see a
            // single null case.
            return value is null or DBNull ? null : value;
        }

        private static string Text(Dictionary<string, object> row, string key)
        {
            // Both missing and null values become an empty string, so callers of Text never
            // receive null.
            return Convert.ToString(OptionalValue(row, key), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Unlike Text, this keeps the null case distinct from an empty string.
        /// </summary>
        private static string? NullableText(Dictionary<string, object> row, string key)
        {
            object? value = OptionalValue(row, key);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing key gives 0. Any other value, DBNull included, goes straight to
        /// Convert.ToInt32 because this reads Value rather than OptionalValue.
        /// </summary>
        private static int Integer(Dictionary<string, object> row, string key)
        {
            return Value(row, key) == null ? 0 : Convert.ToInt32(Value(row, key), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Missing or DBNull gives null. Other values go through Convert.ToInt32, which rounds
        /// fractional numbers and parses strings with the invariant culture.
        /// </summary>
        private static int? NullableInteger(Dictionary<string, object> row, string key)
        {
            object? value = OptionalValue(row, key);
            return value == null ? null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same rule as Integer: 0 only for a missing key, and any other value is converted
        /// directly.
        /// </summary>
        private static decimal Decimal(Dictionary<string, object> row, string key)
        {
            return Value(row, key) == null ? 0 : Convert.ToDecimal(Value(row, key), CultureInfo.InvariantCulture);
        }

        private static decimal? NullableDecimal(Dictionary<string, object> row, string key)
        {
            object? value = OptionalValue(row, key);
            return value == null ? null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// SpecifyKind only relabels the value as UTC; it does not shift the clock time, so the
        /// database value must already be in UTC. Convert.ToDateTime on a missing key gives
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime UtcDateTime(Dictionary<string, object> row, string key)
        {
            DateTime value = Convert.ToDateTime(Value(row, key), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }

        private static DateTime? NullableUtcDateTime(Dictionary<string, object> row, string key)
        {
            // Missing or DBNull gives null. Any other value is converted and labelled UTC the same
            // way as UtcDateTime.
            object? value = OptionalValue(row, key);
            if (value == null) return null;
            DateTime dateTime = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        }

        private static ShiftInfo? MapShift(ExecuteResponse response)
        {
            // The first row of result set 0 describes the shift. Without it the method returns
            // null, and GetAllReportData treats that as no data.
            Dictionary<string, object>? row = FirstRow(response, 0);
            return row == null
                ? null
                : new ShiftInfo(
                    Integer(row, "ShiftId"),
                    Convert.ToDateTime(Value(row, "ProductionDate")),
                    Integer(row, "ProductionShift"),
                    Text(row, "Shift"),
                    Text(row, "Crew"),
                    UtcDateTime(row, "StartUtc"),
                    UtcDateTime(row, "EndUtc"));
        }

        private static EafSummary MapEaf(ExecuteResponse response)
        {
            // Result set 1 holds the furnace summary. With no row, the heat count is 0 and every
            // measure is null, so the report always receives a summary object rather than null.
            Dictionary<string, object>? row = FirstRow(response, 1);
            return row == null
                ? new EafSummary(0, null, null, null, null, null, null, null, null, null)
                : new EafSummary(
                    Integer(row, "Heats"),
                    NullableDecimal(row, "ScrapTons"),
                    NullableDecimal(row, "SteelTons"),
                    NullableDecimal(row, "YieldPercent"),
                    NullableDecimal(row, "Energy"),
                    NullableDecimal(row, "KWhPerTon"),
                    NullableDecimal(row, "AverageTapToTap"),
                    NullableDecimal(row, "AveragePowerOn"),
                    NullableDecimal(row, "AveragePowerOff"),
                    NullableDecimal(row, "DelayTimeMinutes"));
        }

        private static LmfSummary MapLmf(ExecuteResponse response)
        {
            // Result set 2 holds the ladle furnace summary. The two counts default to 0 and the
            // remaining measures to null when the set is empty.
            Dictionary<string, object>? row = FirstRow(response, 2);
            return row == null
                ? new LmfSummary(0, null, null, null, 0, null, null, null)
                : new LmfSummary(
                    Integer(row, "HeatsCount"),
                    NullableDecimal(row, "EnergyMWh"),
                    NullableDecimal(row, "AverageKWhPerTon"),
                    NullableDecimal(row, "AverageFirstTreatmentTimeMinutes"),
                    Integer(row, "HeatsWithMultipleTreatments"),
                    NullableDecimal(row, "AveragePowerOnMinutes"),
                    NullableDecimal(row, "AveragePowerOffMinutes"),
                    NullableDecimal(row, "AverageAdditionsPounds"));
        }

        private static CasterSummary MapCaster(ExecuteResponse response)
        {
            // Result set 3 holds the caster summary. Heats, BilletsCount and
            // UnidentifiedScrappedBillets default to 0; the other values default to null.
            Dictionary<string, object>? row = FirstRow(response, 3);
            return row == null
                ? new CasterSummary(0, null, null, null, null, null, null, null, 0, 0)
                : new CasterSummary(
                    Integer(row, "Heats"),
                    NullableDecimal(row, "LiquidSteel"),
                    NullableDecimal(row, "BilletTons"),
                    NullableDecimal(row, "AverageSuperHeat"),
                    NullableDecimal(row, "YieldPercent"),
                    NullableDecimal(row, "TonsPerHour"),
                    NullableDecimal(row, "CasterRuntimePercent"),
                    NullableDecimal(row, "DelayTimeMinutes"),
                    Integer(row, "BilletsCount"),
                    Integer(row, "UnidentifiedScrappedBillets"));
        }

        private static QualitySummary MapQuality(ExecuteResponse response)
        {
            // Result set 4 holds the quality counts and the matching heat-name texts. An empty set
            // gives zero counts and empty strings, never null strings.
            Dictionary<string, object>? row = FirstRow(response, 4);
            return row == null
                ? new QualitySummary(0, 0, 0, 0, 0, 0, 0, 0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty)
                : new QualitySummary(
                    Integer(row, "GradeChangedHeats"),
                    Integer(row, "MissingFinalSampleHeats"),
                    Integer(row, "MissingC"),
                    Integer(row, "MissingCE"),
                    Integer(row, "MissingMn"),
                    Integer(row, "MissingV"),
                    Integer(row, "MissingOther"),
                    Integer(row, "TotalSamples"),
                    Text(row, "MissingFinalSampleHeatNames"),
                    Text(row, "GradeChangedHeatNames"),
                    Text(row, "MissingCHeatNames"),
                    Text(row, "MissingCEHeatNames"),
                    Text(row, "MissingMnHeatNames"),
                    Text(row, "MissingVHeatNames"),
                    Text(row, "MissingOtherHeatNames"));
        }

        private static GanttData MapGantt(ExecuteResponse response)
        {
            // The Gantt chart combines three result sets: processes from 5, events from 6 and
            // strand-loss bars from 12. Process and event times go through UtcDateTime, so Start
            // and End must be present on every row.
            GanttProcess[] processes = Rows(response, 5)
                .Select(row => new GanttProcess(
                    Integer(row, "ProcessId"),
                    Integer(row, "AssetId"),
                    Text(row, "ProcessCode"),
                    NullableInteger(row, "TreatmentNumber"),
                    Text(row, "AssetName"),
                    UtcDateTime(row, "Start"),
                    NullableUtcDateTime(row, "EAFStartProcess"),
                    NullableUtcDateTime(row, "EAFStartHeat"),
                    UtcDateTime(row, "End"),
                    NullableText(row, "HeatName"),
                    NullableInteger(row, "HeatId"),
                    NullableInteger(row, "ShiftId"),
                    NullableText(row, "LadleName"),
                    NullableText(row, "TundishName"),
                    NullableText(row, "GradeName"),
                    Integer(row, "Duration"),
                    NullableText(row, "Comments")))
                .ToArray();

            // ProcessId is nullable here, so an event does not have to belong to a process.
            // Duration is read as text, not as a number.
            GanttEvent[] events = Rows(response, 6)
                .Select(row => new GanttEvent(
                    NullableInteger(row, "ProcessId"),
                    Text(row, "SourceEventId"),
                    Integer(row, "AssetId"),
                    NullableInteger(row, "DelayId"),
                    Text(row, "EventCode"),
                    UtcDateTime(row, "Start"),
                    UtcDateTime(row, "End"),
                    NullableText(row, "Color"),
                    NullableText(row, "Duration"),
                    NullableText(row, "Comments"),
                    NullableText(row, "DelayCodeName"),
                    NullableText(row, "DelayCategoryName")))
                .ToArray();

            // Result set 12 supplies the strand-loss bars for the chart. Result set 11 supplies
            // the strand-loss table rows built in MapStrandLosses.
            GanttStrandLoss[] strandLosses = Rows(response, 12)
                .Select(row => new GanttStrandLoss(
                    Integer(row, "Strand"),
                    UtcDateTime(row, "Start"),
                    UtcDateTime(row, "End"),
                    NullableText(row, "DelayCodeName")))
                .ToArray();

            return new GanttData(processes, events, strandLosses);
        }

        private static HeatRow[] MapHeats(ExecuteResponse response)
        {
            // Result set 7 gives one row per heat, in the order the procedure returns them. Every
            // time value here is nullable, so a heat that has not reached a stage simply has null
            // for that stage's time.
            return Rows(response, 7)
                .Select(row => new HeatRow(
                    Text(row, "Heat"),
                    Text(row, "Status"),
                    Text(row, "Grade"),
                    Text(row, "Ladle"),
                    NullableUtcDateTime(row, "StartUtc"),
                    NullableUtcDateTime(row, "TapTimeUtc"),
                    NullableDecimal(row, "TapToTapMinutes"),
                    NullableDecimal(row, "ScrapTons"),
                    NullableDecimal(row, "EnergyMWh"),
                    NullableUtcDateTime(row, "LmfArriveUtc"),
                    NullableUtcDateTime(row, "LmfShipUtc"),
                    NullableDecimal(row, "LmfLastTemperature"),
                    NullableUtcDateTime(row, "LadleOpenUtc"),
                    NullableUtcDateTime(row, "LadleCloseUtc"),
                    NullableDecimal(row, "SuperHeat"),
                    NullableDecimal(row, "SteelWeight"),
                    NullableDecimal(row, "BilletsWeight"),
                    NullableDecimal(row, "YieldPercent")))
                .ToArray();
        }

        private static ProductionRow[] MapProduction(ExecuteResponse response)
        {
            // Result set 8 groups production by grade and size. Only Heats defaults to 0; the
            // tonnage and billet counts stay null when absent.
            return Rows(response, 8)
                .Select(row => new ProductionRow(
                    Text(row, "Grade"),
                    Text(row, "Size"),
                    NullableDecimal(row, "BilletLength"),
                    Integer(row, "Heats"),
                    NullableDecimal(row, "ProductionTons"),
                    NullableInteger(row, "Cuts"),
                    NullableInteger(row, "Unidentified"),
                    NullableInteger(row, "Scrapped"),
                    NullableInteger(row, "Billets")))
                .ToArray();
        }

        private static MissedChemistryRow[] MapMissedChemistries(ExecuteResponse response)
        {
            // Result set 9 lists missed chemistries. IsFinalSampleMissing becomes true for any
            // non-zero value, and a missing key reads as 0, which is false.
            return Rows(response, 9)
                .Select(row => new MissedChemistryRow(
                    Text(row, "Heat"),
                    Text(row, "Grade"),
                    Text(row, "Sample"),
                    Text(row, "Elements"),
                    NullableUtcDateTime(row, "ResultsTimeUtc"),
                    Text(row, "Technician"),
                    Text(row, "Comments"),
                    Integer(row, "IsFinalSampleMissing") != 0))
                .ToArray();
        }

        private static DelayRow[] MapDelays(ExecuteResponse response)
        {
            // Result set 10 lists delays. EndUtc is nullable, but DurationSeconds is always an
            // integer, defaulting to 0 when the key is missing.
            return Rows(response, 10)
                .Select(row => new DelayRow(
                    Text(row, "Asset"),
                    UtcDateTime(row, "StartUtc"),
                    NullableUtcDateTime(row, "EndUtc"),
                    Integer(row, "DurationSeconds"),
                    Text(row, "Category"),
                    Text(row, "CategoryColor"),
                    Text(row, "Code"),
                    Text(row, "Comments")))
                .ToArray();
        }

        private static StrandLossRow[] MapStrandLosses(ExecuteResponse response)
        {
            // Result set 11 holds the strand-loss table rows; Strand is nullable here but not in
            // the Gantt bars from result set 12.
            return Rows(response, 11)
                .Select(row => new StrandLossRow(
                    UtcDateTime(row, "StartUtc"),
                    NullableUtcDateTime(row, "EndUtc"),
                    NullableInteger(row, "Strand"),
                    Integer(row, "DurationSeconds"),
                    Text(row, "Category"),
                    Text(row, "CategoryColor"),
                    Text(row, "Code"),
                    Text(row, "Comments")))
                .ToArray();
        }
    }
}
