/*
 * One element's min and max limit. Decimals sets the rounding that LimitsMatch compares with, and
 * it stays 0 for limits read from the CSV.
 */
namespace WELSAVAN.TELBETEC_MS.Models
{
    public class GradeLimit
    {
        public float? MinValue { get; set; }
        public float? MaxValue { get; set; }
        public int Decimals { get; set; }
    }
}
