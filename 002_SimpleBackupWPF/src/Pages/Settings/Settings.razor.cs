/*
 * Code-behind for the settings page. On first initialization it builds the theme list from the
 * skin asset files beside the executing assembly. The change handlers write straight into the
 * shared settings options object. Every render then awaits SettingsProvider.SaveSettings, so edits
 * are written on the page's next render. Skin and language changes reload the page so the new look
 * or culture takes effect.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MudBlazor;
using SimpleBackupWPF.Core.Converter;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using SimpleBackupWPF.Dialogs;

namespace SimpleBackupWPF.Pages.Settings;

[Route("/settings")]
public partial class Settings
{
    [Inject] private CustomIntConverter CustomIntConverter { get; set; } = null!;
    [Inject] public IOptions<BackupLiteSettings> BackupLiteSettings { get; set; } = null!;
    [Inject] private AutoStartService AutoStartService { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private SettingsProvider SettingsProvider { get; set; } = null!;
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private IStringLocalizer<SimpleBackupResources> Localizer { get; set; } = null!;
    [Inject] public MainWindow MainWindow { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] public ILogger<Settings> Logger { get; set; } = null!;
    private readonly List<Theme> _availableThemes = [];

    protected override void OnInitialized()
    {
        // Only the top level of the skins folder is searched. If the assembly location yields no
        // directory, the current working directory is used as the base instead.
        foreach (var assetFile in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory(), "wwwroot/assets/skins/"), "*.sbsassets", SearchOption.TopDirectoryOnly))
        {
            // For example, "Dark.sbsassets" gives the path "Dark.sbsassets", the name "Dark" and a
            // dark theme. "SoftLight.sbsassets" is light, because the check is a case-sensitive
            // search for "Light" in the name.
            _availableThemes.Add(new Theme { Path = Path.GetFileName(assetFile), Name = Path.GetFileNameWithoutExtension(assetFile), IsDarkTheme = !Path.GetFileNameWithoutExtension(assetFile).Contains("Light") });
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This runs after every render, not only the first, because firstRender is ignored.
        await SettingsProvider.SaveSettings();
        Logger.LogInformation("Settings saved.");
    }

    private async Task OpenInfoDialog()
    {
        await DialogService.ShowAsync<InfoDialog>();
    }

    private void AutostartChanged(bool? enabled)
    {
        // A null value from the checkbox is ignored, which leaves both the service and the setting
        // unchanged.
        if (enabled == null)
            return;
        AutoStartService.IsEnabled = (bool)enabled;
        BackupLiteSettings.Value.AutoStart = (bool)enabled;
    }

    private void CompressLevelChanged(int level)
    {
        BackupLiteSettings.Value.CompressLevel = level;
    }

    private void SkinChanged(string skin)
    {
        BackupLiteSettings.Value.CurrentSkin = skin;
        // Force-loading reloads the page so the new skin applies. Replacing the history entry
        // keeps repeated changes out of back navigation.
        NavigationManager.NavigateTo("/settings", true, true);
    }

    private void MinimizeToTrayChanged(bool? minimizeToTray)
    {
        // An indeterminate (null) value counts as false.
        BackupLiteSettings.Value.MinimizeToTray = minimizeToTray ?? false;
    }

    private async void ChangeLanguage(string culture)
    {
        SettingsProvider.CurrentCultureString = culture;

        // The cultures are first set on the UI dispatcher thread. They are set again below for
        // whichever thread resumes after the await. The default-thread values cover threads
        // created later.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(SettingsProvider.CurrentCultureString);
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo(SettingsProvider.CurrentCultureString);
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo(SettingsProvider.CurrentCultureString);
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(SettingsProvider.CurrentCultureString);
        });
        System.Globalization.CultureInfo.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(SettingsProvider.CurrentCultureString);
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo(SettingsProvider.CurrentCultureString);
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo(SettingsProvider.CurrentCultureString);
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(SettingsProvider.CurrentCultureString);
        // The main window is told about the new culture before the page reloads.
        MainWindow.SetCulture(culture);
        NavigationManager.NavigateTo("/settings", true, true);
    }

    private void ChangeLargeFileBehavior(LargeFileBehavior largeFileBehavior)
    {
        BackupLiteSettings.Value.LargeFileBehavior = largeFileBehavior;
    }
}
