// Stand-in for the company core library: an in-memory plant database, seeded from Seed.json beside
// this file, that answers the named procedures the services call. Grades imported while the program
// runs are kept in memory only.
using System.Globalization;
using System.Text.Json;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services;

public class InMemoryExecutionService : IExecutionService
{
    private const int ShiftReportResultSetCount = 13;
    private const int NewElementDecimals = 3;

    /// <summary>
    /// One lock for all state, since the grade import calls in from background tasks.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, int> _elementDecimals = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Grade> _grades = new();
    private readonly List<Dictionary<string, object>> _settings;
    private readonly Dictionary<int, List<Table>> _shiftReports;

    public InMemoryExecutionService()
        : this(Path.Combine(AppContext.BaseDirectory, "Services", "Seed.json"))
    {
    }

    public InMemoryExecutionService(string seedPath)
    {
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath))!;
        foreach (var element in seed.Elements)
        {
            _elementDecimals[element.ElementName] = element.Decimals;
        }

        foreach (var grade in seed.Grades)
        {
            var stored = new Grade(_grades.Count + 1, grade.GradeName, grade.IsInHouse) { Comments = grade.Comments };
            foreach (var limit in grade.Limits)
            {
                stored.Limits[limit.ElementName] = (limit.MinValue, limit.MaxValue);
            }
            _grades.Add(stored);
        }

        _settings = seed.Settings.Select(ToRow).ToList();
        _shiftReports = seed.Shifts.ToDictionary(
            shift => shift.ShiftId,
            shift => shift.ResultSets.Select(rows => new Table { Rows = rows.Select(ToRow).ToList() }).ToList());
    }

    public ExecuteResponse ExecuteWithoutUser(ExecuteRequest request)
    {
        lock (_lock)
        {
            return request.Method switch
            {
                "STEEL.GetGradeId" => GetGradeId(Text(request, "GradeName")),
                "LAB.GetCatGradeChemistryLimits" => GetGradeLimits(Convert.ToInt32(Argument(request, "GradeId"), CultureInfo.InvariantCulture)),
                "STEEL.ImportGradeFromCsv" => ImportGrade(Text(request, "GradeName"), Text(request, "Comments"), Text(request, "LimitsJson")),
                "UTL.GetSettings" => Response(_settings),
                "MES.GetShiftByParameters" => Response(new List<Dictionary<string, object>>
                {
                    new() { ["LastShiftId"] = _shiftReports.Count == 0 ? DBNull.Value : _shiftReports.Keys.Max() }
                }),
                "TELBETEC.GetShiftReport" => new ExecuteResponse
                {
                    Tables = _shiftReports.TryGetValue(Convert.ToInt32(Argument(request, "ShiftId"), CultureInfo.InvariantCulture), out var tables)
                        ? tables
                        : Enumerable.Range(0, ShiftReportResultSetCount).Select(_ => new Table()).ToList()
                },
                _ => new ExecuteResponse { ErrorMessage = "Unknown procedure " + request.Method }
            };
        }
    }

    private ExecuteResponse GetGradeId(string gradeName)
    {
        var grade = FindGrade(gradeName);
        return Response(grade == null
            ? new List<Dictionary<string, object>>()
            : new List<Dictionary<string, object>>
            {
                new()
                {
                    ["GradeId"] = grade.GradeId,
                    ["GradeName"] = grade.GradeName,
                    ["IsInHouse"] = grade.IsInHouse,
                    ["Comments"] = (object?)grade.Comments ?? DBNull.Value
                }
            });
    }

    private ExecuteResponse GetGradeLimits(int gradeId)
    {
        var grade = _grades.FirstOrDefault(candidate => candidate.GradeId == gradeId);
        var rows = grade == null
            ? new List<Dictionary<string, object>>()
            : grade.Limits.Select(limit => new Dictionary<string, object>
            {
                ["ElementName"] = limit.Key,
                ["MinValue"] = DbValue(limit.Value.Min),
                ["MaxValue"] = DbValue(limit.Value.Max),
                ["Decimals"] = _elementDecimals[limit.Key],
                ["Enabled"] = true
            }).ToList();
        return Response(rows);
    }

    /// <summary>
    /// Creates the grade when it is new, keeps its comments when the incoming ones are blank, and
    /// makes its limits those of LimitsJson: each one added, updated or unchanged, and each stored
    /// limit that LimitsJson lacks removed.
    /// </summary>
    private ExecuteResponse ImportGrade(string gradeName, string comments, string limitsJson)
    {
        var grade = FindGrade(gradeName);
        if (grade == null)
        {
            grade = new Grade(_grades.Max(candidate => (int?)candidate.GradeId) + 1 ?? 1, gradeName, false);
            _grades.Add(grade);
        }

        if (!string.IsNullOrWhiteSpace(comments))
        {
            grade.Comments = comments;
        }

        var touched = new List<Dictionary<string, object>>();
        var incoming = JsonSerializer.Deserialize<List<SeedLimit>>(limitsJson) ?? new();
        foreach (var limit in incoming)
        {
            var isNewElement = !_elementDecimals.ContainsKey(limit.ElementName);
            if (isNewElement)
            {
                _elementDecimals[limit.ElementName] = NewElementDecimals;
            }

            var action = !grade.Limits.TryGetValue(limit.ElementName, out var stored) ? "Added"
                : stored == (limit.MinValue, limit.MaxValue) ? "Unchanged"
                : "Updated";
            grade.Limits[limit.ElementName] = (limit.MinValue, limit.MaxValue);
            touched.Add(LimitRow(limit.ElementName, limit.MinValue, limit.MaxValue, action, isNewElement));
        }

        foreach (var removed in grade.Limits.Keys.Where(name => !incoming.Any(limit => string.Equals(limit.ElementName, name, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            var (min, max) = grade.Limits[removed];
            grade.Limits.Remove(removed);
            touched.Add(LimitRow(removed, min, max, "Removed", false));
        }

        return new ExecuteResponse
        {
            Tables = new List<Table>
            {
                new() { Rows = new List<Dictionary<string, object>> { new() { ["GradeId"] = grade.GradeId } } },
                new() { Rows = touched }
            }
        };
    }

    private Grade? FindGrade(string gradeName)
        => _grades.FirstOrDefault(grade => string.Equals(grade.GradeName, gradeName, StringComparison.OrdinalIgnoreCase));

    private static Dictionary<string, object> LimitRow(string elementName, decimal? min, decimal? max, string action, bool isNewElement) => new()
    {
        ["ElementName"] = elementName,
        ["MinValue"] = DbValue(min),
        ["MaxValue"] = DbValue(max),
        ["Action"] = action,
        ["IsNewElement"] = isNewElement
    };

    private static ExecuteResponse Response(List<Dictionary<string, object>> rows)
        => new() { Tables = new List<Table> { new() { Rows = rows } } };

    private static object? Argument(ExecuteRequest request, string name)
        => request.Parameters.FirstOrDefault(parameter => parameter.Name == name)?.Value;

    private static string Text(ExecuteRequest request, string name)
        => Convert.ToString(Argument(request, name), CultureInfo.InvariantCulture) ?? "";

    private static object DbValue(decimal? value) => value.HasValue ? value.Value : DBNull.Value;

    /// <summary>
    /// Seed values become what a database driver hands back: "yyyy-MM-ddTHH:mm:ssZ" text a UTC
    /// DateTime, whole numbers int, other numbers decimal, null DBNull.
    /// </summary>
    private static Dictionary<string, object> ToRow(Dictionary<string, JsonElement> row)
        => row.ToDictionary(column => column.Key, column => column.Value.ValueKind switch
        {
            JsonValueKind.String when DateTime.TryParseExact(column.Value.GetString(), "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time) => time,
            JsonValueKind.String => column.Value.GetString()!,
            JsonValueKind.Number => column.Value.TryGetInt32(out var whole) ? whole : (object)column.Value.GetDecimal(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => DBNull.Value
        });

    private sealed class Grade(int gradeId, string gradeName, bool isInHouse)
    {
        public int GradeId { get; } = gradeId;
        public string GradeName { get; } = gradeName;
        public bool IsInHouse { get; } = isInHouse;
        public string? Comments { get; set; }
        public Dictionary<string, (decimal? Min, decimal? Max)> Limits { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed record Seed(
        List<SeedElement> Elements,
        List<SeedGrade> Grades,
        List<Dictionary<string, JsonElement>> Settings,
        List<SeedShift> Shifts);

    private sealed record SeedElement(string ElementName, int Decimals);

    private sealed record SeedGrade(string GradeName, bool IsInHouse, string? Comments, List<SeedLimit> Limits);

    private sealed record SeedLimit(string ElementName, decimal? MinValue, decimal? MaxValue);

    private sealed record SeedShift(int ShiftId, List<List<Dictionary<string, JsonElement>>> ResultSets);
}
