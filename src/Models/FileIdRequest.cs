/*
 * Names a file by its id. ProcessAllRows is true unless it is set otherwise.
 */
namespace WELSAVAN.TELBETEC_MS.Models
{
    public class FileIdRequest
    {
        public string FileId { get; set; }

        public bool ProcessAllRows { get; set; } = true;
    }
}
