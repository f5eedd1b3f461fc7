// Stand-in for the company core library: a named procedure call and its parameters.
namespace WELSAVAN.Core.API.Models;

public class ExecuteRequest
{
    public string Method { get; set; } = "";
    public List<Parameter> Parameters { get; set; } = new();
}

/// <summary>
/// Value holds text or a number, as the callers pass it.
/// </summary>
public class Parameter
{
    public string Name { get; set; } = "";
    public object? Value { get; set; }
}
