// Stand-in for the company core library: runs a named database procedure.
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services;

public interface IExecutionService
{
    ExecuteResponse ExecuteWithoutUser(ExecuteRequest request);
}
