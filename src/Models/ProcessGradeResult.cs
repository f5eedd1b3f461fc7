/*
 * Plain data carriers for a grade import. ProcessGradeResponse holds the outcome and the import
 * log lines, and ProcessGradeStatus wraps it with progress fields and the file id. ImportLog
 * starts empty, while ProcessedGrades stays null until assigned.
 */
namespace WELSAVAN.TELBETEC_MS.Models
{
    public class ProcessGradeResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public List<GradeDetails> ProcessedGrades { get; set; }
        public List<string> ImportLog { get; set; } = new();
    }

    public class ProcessGradeStatus
    {
        public int ProgressPercent { get; set; }
        public string CurrentStatus { get; set; }
        public bool IsComplete { get; set; }
        public ProcessGradeResponse Result { get; set; }
        public string FileId { get; set; }
    }
}
