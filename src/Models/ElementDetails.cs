/*
 * One element's limit as an import result reports it. ReadImportResult fills the limits as
 * invariant-culture text and puts elements whose ImportStatus is "Removed" into DeletedElements.
 */
namespace WELSAVAN.TELBETEC_MS.Models
{
    public class ElementDetails
    {
        public int? ElementId { get; set; }
        public string? ElementName { get; set; }
        public string? MaxValue { get; set; }
        public string? MinValue { get; set; }
        public bool? IsNew { get; set; }
        public string? ImportStatus { get; set; }
        public string? ImportMessage { get; set; }
    }
}
