// Stand-in for the company core library: the result sets of a procedure call.
namespace WELSAVAN.Core.API.Models;

/// <summary>
/// ErrorMessage is null on success; a failed call has no tables.
/// </summary>
public class ExecuteResponse
{
    public List<Table> Tables { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// One result set; a NULL column value is DBNull.Value, as a database driver hands it.
/// </summary>
public class Table
{
    public List<Dictionary<string, object>> Rows { get; set; } = new();
}
