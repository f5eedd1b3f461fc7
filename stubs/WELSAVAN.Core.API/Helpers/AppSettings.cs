// Stand-in for the company core library: the "AppSettings" section of appsettings.json.
namespace WELSAVAN.Core.API.Helpers;

public class AppSettings
{
    /// <summary>
    /// Null keeps the consumer's own default folder.
    /// </summary>
    public string? UploadsFolder { get; set; }
}
