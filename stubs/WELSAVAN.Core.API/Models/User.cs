// Stand-in for the company core library: the signed-in user that the sign-in stand-in puts into HttpContext.Items["User"].
namespace WELSAVAN.Core.API.Models;

public class User
{
    public string Username { get; set; } = "";
}
