// Stand-in for the TorreTix licence server, which cannot be had: it answers the three requests
// LicenseService posts (activate, validate, deactivate under /api/license) as the server answers
// for a key it does not know. Every key is unknown and every deactivation is refused; no key passes.
// Start: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080
// then set "LicenseServerUrl" in settings.json to http://127.0.0.1:5080/api/license.
var app = WebApplication.Create(args);

var unknownKey = new { valid = false, error = "Unknown key" };
app.MapPost("/api/license/activate", () => Results.Json(unknownKey));
app.MapPost("/api/license/validate", () => Results.Json(unknownKey));
app.MapPost("/api/license/deactivate", () => Results.Json(new { success = false, error = "Unknown key" }));

app.Run();
