// Stands in for the licence server and the download server that the installer talks to.
// The licence check always refuses; the downloads are zips of stubs/package/, made at request time.
// Start: dotnet run stubs/server.cs -- --urls http://127.0.0.1:<port>
#:sdk Microsoft.NET.Sdk.Web

using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;

var package = Path.Combine(Path.GetDirectoryName(SourceFile())!, "package");
var app = WebApplication.CreateBuilder(args).Build();

app.MapPut("/Api/Authentication/CheckLicense", async (HttpRequest request) =>
{
    using var json = await JsonDocument.ParseAsync(request.Body);
    string Field(string name) => json.RootElement.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
    var (key, domain) = (Field("username"), Field("domain"));
    return key.Length == 0
        ? Results.Text("No license key was sent.", statusCode: 400)
        : Results.Text($"License key '{key}' is not valid for {domain}.", statusCode: 403);
});

app.MapGet("/api/Download/v5/InstallerForLinux", () => Zip("installer"));
app.MapGet("/api/Download/v5/UpdateLinux", () => Zip("update"));

app.Run();

IResult Zip(string folder)
{
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(Path.Combine(package, folder), zip);
    return Results.File(zip.ToArray(), "application/zip", folder + ".zip");
}

static string SourceFile([CallerFilePath] string path = "") => path;
