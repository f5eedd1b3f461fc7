/*
 * Zero-based positions of one element's _Max and _Min columns in a CSV row.
 */
namespace WELSAVAN.TELBETEC_MS.Models
{
    public class CsvElementColumns
    {
        public string Name { get; set; }
        public int MaxIndex { get; set; }
        public int MinIndex { get; set; }
    }
}
