// Stand-in for the launcher's web server (news, the launcher's update, the online badge, the
// manifests and the client files), so that the launcher can be tried on this machine. It serves
// every file of a data folder (--data, by default data/ beside this project) as it is, and builds
// /manifest/{name}.json on each request from the files under that folder's {name}/.
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(builder.Environment.ContentRootPath, "data"));
var app = builder.Build();

app.MapMethods("/manifest/{name}.json", new[] { "GET", "HEAD" }, (string name, HttpRequest request) =>
{
    var root = Path.Combine(dataDir, name);
    if (name.Contains("..") || !Directory.Exists(root))
        return Results.NotFound();

    var files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .Order(StringComparer.Ordinal)
        .Select(f =>
        {
            using var stream = File.OpenRead(f);
            return new
            {
                path = Path.GetRelativePath(root, f).Replace('\\', '/'),
                sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                size = stream.Length
            };
        })
        .ToArray();

    return Results.Json(new { baseUrl = $"{request.Scheme}://{request.Host}/{name}/", files });
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(dataDir),
    ServeUnknownFileTypes = true
});

app.Run();
