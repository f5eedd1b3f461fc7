using Microsoft.AspNetCore.Authentication;
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Services;
using WELSAVAN.TELBETEC_MS.Services;

var builder = WebApplication.CreateBuilder(args);

// The controllers answer invalid input with their own { Success = false, Error } replies.
builder.Services.AddControllers()
    .ConfigureApiBehaviorOptions(options => options.SuppressModelStateInvalidFilter = true);
builder.Services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
// A singleton, so that imported grades stay while the program runs.
builder.Services.AddSingleton<IExecutionService, InMemoryExecutionService>();
builder.Services.AddScoped<IGradesService, GradesService>();
builder.Services.AddScoped<IShiftReportService, ShiftReportService>();
builder.Services.AddAuthentication(BearerUserAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, BearerUserAuthenticationHandler>(BearerUserAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization();

var app = builder.Build();

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();
