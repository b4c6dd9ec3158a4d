using Bromix.Blazor.BrowserAPI;
using Bunit;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using MudBlazor;
using MudBlazor.Services;
using SimpleBackupWPF.Components.FilterEditor;
using SimpleBackupWPF.Components.SettingsTable;
using SimpleBackupWPF.Core;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using SimpleBackupWPF.Core.Tasks;
using System.Text.Json;
using Xunit;

namespace SimpleBackupWPF.Tests;

[CollectionDefinition(nameof(DataFolderCollection), DisableParallelization = true)]
public class DataFolderCollection;

/// <summary>
/// Composes the services the way the program's start does, in a BunitContext, over a fresh data
/// folder (XDG_DATA_HOME is LocalApplicationData on Linux) with an empty backup.json. The settings
/// are a plain value, since their configuration class needs Task Scheduler.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public BunitContext Context { get; } = new();

    public string Root { get; } = Directory.CreateTempSubdirectory("simplebackup-").FullName;

    public string DataFolder => Path.Combine(Root, "DorviTro", "Data");

    public string BackupFile => Path.Combine(DataFolder, "backup.json");

    public TestHost()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(BackupFile, string.Empty);

        Context.JSInterop.Mode = JSRuntimeMode.Loose;
        Context.Services.AddValidators().AddBackupServices().AddTasks();
        Context.Services.AddLocalization().AddLogging().AddMudServices();
        Context.Services.AddSingleton<MessageHub>().AddSingleton<SettingsProvider>();
        Context.Services.AddSingleton(Options.Create(new BackupLiteSettings { CurrentCultureString = "en" }));
        Context.Services.AddTransient<CustomFilterValidator>().AddScoped<IClipboardService, ClipboardService>();
        Context.Services.AddSingleton<IStringLocalizer<SettingsTable>, KeyLocalizer>();
        Get<MessageHub>().Init(Get<ISnackbar>());
    }

    /// <summary>
    /// Stores plans as a previous run left them; call before <see cref="Start"/>.
    /// </summary>
    public void WritePlans(params BackupPlan[] plans) => File.WriteAllText(BackupFile, JsonSerializer.Serialize(plans));

    /// <summary>
    /// Renders MudBlazor's providers, as the layout does, then the component.
    /// </summary>
    public IRenderedComponent<T> Render<T>(Action<ComponentParameterCollectionBuilder<T>>? parameters = null) where T : IComponent
    {
        Popovers = Context.Render<MudPopoverProvider>();
        Dialogs = Context.Render<MudDialogProvider>();
        Context.Render<MudSnackbarProvider>();
        return Context.Render(parameters);
    }

    public IRenderedComponent<MudPopoverProvider> Popovers { get; private set; } = null!;

    public IRenderedComponent<MudDialogProvider> Dialogs { get; private set; } = null!;

    public T Get<T>() where T : notnull => Context.Services.GetRequiredService<T>();

    /// <summary>
    /// Starts the startup check and the background loop as App does, and waits for the plans.
    /// </summary>
    public async Task<BackupPlanManager> Start()
    {
        Get<BackupPlanActivatorService>();
        Get<BackupBackgroundService>();
        var manager = Get<BackupPlanManager>();
        await WaitFor(() => manager.InitFinished);
        return manager;
    }

    /// <summary>
    /// Starts, adds the plan, activates it and waits for its first full archive.
    /// </summary>
    public async Task<BackupPlan> StartAndSync(BackupPlan plan)
    {
        var manager = await Start();
        manager.AddBackupPlan(plan);
        await Get<BackupPlanActivatorService>().StartBackupPlan(plan);
        await WaitFor(() => plan.Status == BackupStatus.Working);
        return plan;
    }

    public string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public BackupPlan NewPlan(string name = "Plan", BackupPlanOptions? options = null) => new()
    {
        Id = Guid.NewGuid(),
        Name = name,
        PathToBackup = NewFolder(name + "-watched"),
        PathToSave = NewFolder(name + "-save"),
        Options = options ?? new BackupPlanOptions()
    };

    public static string ArchivePath(BackupPlan plan) => Path.Combine(plan.PathToSave, $"{plan.Id}-Backup.zip");

    /// <summary>
    /// The file names held by the plan's archive, or none while it is missing or being written.
    /// </summary>
    public static List<string> EntryNames(string archive)
    {
        try
        {
            using var zip = new ZipFile(File.OpenRead(archive));
            return zip.Cast<ZipEntry>().Where(x => x.IsFile).Select(x => Path.GetFileName(x.Name)).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    public static async Task WaitFor(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < deadline, "Timed out waiting for the condition.");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// The resource localizer of a program type reads the program assembly's attributes, and the
    /// WPF build stamps WPF attribute types there that cannot load on Linux. The settings table
    /// looks up no text with its localizer.
    /// </summary>
    private sealed class KeyLocalizer : IStringLocalizer<SettingsTable>
    {
        public LocalizedString this[string name] => new(name, name);

        public LocalizedString this[string name, params object[] arguments] => new(name, name);

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }

    public async ValueTask DisposeAsync()
    {
        var activator = Get<BackupPlanActivatorService>();
        foreach (var plan in Get<BackupPlanManager>().GetBackupPlans().Where(x => x.IsActivated).ToList())
        {
            await activator.StopBackupPlan(plan);
        }

        await Context.DisposeAsync();
        // Saves of the plan list are not awaited and retry every 250 ms while the file is busy,
        // reading the data folder again each time: they must land before the next test moves it.
        await Task.Delay(750);
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
            // A last save of the plan list may still be writing.
        }
    }
}

public static class RenderedExtensions
{
    /// <summary>
    /// Clicks the element matching the selector whose text is the given text.
    /// </summary>
    public static void ClickText<T>(this IRenderedComponent<T> rendered, string selector, string text) where T : IComponent
    {
        rendered.WaitForAssertion(() => Assert.Contains(rendered.FindAll(selector), x => x.TextContent.Trim() == text));
        rendered.FindAll(selector).First(x => x.TextContent.Trim() == text).Click();
    }
}
