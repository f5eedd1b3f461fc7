// Stand-in for the company core library's sign-in: "Authorization: Bearer <user name>" signs that user in.
// There is no password or token check; it only lets the [Authorize] actions run here.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Helpers;

public class BearerUserAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Bearer";
    private const string Prefix = "Bearer ";

    public BearerUserAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    /// <summary>
    /// Without the header the request stays anonymous, so [Authorize] answers 401.
    /// </summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        var userName = header.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? header[Prefix.Length..].Trim() : "";
        if (userName.Length == 0)
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        Context.Items["User"] = new User { Username = userName };
        var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userName) }, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
