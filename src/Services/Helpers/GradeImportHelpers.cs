/*
 * Static helpers for a CSV import of grade chemistry limits: they read and validate the file, turn
 * each data row into per-element limits, compare those with the limits and comments the database
 * returns, and record each grade's outcome. MapColumns must run on the header before ValidateRows,
 * ReadIncomingLimits or LogLimitWarnings, since those index rows by the map's column positions.
 * Only rows that passed ValidateRows' length check are safe to index that way. Errors and log
 * lines go into lists the caller owns; the methods only add to them and never clear them. The only
 * state the class keeps is its compiled, read-only regular expressions.
 */
using System.Text.RegularExpressions;
using System.Net;
using WELSAVAN.Core.API.Models;
using WELSAVAN.TELBETEC_MS.Models;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;

namespace WELSAVAN.TELBETEC_MS.Services.Helpers
{
    public static class GradeImportHelpers
    {
        // Tag attributes: anything up to the tag end; quoted attribute values are skipped
        // so a ">" inside a value is not mistaken for the tag end.
        private const string TagAttributes = "(?:\"[^\"]*\"|'[^']*'|[^'\"<>])*";

        /// <summary>
        /// Reads the file row by row with CsvParser, handling quotes, commas and line breaks
        /// inside quotes per RFC 4180. The file must be UTF-8 and use comma as delimiter.
        /// </summary>
        public static async Task<List<string[]>> ReadCsvRowsAsync(string filePath, CancellationToken cancellationToken)
        {
            var rows = new List<string[]>();
            // Because IgnoreBlankLines skips blank lines and a quoted field may span lines, the
            // position of a row in the returned list can differ from its physical line number in
            // the file.
            var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = ",",
                IgnoreBlankLines = true
            };

            // StreamReader opened by path reads UTF-8 by default and switches encoding only when
            // it detects a byte order mark.
            using var reader = new StreamReader(filePath);
            using var parser = new CsvParser(reader, configuration);
            // Cancellation is checked before each read; once it is requested the loop stops and
            // the rows read so far are returned, with no exception thrown.
            while (!cancellationToken.IsCancellationRequested && await parser.ReadAsync())
            {
                // A null record becomes an empty array, which then fails the column-count check in
                // ValidateRows unless the header is also empty.
                rows.Add(parser.Record ?? Array.Empty<string>());
            }

            return rows;
        }

        /// <summary>
        /// Maps the header by name (not by fixed position order) to the columns
        /// GradeName, Comments and the *_Max / *_Min pairs. Header errors are added to the provided list.
        /// </summary>
        public static CsvColumnMap MapColumns(string[] headers, List<string> errors)
        {
            var columnMap = new CsvColumnMap();
            // Headers are trimmed and compared case-insensitively, so " fe_max" after "Fe_Max"
            // counts as a repeat: the second one is reported and ignored, and the first keeps its
            // position.
            var seenHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var maxColumns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var minColumns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int? gradeNameIndex = null;

            for (var index = 0; index < headers.Length; index++)
            {
                var header = headers[index].Trim();
                // One-based spreadsheet letters for the error text, so index 0 is reported as
                // column A.
                var columnLetters = GetColumnName(index + 1);

                if (!seenHeaders.Add(header))
                {
                    errors.Add($"Column {columnLetters}: \"{header}\" is repeated");
                    continue;
                }

                // GradeName and Comments are matched before the suffix checks, so they never count
                // as element columns.
                if (header.Equals("GradeName", StringComparison.OrdinalIgnoreCase))
                {
                    gradeNameIndex = index;
                    continue;
                }

                if (header.Equals("Comments", StringComparison.OrdinalIgnoreCase))
                {
                    columnMap.CommentsIndex = index;
                    continue;
                }

                // A bare "_Max" leaves an empty element name and fails this check, then falls
                // through the _Min check to the unknown-column error.
                if (TryGetElementName(header, "_Max", out var maxElementName))
                {
                    // The indexer overwrites, so "Fe _Max" after "Fe_Max" both yield element "Fe":
                    // the later index wins and no error is added, because the full header texts
                    // differ.
                    maxColumns[maxElementName] = index;
                    continue;
                }

                if (TryGetElementName(header, "_Min", out var minElementName))
                {
                    minColumns[minElementName] = index;
                    continue;
                }

                errors.Add($"Column {columnLetters}: unknown column \"{header}\"");
            }

            // Without a GradeName column, GradeNameIndex keeps its default of 0 and only the error
            // signals the problem.
            if (gradeNameIndex == null)
            {
                errors.Add("Missing required column: GradeName");
            }
            else
            {
                columnMap.GradeNameIndex = gradeNameIndex.Value;
            }

            // The union of both key sets lets an element that appears on only one side be
            // reported. Only complete pairs reach Elements.
            foreach (var elementName in maxColumns.Keys.Union(minColumns.Keys, StringComparer.OrdinalIgnoreCase))
            {
                if (!maxColumns.TryGetValue(elementName, out var maxColumnIndex))
                {
                    errors.Add($"Element \"{elementName}\" has a _Min column but no _Max column");
                    continue;
                }

                if (!minColumns.TryGetValue(elementName, out var minColumnIndex))
                {
                    errors.Add($"Element \"{elementName}\" has a _Max column but no _Min column");
                    continue;
                }

                columnMap.Elements.Add(new CsvElementColumns
                {
                    Name = elementName,
                    MaxIndex = maxColumnIndex,
                    MinIndex = minColumnIndex
                });
            }

            // The map is returned even when errors were added; the caller has to check the error
            // list before using it.
            return columnMap;
        }

        /// <summary>
        /// The file content is validated in full before any API call: row length and numeric
        /// format. Empty limits are valid and mean no limit is imported.
        /// </summary>
        public static void ValidateRows(List<string[]> rows, int headerCount, CsvColumnMap columnMap, List<string> errors)
        {
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                // Row numbers are one-based positions in the list passed in, not file line
                // numbers.
                var rowNumber = rowIndex + 1;

                // A row of the wrong length skips the numeric checks, because element indices
                // could fall outside a short row.
                if (row.Length != headerCount)
                {
                    errors.Add($"Row {rowNumber}: has {row.Length} columns, the header has {headerCount}");
                    continue;
                }

                // Only element cells are checked; GradeName and Comments cells are not validated
                // here.
                foreach (var element in columnMap.Elements)
                {
                    // Max and Min are checked separately, so one row can add two errors for the
                    // same element.
                    foreach (var columnIndex in new[] { element.MaxIndex, element.MinIndex })
                    {
                        if (!IsBlankOrNumber(row[columnIndex]))
                        {
                            errors.Add($"Row {rowNumber}, column {GetColumnName(columnIndex + 1)}: \"{row[columnIndex]}\" is not a number");
                        }
                    }
                }
            }
        }

        private static bool IsBlankOrNumber(string value)
        {
            // NumberStyles.Float with the invariant culture accepts a leading sign, "." as the
            // decimal point, an exponent and surrounding spaces, but no thousands separator:
            // "1.5e2" passes and "1,5" fails.
            return string.IsNullOrWhiteSpace(value) || float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        private static bool TryGetElementName(string header, string suffix, out string elementName)
        {
            // Strips the suffix and trims what is left, so "Fe _Max" gives "Fe". A header without
            // the suffix gives "", which the length check turns into false.
            elementName = header.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                ? header[..^suffix.Length].Trim()
                : "";

            return elementName.Length > 0;
        }

        public static string GetColumnName(int columnNumber)
        {
            var columnName = "";
            // Bijective base 26 with no zero digit, hence the decrement before each step. For 28:
            // 27 gives 'B' and 27/26=1; then 0 gives 'A', so the result is "AB". For 26 the result
            // is "Z", and 0 or less gives "".
            while (columnNumber > 0)
            {
                columnNumber--;
                columnName = (char)('A' + columnNumber % 26) + columnName;
                columnNumber /= 26;
            }

            return columnName;
        }

        /// <summary>
        /// Converts Comments content that may come in HTML into plain text: removes HTML tags,
        /// decodes entities (&amp;, &gt;, &lt;) and removes blank lines. The text is stored as
        /// is on the grade, never as HTML.
        /// </summary>
        public static string CleanHtml(string text)
        {
            // Null or whitespace-only input returns "" rather than null.
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            // HTML comments go first, so tags inside a comment never turn into line breaks.
            var value = HtmlComment.Replace(text, "");
            // Only <br> and the closing p, div and li tags become newlines; an opening <p> or
            // <div> is removed by the next step without adding a break.
            value = LineBreakTag.Replace(value, "\n");
            // Tags outside FormattingTag's list, such as <a> or <table>, stay in the text as
            // written.
            value = FormattingTag.Replace(value, "");
            // Entities are decoded after tag removal, so an encoded "&lt;b&gt;" survives as the
            // literal text "<b>" instead of being stripped.
            value = WebUtility.HtmlDecode(value);

            // Each line has its whitespace runs collapsed and is trimmed, and empty lines are
            // dropped. For example, "<p>A&amp;B</p><br>  x" becomes "A&B\nx".
            var lines = value.Replace("\r\n", "\n").Split('\n')
                .Select(line => Spaces.Replace(line, " ").Trim())
                .Where(line => line.Length > 0);

            // Lines are joined with "\n" alone, so Windows line endings in the input do not
            // survive.
            return string.Join("\n", lines);
        }

        /// <summary>
        /// A row with no IsInHouse key counts as not in-house.
        /// </summary>
        public static bool IsInHouseGrade(Dictionary<string, object?> gradeRow)
        {
            // Convert.ToBoolean accepts bool, numbers and "true"/"false" text. Any other text
            // throws FormatException. A database null counts as not in-house.
            return gradeRow.TryGetValue("IsInHouse", out var isInHouse)
                   && isInHouse != null && isInHouse is not DBNull
                   && Convert.ToBoolean(isInHouse);
        }

        public static Dictionary<string, GradeLimit> ReadCurrentLimits(ExecuteResponse? limitsResponse)
        {
            var currentLimits = new Dictionary<string, GradeLimit>(StringComparer.OrdinalIgnoreCase);
            // A null response, null Tables or no tables gives an empty map, which LimitsMatch
            // treats as a grade with no limits.
            if (limitsResponse?.Tables == null || limitsResponse.Tables.Count == 0)
            {
                return currentLimits;
            }

            // Only the first table is read, and Cast throws InvalidCastException if a row is not a
            // Dictionary<string, object?>.
            foreach (var row in limitsResponse.Tables[0].Rows.Cast<Dictionary<string, object?>>())
            {
                var elementName = GetText(row, "ElementName");
                // Rows without an element name or not marked Enabled are left out, so disabled
                // limits play no part in the comparison.
                if (elementName == null || !IsTrue(row, "Enabled"))
                {
                    continue;
                }

                // Keys are case-insensitive, so a later row for the same element overwrites the
                // earlier one.
                currentLimits[elementName] = new GradeLimit
                {
                    MinValue = GetFloat(row, "MinValue"),
                    MaxValue = GetFloat(row, "MaxValue"),
                    Decimals = (int)(GetFloat(row, "Decimals") ?? 0)
                };
            }

            return currentLimits;
        }

        /// <summary>
        /// Only element limits with both Max and Min set to a number and neither value
        /// negative are imported.
        /// </summary>
        public static Dictionary<string, GradeLimit> ReadIncomingLimits(string[] row, CsvColumnMap columnMap)
        {
            var incomingLimits = new Dictionary<string, GradeLimit>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in columnMap.Elements)
            {
                // ParseLimitValue returns null for a blank cell; non-numeric cells were already
                // rejected by ValidateRows.
                var maxValue = ParseLimitValue(row[element.MaxIndex]);
                var minValue = ParseLimitValue(row[element.MinIndex]);
                // An element with only one of the two limits filled in is left out entirely.
                if (maxValue == null || minValue == null)
                {
                    continue;
                }

                // Negative limits are dropped, but Min greater than Max is still imported: Max 0.5
                // with Min 0.8 is kept, and LogLimitWarnings only warns about it.
                if (maxValue >= 0 && minValue >= 0)
                {
                    // Decimals stays 0 here; LimitsMatch rounds with the current limit's Decimals
                    // instead.
                    incomingLimits[element.Name] = new GradeLimit { MinValue = minValue, MaxValue = maxValue };
                }
            }

            return incomingLimits;
        }

        public static bool LimitsMatch(Dictionary<string, GradeLimit> incomingLimits, Dictionary<string, GradeLimit> currentLimits)
        {
            // Equal counts, plus every incoming name being found in the current map, mean both
            // maps hold the same set of element names.
            if (incomingLimits.Count != currentLimits.Count)
            {
                return false;
            }

            foreach (var (elementName, incomingLimit) in incomingLimits)
            {
                // The rounding precision comes from the stored limit. With Decimals 2, a current
                // 0.10 and an incoming 0.1 match.
                if (!currentLimits.TryGetValue(elementName, out var currentLimit)
                    || !ValuesMatch(incomingLimit.MinValue, currentLimit.MinValue, currentLimit.Decimals)
                    || !ValuesMatch(incomingLimit.MaxValue, currentLimit.MaxValue, currentLimit.Decimals))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool CommentsMatch(string? incomingComments, string? currentComments)
        {
            // Blank incoming comments always match, in line with KeepCurrentWhenBlank keeping the
            // current text. Otherwise only trailing whitespace is ignored; case and leading spaces
            // still count.
            return string.IsNullOrWhiteSpace(incomingComments)
                   || string.Equals(incomingComments.TrimEnd(), (currentComments ?? "").TrimEnd(), StringComparison.Ordinal);
        }

        public static void MarkGradeUnchanged(GradeDetails gradeDetails, int rowNumber, List<string> importLog)
        {
            gradeDetails.ImportStatus = "Unchanged";
            gradeDetails.ImportMessage = "No changes in limits or comments";
            // Only a grade already found in the database can be unchanged, so the flag is set
            // here.
            gradeDetails.IsExistingGrade = true;
            importLog.Add($"Row {rowNumber}, grade name \"{gradeDetails.GradeName}\" -> Unchanged: same limits and comments -> nothing imported");
        }

        public static void LogLimitWarnings(string[] row, CsvColumnMap columnMap, int rowNumber, string gradeName, List<string> importLog)
        {
            foreach (var element in columnMap.Elements)
            {
                // These parse and filter steps match ReadIncomingLimits, so each warning here
                // matches what that method drops or keeps.
                var maxValue = ParseLimitValue(row[element.MaxIndex]);
                var minValue = ParseLimitValue(row[element.MinIndex]);
                if (maxValue == null || minValue == null)
                {
                    continue;
                }

                if (maxValue < 0 || minValue < 0)
                {
                    // This warning names the Max column even when only the Min value is negative.
                    importLog.Add($"Row {rowNumber}, grade name \"{gradeName}\" -> Warning: Column {GetColumnName(element.MaxIndex + 1)}, element \"{element.Name}\" was not imported due to negative value -> element not imported");
                }
                else if (minValue > maxValue)
                {
                    importLog.Add($"Row {rowNumber}, grade name \"{gradeName}\" -> Warning: Column {GetColumnName(element.MinIndex + 1)}, element \"{element.Name}\" has Min value ({minValue}) greater than Max value ({maxValue})");
                }
            }
        }

        public static string BuildLimitsJson(Dictionary<string, GradeLimit> limits)
        {
            // Produces a JSON array of objects with ElementName, MinValue and MaxValue under the
            // declared names; an empty map gives "[]", and Decimals is not sent.
            return JsonSerializer.Serialize(limits.Select(limit => new
            {
                ElementName = limit.Key,
                MinValue = limit.Value.MinValue,
                MaxValue = limit.Value.MaxValue
            }));
        }

        public static void ReadImportResult(ExecuteResponse importResponse, GradeDetails gradeDetails, int importedElements, int rowNumber, List<string> importLog)
        {
            // Tables[0] and Tables[1] are indexed without a count check, so the response must
            // carry both tables: the grade row first, then the limit rows.
            var gradeRow = importResponse.Tables[0].Rows.Cast<Dictionary<string, object?>>().FirstOrDefault();
            // Without a usable GradeId the grade keeps the id it already had.
            if (gradeRow != null && gradeRow.TryGetValue("GradeId", out var gradeId) && gradeId != null && gradeId is not DBNull)
            {
                gradeDetails.GradeId = Convert.ToInt32(gradeId);
            }

            foreach (var limitRow in importResponse.Tables[1].Rows.Cast<Dictionary<string, object?>>())
            {
                var element = new ElementDetails
                {
                    ElementName = GetText(limitRow, "ElementName"),
                    MinValue = GetFloat(limitRow, "MinValue")?.ToString(CultureInfo.InvariantCulture),
                    MaxValue = GetFloat(limitRow, "MaxValue")?.ToString(CultureInfo.InvariantCulture),
                    ImportStatus = GetText(limitRow, "Action"),
                    IsNew = IsTrue(limitRow, "IsNewElement")
                };

                if (element.IsNew == true)
                {
                    importLog.Add($"Row {rowNumber}, grade name \"{gradeDetails.GradeName}\" -> Warning: element \"{element.ElementName}\" didn't exist in TELBETEC-MS and was created");
                }

                // The comparison is exact and case-sensitive; any other action, including null,
                // counts as a kept element.
                if (element.ImportStatus == "Removed")
                {
                    gradeDetails.DeletedElements.Add(element);
                }
                else
                {
                    gradeDetails.Elements.Add(element);
                }
            }

            // The imported count comes from the caller, not from the number of limit rows in the
            // response.
            gradeDetails.ImportedElements = importedElements;
            gradeDetails.ChemistryLimitsDeleted = gradeDetails.DeletedElements.Count > 0;

            // Only an exact match counts as Success: 3 of 5 gives Partial, and 0 of 0 gives
            // Success.
            if (importedElements == gradeDetails.TotalElements)
            {
                gradeDetails.ImportStatus = "Success";
                gradeDetails.ImportMessage = $"Imported successfully {importedElements}/{gradeDetails.TotalElements} elements";
                importLog.Add($"Row {rowNumber}, grade name \"{gradeDetails.GradeName}\" -> imported successfully {importedElements}/{gradeDetails.TotalElements} elements");
            }
            else
            {
                gradeDetails.ImportStatus = "Partial";
                gradeDetails.ImportMessage = $"Partially imported: {importedElements}/{gradeDetails.TotalElements} elements";
                importLog.Add($"Row {rowNumber}, grade name \"{gradeDetails.GradeName}\" -> partially imported: {importedElements}/{gradeDetails.TotalElements} elements");
            }
        }

        public static void MarkGradeFailed(GradeDetails gradeDetails, int rowNumber, string errorMessage, List<string> importLog)
        {
            // IsExistingGrade is left as it was, so a failed grade keeps whatever the caller set
            // before.
            gradeDetails.ImportStatus = "Error";
            gradeDetails.ImportMessage = errorMessage;
            importLog.Add($"Row {rowNumber}, grade name \"{gradeDetails.GradeName}\" -> Error: {errorMessage} -> grade not imported");
        }

        /// <summary>
        /// Limit values are rounded to the element's decimals (0 to 15) before comparing,
        /// so they compare on the same displayed value.
        /// </summary>
        private static bool ValuesMatch(float? incomingValue, float? currentValue, int decimals)
        {
            // Two nulls match; a null against a value does not.
            if (incomingValue == null || currentValue == null)
            {
                return incomingValue == currentValue;
            }

            // The clamp keeps digits in the 0 to 15 range that Math.Round accepts. Rounding uses
            // the default to-even rule: with Decimals 1, a current 0.25 rounds to 0.2 and matches
            // an incoming 0.2.
            var digits = Math.Clamp(decimals, 0, 15);
            return Math.Round(incomingValue.Value, digits) == Math.Round(currentValue.Value, digits);
        }

        private static float? ParseLimitValue(string value)
        {
            // Blank or non-numeric text gives null, which the callers treat as an empty limit.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }

        private static float? GetFloat(Dictionary<string, object?> row, string columnName)
        {
            // A missing key, null or DBNull gives null. Other values go through Convert.ToSingle,
            // and text is parsed with the invariant culture.
            return row.TryGetValue(columnName, out var value) && value != null && value is not DBNull
                ? Convert.ToSingle(value, CultureInfo.InvariantCulture)
                : null;
        }

        private static bool IsTrue(Dictionary<string, object?> row, string columnName)
        {
            // Convert.ToBoolean accepts bools, numbers and "true"/"false" text; any other text
            // throws FormatException.
            return row.TryGetValue(columnName, out var value)
                   && value != null && value is not DBNull
                   && Convert.ToBoolean(value);
        }

        public static string? GetGradeComments(Dictionary<string, object?> gradeRow)
        {
            // Returns the stored text as it is, without CleanHtml, so any comparison against it
            // sees the raw database value.
            return GetText(gradeRow, "Comments");
        }

        /// <summary>
        /// A blank CSV value means no change: the current value is kept.
        /// </summary>
        public static string? KeepCurrentWhenBlank(string? incoming, string? current)
        {
            // For example, ("  ", "old") returns "old" and ("new", null) returns "new".
            return string.IsNullOrWhiteSpace(incoming) ? current : incoming;
        }

        private static string? GetText(Dictionary<string, object?> row, string columnName)
        {
            // A missing key, null or DBNull gives null. Any other value goes through its own
            // ToString.
            return row.TryGetValue(columnName, out var value) && value != null && value is not DBNull
                ? value.ToString()
                : null;
        }

        public static void SkipInHouseGrade(GradeDetails gradeDetails, int rowNumber, List<string> importLog)
        {
            gradeDetails.ImportStatus = "Skipped";
            gradeDetails.ImportMessage = "Grade is managed by the In-House app and cannot be modified by the CSV import";
            // Like MarkGradeUnchanged, this marks the grade as existing, since only a stored grade
            // can carry the in-house flag.
            gradeDetails.IsExistingGrade = true;
            importLog.Add($"Row {rowNumber}, grade name \"{gradeDetails.GradeName}\" -> Skipped: grade is managed by the In-House app -> grade not imported");
        }

        /// <summary>
        /// The lazy match stops at the first "--&gt;", and Singleline lets a comment span lines. An
        /// unclosed "&lt;!--" is left in the text.
        /// </summary>
        private static readonly Regex HtmlComment = new Regex("<!--.*?-->", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Matches &lt;br&gt;, &lt;br/&gt; and &lt;br class="x"&gt;, plus closing &lt;/p&gt;,
        /// &lt;/div&gt; and &lt;/li&gt; with optional spaces inside the tag.
        /// </summary>
        private static readonly Regex LineBreakTag = new Regex(
            "<\\s*(?:br\\b" + TagAttributes + "|/\\s*(?:p|div|li)\\s*)>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The \b after the tag name keeps "b" from matching &lt;br&gt; or &lt;bold&gt;; both
        /// opening and closing forms are removed.
        /// </summary>
        private static readonly Regex FormattingTag = new Regex(
            "<\\s*/?\\s*(?:font|b|i|u|small|big|strong|em|span|p|div|ul|ol|li|sup|sub)\\b" + TagAttributes + ">",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Applied per line after the split, so it collapses runs of spaces and tabs without
        /// touching line breaks.
        /// </summary>
        private static readonly Regex Spaces = new Regex("\\s+", RegexOptions.Compiled);
    }
}
