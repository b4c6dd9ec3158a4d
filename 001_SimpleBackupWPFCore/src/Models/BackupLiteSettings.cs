/*
 * Builds the app-wide settings record when the options system first asks for it. Configuration
 * values are bound over the defaults, and a missing skin file falls back to the built-in skin. The
 * culture is checked against SettingsProvider.Cultures and applied to the whole process, and
 * AutoStart is taken from AutoStartService rather than from configuration.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using SimpleBackupWPF.Core.Services;

namespace SimpleBackupWPF.Core.Models;

public sealed record BackupLiteSettings
{
    public bool MinimizeToTray { get; set; } = true;
    public bool AutoStart { get; set; } = true;
    public int CompressLevel { get; set; } = 5;
    public LargeFileBehavior LargeFileBehavior { get; set; }
    public string CurrentSkin { get; set; } = "Ion.sbsassets";

    public string CurrentCultureString { get; set; } = string.Empty;
}

public sealed class BackupLiteSettingsConfigureOptions : IConfigureOptions<BackupLiteSettings>
{
    private readonly IConfiguration _configuration;
    private readonly AutoStartService _autoStartService;

    public BackupLiteSettingsConfigureOptions(IConfiguration configuration, AutoStartService autoStartService)
    {
        _configuration = configuration;
        _autoStartService = autoStartService;
    }

    public void Configure(BackupLiteSettings options)
    {
        // Bind only overwrites keys that are present in configuration, so the initializer defaults
        // on the record stay in place for missing keys.
        _configuration.Bind(options);
        options.CurrentSkin =
            DoesSkinExists(options.CurrentSkin) ? options.CurrentSkin : "Ion.sbsassets";
        CheckAndApplyLanguage(options);

        // This runs after Bind, so the value reported by AutoStartService replaces whatever
        // configuration supplied.
        options.AutoStart = _autoStartService.IsEnabled;
    }

    private static bool DoesSkinExists(string skinName)
    {
        // The path is relative, so it resolves against the process's current directory.
        return File.Exists(Path.Combine("wwwroot/assets/skins/", skinName));
    }

    private static void CheckAndApplyLanguage(BackupLiteSettings settings)
    {
        if (string.IsNullOrEmpty(settings.CurrentCultureString) || !DoesLangExist
                (settings.CurrentCultureString))
        {
            // Example: an empty setting on a de-DE system gives de-DE, while a de-AT system, which
            // is not in the list, gives en.
            var current = CultureInfo.CurrentCulture.ToString();
            if (!DoesLangExist(current))
            {
                current = "en";
            }

            settings.CurrentCultureString = current;
        }

        CultureInfo.CurrentUICulture = new CultureInfo(settings.CurrentCultureString);
        CultureInfo.CurrentCulture = new CultureInfo(settings.CurrentCultureString);
        // Setting the DefaultThread values as well makes threads started later use the same
        // culture.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(settings.CurrentCultureString);
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(settings.CurrentCultureString);
    }

    private static bool DoesLangExist(string culture)
    {
        // Names are matched exactly and case-sensitively, so de-de would not match de-DE.
        return SettingsProvider.Cultures.Select(x => x.ToString()).Contains(culture, StringComparer.Ordinal);
    }
}
