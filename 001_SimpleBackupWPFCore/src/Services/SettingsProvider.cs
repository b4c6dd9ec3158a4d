/*
 * Exposes the settings object from IOptions to the UI and writes it to disk. CurrentCultureString
 * raises change notifications while editing the same instance that SaveSettings serializes. The
 * static Cultures list is also the set of languages that BackupLiteSettingsConfigureOptions
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Options;
using SimpleBackupWPF.Core.Models;

namespace SimpleBackupWPF.Core.Services;

public sealed class SettingsProvider : ObservableObject
{
    private readonly BackupLiteSettings _settings;

    public string CurrentCultureString
    {
        get => _settings.CurrentCultureString;
        set
        {
            OnPropertyChanging();
            _settings.CurrentCultureString = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Entries are compared by their ToString names, so a stored culture string must match one of
    /// them exactly.
    /// </summary>
    public static readonly List<CultureInfo> Cultures =
    [
        new CultureInfo("en"),
        new CultureInfo("de-DE"),
        new CultureInfo("cs-CZ"),
        new CultureInfo("nl-NL"),
        new CultureInfo("fr-FR"),
        new CultureInfo("el-GR"),
        new CultureInfo("it-IT"),
        new CultureInfo("pt-BR"),
        new CultureInfo("pt-PT"),
        new CultureInfo("bg-BG"),
        new CultureInfo("ro-RO"),
        new CultureInfo("ru-RU"),
        new CultureInfo("sv-SE"),
        new CultureInfo("fi-FI"),
        new CultureInfo("es-ES"),
        new CultureInfo("tr-TR"),
        new CultureInfo("nb-NO"),
        new CultureInfo("pl-PL"),
        new CultureInfo("sk-SK"),
        new CultureInfo("zh-Hant")
    ];

    public SettingsProvider(IOptions<BackupLiteSettings> settings)
    {
        _settings = settings.Value;
    }

    public SettingsProvider()
    {
    }


    public async Task SaveSettings()
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DorviTro", "Data", "settings.json");
        // The JSON is built before waiting, so changes made during the retries are not written.
        var json = JsonSerializer.Serialize(_settings, SerializerOptions.IndentedOptions);
        var retry = 0;
        // Waits up to 11 times at 150 ms each, about 1.65 s in all, then returns without writing
        // and without raising an error.
        while (BackupHelperFunctions.IsFileLocked(new FileInfo(path)))
        {
            if (retry > 10) return;
            await Task.Delay(150);
            retry++;
        }

        // Replaces the whole file.
        await File.WriteAllTextAsync(path, json);
    }
}
