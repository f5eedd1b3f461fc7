/*
 * Holds the column positions that MapColumns finds in a CSV header. Elements lists only elements
 * that have both a _Max and a _Min column.
 */
namespace WELSAVAN.TELBETEC_MS.Models
{
    public class CsvColumnMap
    {
        public int GradeNameIndex { get; set; }
        public int? CommentsIndex { get; set; }
        public List<CsvElementColumns> Elements { get; set; } = new();
    }
}
