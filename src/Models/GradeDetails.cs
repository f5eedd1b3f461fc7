/*
 * Per-row outcome of the grade import, set by the GradeImportHelpers methods. ImportStatus becomes
 * Unchanged, Skipped, Error, Success or Partial; Success or Partial comes from comparing the
 * imported count with TotalElements. ChemistryLimitsDeleted is true when ReadImportResult put at
 * least one element in DeletedElements.
 */
namespace WELSAVAN.TELBETEC_MS.Models
{
    public class GradeDetails
    {
        public int? GradeId { get; set; }
        public string? GradeName { get; set; }
        public string? Comments { get; set; }
        public bool IsExistingGrade { get; set; }
        public bool ChemistryLimitsDeleted { get; set; }
        public string? ImportStatus { get; set; }
        public string? ImportMessage { get; set; }
        public int TotalElements { get; set; }
        public int ImportedElements { get; set; }
        public List<ElementDetails> Elements { get; set; } = new();
        public List<ElementDetails> DeletedElements { get; set; } = new();
    }
}
