// Stand-in for the MAUI BlazorWebView's static content lookup: the app's wwwroot, the _content/ of
// its Razor class libraries and _framework/blazor.webview.js, found through the build's static web
// assets runtime manifest beside the program, or in a content folder there when none exists.
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Primitives;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class StaticWebAssets : IFileProvider
{
    private readonly string[] _contentRoots;
    private readonly JsonElement _root;

    private StaticWebAssets(JsonDocument manifest)
    {
        _contentRoots = manifest.RootElement.GetProperty("ContentRoots").EnumerateArray().Select(r => r.GetString()!).ToArray();
        _root = manifest.RootElement.GetProperty("Root");
    }

    public static IFileProvider Open(string contentRoot)
    {
        var manifest = Path.Combine(AppContext.BaseDirectory, $"{System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name}.staticwebassets.runtime.json");
        return File.Exists(manifest)
            ? new StaticWebAssets(JsonDocument.Parse(File.ReadAllBytes(manifest)))
            : new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, contentRoot));
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        var segments = subpath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var node = _root;
        for (var i = 0; i < segments.Length; i++)
        {
            if (node.TryGetProperty("Children", out var children) && children.ValueKind == JsonValueKind.Object
                && children.TryGetProperty(segments[i], out var child))
            {
                node = child;
                continue;
            }
            // A pattern (such as "**") maps the rest of the path under one of the content roots.
            if (node.TryGetProperty("Patterns", out var patterns) && patterns.ValueKind == JsonValueKind.Array)
                foreach (var pattern in patterns.EnumerateArray())
                {
                    var path = Path.Combine(_contentRoots[pattern.GetProperty("ContentRootIndex").GetInt32()], Path.Combine(segments[i..]));
                    if (File.Exists(path))
                        return new PhysicalFileInfo(new FileInfo(path));
                }
            return new NotFoundFileInfo(subpath);
        }
        return node.TryGetProperty("Asset", out var asset) && asset.ValueKind == JsonValueKind.Object
            ? new PhysicalFileInfo(new FileInfo(Path.Combine(_contentRoots[asset.GetProperty("ContentRootIndex").GetInt32()], asset.GetProperty("SubPath").GetString()!)))
            : new NotFoundFileInfo(subpath);
    }

    public IDirectoryContents GetDirectoryContents(string subpath) => NotFoundDirectoryContents.Singleton;

    public IChangeToken Watch(string filter) => NullChangeToken.Singleton;
}
