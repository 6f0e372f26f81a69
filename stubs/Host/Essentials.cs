// Stand-in for the MAUI Essentials implementations a platform head gives: the app's folders, the
// preferences and secure storage files, the device and display of this desktop, and file and photo
// pickers that ask for a path on the console.
using System.Reflection;
using System.Text.Json;

namespace LorraTix.Host;

internal static class Essentials
{
    public static void Install(string dataDirectory, ConsoleInput console)
    {
        Set(typeof(FileSystem), "SetCurrent", new HostFileSystem(dataDirectory));
        Set(typeof(Preferences), "SetDefault", new StoreFile(Path.Combine(dataDirectory, "preferences.json")));
        Set(typeof(SecureStorage), "SetDefault", new StoreFile(Path.Combine(dataDirectory, "secure-storage.json")));
        Set(typeof(DeviceInfo), "SetCurrent", new DesktopInfo());
        Set(typeof(DeviceDisplay), "SetCurrent", new DesktopDisplay());
        var picker = new ConsolePicker(console);
        Set(typeof(FilePicker), "SetDefault", picker);
        Set(typeof(MediaPicker), "SetDefault", picker);
    }

    // Essentials keeps these setters internal: the platform heads set them from inside MAUI.
    private static void Set(Type api, string setter, object implementation) =>
        api.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);
}

internal sealed class HostFileSystem : IFileSystem
{
    public HostFileSystem(string dataDirectory)
    {
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataDirectory, "AppData")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataDirectory, "Cache")).FullName;
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>Preferences (by shared name) or secure storage (one group), kept as JSON in a file.</summary>
internal sealed class StoreFile : IPreferences, ISecureStorage
{
    private readonly string _path;
    private readonly Dictionary<string, Dictionary<string, JsonElement>> _groups;

    public StoreFile(string path)
    {
        _path = path;
        _groups = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, JsonElement>>>(File.ReadAllText(path))!
            : new();
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_groups) return Group(sharedName).ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null) => Change(sharedName, g => g.Remove(key));

    public void Clear(string? sharedName = null) => Change(sharedName, g => g.Clear());

    public void Set<T>(string key, T value, string? sharedName = null) =>
        Change(sharedName, g => { if (value is null) g.Remove(key); else g[key] = JsonSerializer.SerializeToElement(value); });

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_groups) return Group(sharedName).TryGetValue(key, out var value) ? value.Deserialize<T>()! : defaultValue;
    }

    public Task<string?> GetAsync(string key) => Task.FromResult(Get<string?>(key, null));

    public Task SetAsync(string key, string value)
    {
        Set(key, value);
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        var found = ContainsKey(key);
        Remove(key, null);
        return found;
    }

    public void RemoveAll() => Clear();

    private Dictionary<string, JsonElement> Group(string? sharedName)
    {
        if (!_groups.TryGetValue(sharedName ?? "", out var group))
            _groups[sharedName ?? ""] = group = new();
        return group;
    }

    private void Change(string? sharedName, Action<Dictionary<string, JsonElement>> change)
    {
        lock (_groups)
        {
            change(Group(sharedName));
            File.WriteAllText(_path, JsonSerializer.Serialize(_groups));
        }
    }
}

/// <summary>This machine as the desktop the Windows head runs on (so pickers use the WinUI file types).</summary>
internal sealed class DesktopInfo : IDeviceInfo
{
    /// <summary>
    /// Platform is always WinUI, Model always "Desktop" and Manufacturer always empty, whatever
    /// this machine runs, where MAUI reports the device's own values.
    /// </summary>
    public string Model => "Desktop";
    public string Manufacturer => "";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

internal sealed class DesktopDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// KeepScreenOn is only stored here and does not stop the screen from sleeping, unlike MAUI's
    /// implementation, which keeps the display awake while it is true.
    /// </summary>
    public DisplayInfo MainDisplayInfo { get; } = new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    /// <summary>
    /// Handlers added here are dropped and never raised, whereas MAUI raises this event when the
    /// display's size, density or orientation changes.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

internal sealed class ConsolePicker(ConsoleInput console) : IFilePicker, IMediaPicker
{
    public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
        (await AskAsync(options?.PickerTitle, options?.FileTypes?.Value, false))?[0];

    public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) =>
        await AskAsync(options?.PickerTitle, options?.FileTypes?.Value, true);

    public bool IsCaptureSupported => false;

    public async Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) =>
        (await AskAsync(options?.Title ?? "Pick a photo", null, false))?[0];

    public async Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) =>
        await AskAsync(options?.Title ?? "Pick photos", null, true) ?? [];

    public async Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) =>
        (await AskAsync(options?.Title ?? "Pick a video", null, false))?[0];

    public async Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) =>
        await AskAsync(options?.Title ?? "Pick videos", null, true) ?? [];

    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();

    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => throw new FeatureNotSupportedException();

    /// <summary>Asks for existing files' paths; an empty answer cancels (null).</summary>
    private async Task<List<FileResult>?> AskAsync(string? title, IEnumerable<string>? fileTypes, bool multiple)
    {
        // The file types only appear in the question and no typed path is checked against them,
        // whereas a platform picker offers only files of those types.
        var types = fileTypes is null ? "" : $" ({string.Join(", ", fileTypes)})";
        while (true)
        {
            var answer = await console.AskAsync($"{title ?? "Pick a file"}{types}: type {(multiple ? "paths separated by ';'" : "a path")}, or an empty line to cancel.");
            var paths = (answer ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Path.GetFullPath(p.Trim('"', '\''))).ToList();
            if (paths.Count == 0)
                return null;
            var missing = paths.Where(p => !File.Exists(p)).ToList();
            if (missing.Count == 0)
                return paths.Take(multiple ? paths.Count : 1).Select(p => new FileResult(p)).ToList();
            Console.WriteLine($"No such file: {string.Join(", ", missing)}");
        }
    }
}
