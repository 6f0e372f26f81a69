// Stand-in for the MAUI platform's start (the Windows app head): gives MAUI its dispatcher and
// Essentials, builds the app with MauiProgram.CreateMauiApp(), hands the files named on the command
// line over as the OS's file activation, and opens the first window.
using LorraTix.Host;
using LorraTix.Services.IO;

var dataDirectory = Environment.GetEnvironmentVariable("LORRATIX_DATA_DIR") is { Length: > 0 } data
    ? data
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorraTix");
var firstPort = int.TryParse(Environment.GetEnvironmentVariable("LORRATIX_PORT"), out var port) ? port : 5080;

var ui = new UiDispatcher();
var console = new ConsoleInput();
Essentials.Install(dataDirectory, console);
DispatcherProvider.SetCurrent(ui);

ui.Run(() =>
{
    var app = LorraTix.MauiProgram.CreateMauiApp();
    if (args.Length > 0)
        app.Services.GetRequiredService<FileActivationService>().EnqueueFiles(args.Select(Path.GetFullPath).ToArray());
    var windows = new WindowHost(app, firstPort, ui.Quit);
    console.Command += line => ui.Dispatch(() => windows.Press(line));
    windows.OpenFirst();
    console.Start();
});
