using System.IO.Pipes;
using System.Windows;
using Bromix.Blazor.BrowserAPI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using MudBlazor.Services;
using SimpleBackupWPF.Components.FilterEditor;
using SimpleBackupWPF.Core;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using SimpleBackupWPF.Core.Tasks;
using SimpleBackupWPF.Services;

namespace SimpleBackupWPF;

/// <summary>
/// Starts one instance of the program: a second start hands its deep link to the running one and
/// exits.
/// </summary>
public partial class App : Application
{
    private Mutex? _instanceMutex;
    private ServiceProvider? _serviceProvider;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _instanceMutex = new Mutex(true, "SimpleBackupWPF.instance", out var isFirstInstance);
        if (!isFirstInstance)
        {
            SendToRunningInstance(e.Args.FirstOrDefault(x => x.StartsWith(DeepLinkService.Scheme)) ?? DeepLinkService.Scheme + "show");
            Shutdown();
            return;
        }

        RegisterScheme();

        // BackupPlanManager and SettingsProvider read and write their files in this folder, and
        // loading the plans needs backup.json to exist.
        var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorviTro", "Data");
        Directory.CreateDirectory(dataFolder);
        var backupFile = Path.Combine(dataFolder, "backup.json");
        if (!File.Exists(backupFile))
        {
            File.WriteAllText(backupFile, "[]");
        }

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(dataFolder, "settings.json"), optional: true)
            .Build());
        services.AddValidators().AddBackupServices().AddTasks();
        services.AddSingleton<IConfigureOptions<BackupLiteSettings>, BackupLiteSettingsConfigureOptions>();
        services.AddSingleton<AutoStartService>().AddSingleton<SettingsProvider>().AddSingleton<MessageHub>();
        services.AddLocalization().AddLogging().AddMudServices();
        services.AddWpfBlazorWebView();
        services.AddTransient<CustomFilterValidator>();
        services.AddScoped<IClipboardService, ClipboardService>();
        services.AddSingleton<MainWindow>().AddSingleton<DeepLinkService>();
        _serviceProvider = services.BuildServiceProvider();

        // The activator runs the startup check once the plans have loaded; the background loop
        // starts in its constructor.
        _serviceProvider.GetRequiredService<BackupPlanActivatorService>();
        _serviceProvider.GetRequiredService<BackupBackgroundService>();
        _serviceProvider.GetRequiredService<DeepLinkService>().Start();

        var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
        if (e.Args.Contains("/tray"))
        {
            _serviceProvider.GetRequiredService<MessageHub>().IsMinimized = true;
        }
        else
        {
            mainWindow.Show();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _serviceProvider?.DisposeAsync().AsTask().Wait();
        base.OnExit(e);
    }

    /// <summary>
    /// A toast's link then starts a second instance with the link as its argument, which hands it
    /// over the pipe.
    /// </summary>
    private static void RegisterScheme()
    {
        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{DeepLinkService.Scheme.TrimEnd(':', '/')}");
        key.SetValue(string.Empty, "URL:DorviTro");
        key.SetValue("URL Protocol", string.Empty);
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue(string.Empty, $"\"{Environment.ProcessPath}\" \"%1\"");
    }

    /// <summary>
    /// DeepLinkService reads a message once the sender closes its end of the pipe.
    /// </summary>
    private static void SendToRunningInstance(string message)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", DeepLinkService.PipeName, PipeDirection.Out);
            client.Connect(3000);
            using var writer = new StreamWriter(client);
            writer.Write(message);
        }
        catch (TimeoutException)
        {
            // The running instance is not listening yet; this start just ends.
        }
    }
}
