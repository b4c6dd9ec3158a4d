/*
 * Renders a Blazor card where a backup plan's file-type filters are chosen. It shows five category
 * cards (music, photo, office, video, custom), a text box for custom endings while the custom
 * category is on, and removable chips for the selected filters. Each category is a Filter object
 * held by this component. OnInitialized fills the preset patterns, and OnParametersSet copies the
 * plan's filter list into Filters and derives each category's IsActive flag from it. Card toggles,
 * chip closes and custom additions all go through FilterChanged, which edits the local Filters
 * list and hands it to the parent through OnFilterChanged; the plan changes only if the parent
 * writes that list back.
 */
using FluentValidation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SimpleBackupWPF.Components.FilterEditor;

/// <summary>
/// Built by hand with RenderTreeBuilder calls rather than Razor markup; the sequence number passed
/// with each builder call marks a fixed source position for Blazor's diffing and must stay the same
/// from one render to the next.
/// </summary>
public class FilterEditor : ComponentBase
{
    /// <summary>
    /// Full SVG markup passed as the Icon parameter of a category card; the five category icons
    /// share a 125-unit viewBox and a fixed 125px size.
    /// </summary>
    private const string MusicIcon = "<svg style=\"width:125px;height:125px\" viewBox=\"0 0 125 125\">\r\n  <path fill=\"currentColor\" d=\"M64.2548 10.4421C63.3226 10.3339 62.3724 10.5667 61.5794 11.1135C60.5247 11.8401 59.8958 13.0417 59.8958 14.323V81.1259C55.1946 77.6639 48.7599 75.5209 41.6667 75.5209C27.3073 75.5209 15.625 84.2839 15.625 95.0521C15.625 105.82 27.3073 114.583 41.6667 114.583C56.026 114.583 67.7083 105.82 67.7083 95.0521V43.396L104.095 57.0425C105.293 57.493 106.634 57.3267 107.691 56.5949C108.746 55.8683 109.375 54.6667 109.375 53.3855V38.971C109.375 31.9554 104.964 25.5883 98.3938 23.1222L65.1754 10.6659C64.8759 10.5533 64.5655 10.4782 64.2548 10.4421Z\"/>\r\n</svg>";

    private const string PhotoIcon = "<svg style=\"width:125px;height:125px\" viewBox=\"0 0 125 125\">\r\n    <path fill=\"currentColor\" d=\"M29.9479 15.625C22.0365 15.625 15.625 22.0365 15.625 29.9479V76.5686L35.1715 57.663C39.1377 53.8244 45.8667 53.8296 49.825 57.663L65.9129 73.2269L71.2484 68.0695C75.2015 64.2465 81.954 64.2465 85.9019 68.0695L109.375 90.7745V29.9479C109.375 22.0365 102.964 15.625 95.0521 15.625H29.9479ZM79.4271 33.8542C85.888 33.8542 91.1458 39.112 91.1458 45.5729C91.1458 52.0339 85.888 57.2917 79.4271 57.2917C72.9661 57.2917 67.7083 52.0339 67.7083 45.5729C67.7083 39.112 72.9661 33.8542 79.4271 33.8542ZM79.4271 41.6667C78.3911 41.6667 77.3975 42.0782 76.665 42.8108C75.9324 43.5433 75.5208 44.5369 75.5208 45.5729C75.5208 46.6089 75.9324 47.6025 76.665 48.3351C77.3975 49.0676 78.3911 49.4792 79.4271 49.4792C80.4631 49.4792 81.4567 49.0676 82.1892 48.3351C82.9218 47.6025 83.3333 46.6089 83.3333 45.5729C83.3333 44.5369 82.9218 43.5433 82.1892 42.8108C81.4567 42.0782 80.4631 41.6667 79.4271 41.6667ZM42.4957 62.5254C41.8069 62.5254 41.1206 62.7769 40.6036 63.2782L15.625 87.438V95.0521C15.625 102.513 21.3339 108.64 28.6204 109.309L60.2976 78.6641L44.3929 63.2782C43.876 62.7769 43.1845 62.5254 42.4957 62.5254ZM78.5777 72.9421C77.8859 72.9421 77.196 73.1899 76.6856 73.6847L39.7847 109.375H95.0521C101.005 109.375 106.105 105.74 108.266 100.571L80.4749 73.6847C79.9631 73.1899 79.2694 72.9421 78.5777 72.9421Z\"/>\r\n</svg>";

    private const string OfficeIcon = "<svg style=\"width:125px;height:125px\" viewBox=\"0 0 125 125\">\r\n  <path fill=\"currentColor\" d=\"M26.0417 20.8333C17.8647 20.8333 11.1447 27.1353 10.4676 35.1562L62.5001 63.2527L114.533 35.1562C113.855 27.1353 107.135 20.8333 98.9584 20.8333H26.0417ZM10.4167 43.9859V88.5416C10.4167 97.1614 17.422 104.167 26.0417 104.167H98.9584C107.578 104.167 114.583 97.1614 114.583 88.5416V43.9859L64.3515 71.1466C63.7786 71.4591 63.1511 71.6145 62.5001 71.6145C61.849 71.6145 61.2216 71.4591 60.6487 71.1466L10.4167 43.9859Z\"/>\r\n</svg>";

    private const string VideoIcon = "<svg style=\"width:125px;height:125px\" viewBox=\"0 0 125 125\">\r\n  <path fill=\"currentColor\" d=\"M100.26 18.2292H24.7397C16.8412 18.2292 10.4167 24.6563 10.4167 32.5522V92.448C10.4167 100.344 16.8412 106.771 24.7397 106.771H100.26C108.159 106.771 114.583 100.344 114.583 92.448V32.5522C114.583 24.6563 108.159 18.2292 100.26 18.2292ZM66.4063 31.2501C66.4063 29.8126 67.573 28.6459 69.0105 28.6459H71.6147C73.0522 28.6459 74.2188 29.8126 74.2188 31.2501V33.8542C74.2188 35.2917 73.0522 36.4584 71.6147 36.4584H69.0105C67.573 36.4584 66.4063 35.2917 66.4063 33.8542V31.2501ZM50.7813 31.2501C50.7813 29.8126 51.948 28.6459 53.3855 28.6459H55.9897C57.4272 28.6459 58.5938 29.8126 58.5938 31.2501V33.8542C58.5938 35.2917 57.4272 36.4584 55.9897 36.4584H53.3855C51.948 36.4584 50.7813 35.2917 50.7813 33.8542V31.2501ZM27.3438 93.7501C27.3438 95.1876 26.1772 96.3542 24.7397 96.3542H22.1355C20.698 96.3542 19.5313 95.1876 19.5313 93.7501V91.1459C19.5313 89.7084 20.698 88.5417 22.1355 88.5417H24.7397C26.1772 88.5417 27.3438 89.7084 27.3438 91.1459V93.7501ZM27.3438 33.8542C27.3438 35.2917 26.1772 36.4584 24.7397 36.4584H22.1355C20.698 36.4584 19.5313 35.2917 19.5313 33.8542V31.2501C19.5313 29.8126 20.698 28.6459 22.1355 28.6459H24.7397C26.1772 28.6459 27.3438 29.8126 27.3438 31.2501V33.8542ZM42.9688 93.7501C42.9688 95.1876 41.8022 96.3542 40.3647 96.3542H37.7605C36.323 96.3542 35.1563 95.1876 35.1563 93.7501V91.1459C35.1563 89.7084 36.323 88.5417 37.7605 88.5417H40.3647C41.8022 88.5417 42.9688 89.7084 42.9688 91.1459V93.7501ZM42.9688 33.8542C42.9688 35.2917 41.8022 36.4584 40.3647 36.4584H37.7605C36.323 36.4584 35.1563 35.2917 35.1563 33.8542V31.2501C35.1563 29.8126 36.323 28.6459 37.7605 28.6459H40.3647C41.8022 28.6459 42.9688 29.8126 42.9688 31.2501V33.8542ZM58.5938 93.7501C58.5938 95.1876 57.4272 96.3542 55.9897 96.3542H53.3855C51.948 96.3542 50.7813 95.1876 50.7813 93.7501V91.1459C50.7813 89.7084 51.948 88.5417 53.3855 88.5417H55.9897C57.4272 88.5417 58.5938 89.7084 58.5938 91.1459V93.7501ZM74.2188 93.7501C74.2188 95.1876 73.0522 96.3542 71.6147 96.3542H69.0105C67.573 96.3542 66.4063 95.1876 66.4063 93.7501V91.1459C66.4063 89.7084 67.573 88.5417 69.0105 88.5417H71.6147C73.0522 88.5417 74.2188 89.7084 74.2188 91.1459V93.7501ZM75.8126 66.4662L56.2813 77.5339C55.586 77.9298 54.8126 78.1251 54.0365 78.1251C53.2423 78.1251 52.4506 77.9167 51.7423 77.5053C50.3412 76.6902 49.4792 75.1902 49.4792 73.5678V51.4324C49.4792 49.81 50.3412 48.31 51.7423 47.4949C53.1381 46.6798 54.8699 46.6667 56.2813 47.4688L75.8126 58.5365C77.2423 59.3438 78.1251 60.8595 78.1251 62.5001C78.1251 64.1407 77.2423 65.6563 75.8126 66.4662ZM89.8438 93.7501C89.8438 95.1876 88.6772 96.3542 87.2397 96.3542H84.6355C83.198 96.3542 82.0313 95.1876 82.0313 93.7501V91.1459C82.0313 89.7084 83.198 88.5417 84.6355 88.5417H87.2397C88.6772 88.5417 89.8438 89.7084 89.8438 91.1459V93.7501ZM89.8438 33.8542C89.8438 35.2917 88.6772 36.4584 87.2397 36.4584H84.6355C83.198 36.4584 82.0313 35.2917 82.0313 33.8542V31.2501C82.0313 29.8126 83.198 28.6459 84.6355 28.6459H87.2397C88.6772 28.6459 89.8438 29.8126 89.8438 31.2501V33.8542ZM105.469 93.7501C105.469 95.1876 104.302 96.3542 102.865 96.3542H100.26C98.823 96.3542 97.6563 95.1876 97.6563 93.7501V91.1459C97.6563 89.7084 98.823 88.5417 100.26 88.5417H102.865C104.302 88.5417 105.469 89.7084 105.469 91.1459V93.7501ZM105.469 33.8542C105.469 35.2917 104.302 36.4584 102.865 36.4584H100.26C98.823 36.4584 97.6563 35.2917 97.6563 33.8542V31.2501C97.6563 29.8126 98.823 28.6459 100.26 28.6459H102.865C104.302 28.6459 105.469 29.8126 105.469 31.2501V33.8542Z\"/>\r\n</svg>";

    private const string CustomIcon = "<svg style=\"width:125px;height:125px\" viewBox=\"0 0 125 125\">\r\n  <path fill=\"currentColor\" d=\"M95.0521 15.625H29.9479C22.0521 15.625 15.625 22.0495 15.625 29.9479V95.0521C15.625 102.951 22.0521 109.375 29.9479 109.375H95.0521C102.948 109.375 109.375 102.951 109.375 95.0521V29.9479C109.375 22.0495 102.948 15.625 95.0521 15.625ZM87.9661 52.3828L54.9193 85.4297C54.1875 86.1615 53.276 86.6979 52.2812 86.9818L38.1536 91.0182C37.849 91.1042 37.5365 91.1458 37.2292 91.1458C36.3464 91.1458 35.4844 90.7995 34.8438 90.1562C33.9766 89.2891 33.6484 88.0234 33.9844 86.8438L38.0208 72.7135C38.3073 71.7188 38.8411 70.8073 39.5703 70.0781L72.6198 37.0313C74.6693 34.9818 77.3932 33.8542 80.2943 33.8542C83.1927 33.8542 85.9167 34.9844 87.9661 37.0313C90.0156 39.0807 91.1458 41.8073 91.1458 44.7083C91.1458 47.6068 90.0156 50.3333 87.9661 52.3828Z\"/>\r\n</svg>";

    /// <summary>
    /// Only inner SVG path markup, not a full svg element, which is the form MudBlazor takes for
    /// icon parameters; this one is the adornment on the custom-ending input, and CloseIcon is the
    /// chip close button.
    /// </summary>
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

    private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";

    /// <summary>
    /// Rendered after the card as a style element; it gives outlined input labels the palette
    /// surface colour as background, with !important so it outranks the library rule, and as page
    /// CSS it reaches every matching input, not only this one.
    /// </summary>
    private const string InputLabelStyle = "<style>\r\n    .mud-input-control-input-container .mud-input-label-outlined {\r\n        background-color: var(--mud-palette-surface) !important;\r\n    }\r\n</style>";

    /// <summary>
    /// Used only by GenerateFilterExample, to record directory scans that threw.
    /// </summary>
    [Inject]
    private ILogger<FilterEditor> Logger { get; set; }

    /// <summary>
    /// Used in two places: Validate gates AddCustomFileTypes, and its Validation member is handed
    /// to the text field for the field's own checks.
    /// </summary>
    [Inject] private CustomFilterValidator CustomFilterValidator { get; set; }
    [Inject] private IStringLocalizer<SimpleBackupResources> Localizer { get; set; }
    [Inject] ISnackbar Snackbar { get; set; }

    /// <summary>
    /// Defaults to an empty plan so the component has an object before the parent sets one;
    /// Options.Filter is only read here, and changes leave through OnFilterChanged.
    /// </summary>
    [Parameter, EditorRequired]
    public BackupPlan Backup { get; set; } = new BackupPlan();

    /// <summary>
    /// One Filter per category, kept for the component's lifetime and given to the category cards;
    /// FilterChanged adds these same instances to Filters, so a card and its list entry then share
    /// one object.
    /// </summary>
    private Filter _musicFilter = new Filter { FilterType = FilterType.Music };
    private Filter _photoFilter = new Filter { FilterType = FilterType.Photo };
    private Filter _officeFilter = new Filter { FilterType = FilterType.Office };
    private Filter _videoFilter = new Filter { FilterType = FilterType.Video };
    private Filter _customFilter = new Filter { FilterType = FilterType.Custom };

    /// <summary>
    /// Receives the component's own Filters list, not a copy, after every toggle, chip close or
    /// custom addition.
    /// </summary>
    [Parameter] public EventCallback<List<Filter>> OnFilterChanged { get; set; }

    /// <summary>
    /// Working copy of the plan's filters, rebuilt from Backup.Options.Filter on every parameter
    /// set; it drives the chips and is what OnFilterChanged reports.
    /// </summary>
    private List<Filter> Filters { get; set; } = [];

    /// <summary>
    /// Custom endings that survive parameter updates: OnParametersSet puts them, without
    /// duplicates, into _customFilter.Filters even when the plan no longer lists them, until a plan
    /// that compares unequal to _seededBackup arrives.
    /// </summary>
    private List<string> CustomFileTypes { get; set; } = [];

    /// <summary>
    /// Current text of the custom-ending input, kept in step by ValueChanged and cleared after a
    /// successful add.
    /// </summary>
    private string _customFileType = string.Empty;

    /// <summary>
    /// Plan the custom list was last seeded from; OnParametersSet compares it with != to decide
    /// whether to reseed.
    /// </summary>
    private BackupPlan? _seededBackup;

    /// <summary>
    /// Runs once, before the first OnParametersSet, so the preset pattern lists exist before any
    /// card renders; the custom filter gets no presets, and its patterns come only from the plan
    /// and user input.
    /// </summary>
    protected override void OnInitialized()
    {
        _musicFilter.Filters = [ "*.mp3", "*.wav", "*.flac", "*.ogg", "*.wma", "*.m4a", "*.aac", "*.mpa", "*.mpc", "*.mp+", "*.mpp", "*.m3u", "*.m3u8" ];
        _photoFilter.Filters = ["*.jpg", "*.jpeg", "*.png", "*.gif"];
        _officeFilter.Filters = ["*.txt", "*.doc", "*.docx", "*.xls", "*.xlsx", "*.ppt", "*.pptx", "*.pdf"];
        _videoFilter.Filters = ["*.mov", "*.mp4", "*.wmv", "*.avi", "*.avchd", "*.flv", "*.f4v", "*.swf", "*.mkv", "*.webm", "*.html5"];

        // OnParametersSet overwrites this straight after; the copy here only feeds the custom
        // seeding below.
        Filters = Backup.Options.Filter.ToList();
        // This seeds the custom list from the plan; OnParametersSet seeds it again for a different
        // plan. From then on, additions are tracked here and folded back in OnParametersSet.
        CustomFileTypes = Filters.Where(x => x.FilterType == FilterType.Custom).SelectMany(x => x.Filters).ToList();
        // Recording the plan here makes the first OnParametersSet see the same plan and keep the
        // list just seeded.
        _seededBackup = Backup;
    }

    /// <summary>
    /// Runs after OnInitialized and again whenever the parent passes parameters, so card states
    /// follow the plan as last passed in and local toggles the parent did not write back are
    /// replaced.
    /// </summary>
    protected override void OnParametersSet()
    {
        Filters = Backup.Options.Filter.ToList();
        // A category counts as active when any plan entry has its type, whatever patterns that
        // entry holds.
        _musicFilter.IsActive = Filters.Any(x => x.FilterType == FilterType.Music);
        _photoFilter.IsActive = Filters.Any(x => x.FilterType == FilterType.Photo);
        _officeFilter.IsActive = Filters.Any(x => x.FilterType == FilterType.Office);
        _customFilter.IsActive = Filters.Any(x => x.FilterType == FilterType.Custom);
        _videoFilter.IsActive = Filters.Any(x => x.FilterType == FilterType.Video);

        // Flattens the patterns of every custom entry in the plan; two custom entries with [*.log]
        // and [*.bak, *.log] give [*.log, *.bak, *.log], with duplicates kept until the Distinct
        // below.
        _customFilter.Filters = Filters.Where(x => x.FilterType == FilterType.Custom).SelectMany(x => x.Filters).ToList();
        // A plan other than the one the list was seeded from brings its own custom entries.
        if (_seededBackup != Backup)
        {
            _seededBackup = Backup;
            CustomFileTypes = _customFilter.Filters.ToList();
        }

        // The card's custom list becomes the tracked endings with duplicates dropped and
        // first-seen order kept; ToList makes a fresh list, so later edits to
        // _customFilter.Filters do not touch CustomFileTypes.
        _customFilter.Filters = CustomFileTypes.Distinct().ToList();
    }

    /// <summary>
    /// Code names the physical key, so both the main and the numeric-pad Enter submit; the text is
    /// current because the field is Immediate and updates _customFileType on every keystroke.
    /// </summary>
    private void CustomFileTypeKeyDown(KeyboardEventArgs args)
    {
        if (args.Code == "Enter" || args.Code == "NumpadEnter")
            AddCustomFileTypes(_customFileType);
    }

    /// <summary>
    /// Accepts one or more endings separated by ';' or ','. For example, " .png, jpg" is trimmed
    /// and stripped of spaces to ".png,jpg" and split into ".png" and "jpg". Each part then loses
    /// one leading dot and gets "*." in front, giving "*.png" and "*.jpg"; "*.txt" stays as typed.
    /// </summary>
    private void AddCustomFileTypes(string? content)
    {
        if (string.IsNullOrEmpty(content))
            return;
        // Compares the raw text before normalising, so it only catches input typed exactly as
        // stored, such as "*.png"; "png" passes here and is caught by the per-value check in the
        // loop.
        if (_customFilter.Filters.Contains(content))
            return;
        // Text the validator rejects returns without changing either list or clearing the field.
        if (!CustomFilterValidator.Validate(content).IsValid)
            return;
        // Every space is removed, not only outer ones, so "my ext" becomes "myext".
        foreach (var val in content.Trim().Replace(" ", "").Split([';', ',']))
        {
            var value = val;
            // Only one leading dot is removed, which makes ".png" and "png" end up as the same
            // pattern.
            if (value.StartsWith('.'))
                value = value.Remove(0, 1);
            if (!value.StartsWith("*."))
                value = "*." + value;

            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!_customFilter.Filters.Contains(value))
                {
                    // Added to both lists: the card's list shows it at once, and CustomFileTypes
                    // lets OnParametersSet keep it after the parent re-renders.
                    _customFilter.Filters.Add(value);
                    CustomFileTypes.Add(value);
                }
            }
        }
        // Cleared even when every value was already present; only the whole-text match above
        // returns before this.
        _customFileType = string.Empty;

        // Reported like a toggled card, so the plan's filter list takes the custom category with
        // the new entries.
        FilterChanged(_customFilter);
    }

    /// <summary>
    /// Single path for card toggles, chip closes and custom additions; the IsActive flag on the
    /// passed filter, already set by the caller, decides whether its category goes into or out of
    /// Filters.
    /// </summary>
    private void FilterChanged(Filter filter)
    {
        if (filter.IsActive is true)
        {
            // Removing first keeps at most one entry per category, and a plan entry of that type
            // is swapped for the passed instance; the entry is appended, so its chip moves to the
            // end.
            if (Filters.Any(x => x.FilterType == filter.FilterType))
            {
                Filters.RemoveAll(x => x.FilterType == filter.FilterType);
            }
            Filters.Add(filter);
            // For the custom category the tracked endings become a copy of the filter's current
            // patterns.
            CustomFileTypes = filter.FilterType == FilterType.Custom ? filter.Filters.ToList() : CustomFileTypes;
        }
        else
        {
            // Turning custom off keeps its patterns in CustomFileTypes, so switching it on again
            // still shows them.
            CustomFileTypes = filter.FilterType == FilterType.Custom ? filter.Filters : CustomFileTypes;
            // ToList snapshots the matches first, because removing from Filters while enumerating
            // it directly throws.
            Filters.Where(x => x.FilterType == filter.FilterType).ToList().ForEach(x =>
            {
                Filters.Remove(x);
            });
        }

        // Re-renders now so chips and the custom input follow the local list before the parent
        // responds.
        StateHasChanged();
        // Not awaited, and the same list object is passed each time, so a parent that keeps it
        // sees later edits too.
        OnFilterChanged.InvokeAsync(Filters);
    }

    /// <summary>
    /// Counts files under the plan's source path that match the plan's patterns, searching all
    /// subfolders; a file matching two patterns is counted once per pattern. It reads
    /// Backup.Options.Filter, not the local Filters list, so only what the parent has written back
    /// is counted.
    /// </summary>
    private string GenerateFilterExample()
    {
        // With no source path nothing is counted, and the result is an empty string rather than a
        // message.
        if (string.IsNullOrEmpty(Backup.PathToBackup))
            return string.Empty;
        int fileCount = 0;
        foreach (var filter in Backup.Options.Filter.Select(x => x.Filters).SelectMany(x => x))
        {
            try
            {
                // A throw for one pattern, such as a missing or inaccessible folder, is logged and
                // skips only that pattern; the rest are still counted.
                var matchingFiles = Directory.GetFiles(Backup.PathToBackup, filter, SearchOption.AllDirectories);
                if (matchingFiles.Length > 0)
                    fileCount += matchingFiles.Length;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Error while trying to get file count for added filters.");
            }
        }

        // Zero matches, including when every pattern threw, gives the no-files message; 12 *.jpg
        // and 3 *.png matches give "Your filter saves 15 files".
        if (fileCount <= 0)
            return "Your filter currently saves no files";
        return $"Your filter saves {fileCount} files";
    }

    /// <summary>
    /// Outlined card holding a stack whose content comes from BuildCardContent; the style block is
    /// emitted as a sibling after the card, its sequence number 105 placing it after the card's
    /// frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Outlined", true);
        builder.AddComponentParameter(2, "Class", "mb-10 py-4 px-10");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudStack>(4);
            card.AddAttribute(5, "ChildContent", (RenderFragment)BuildCardContent);
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(105, InputLabelStyle);
    }

    /// <summary>
    /// Title, subtitle and the row of five category cards always render. The custom-ending input
    /// renders only while the custom category is active. The result heading and chips render only
    /// when the plan's Backup.Options.Filter has an entry, though the chips are drawn from the
    /// local Filters list.
    /// </summary>
    private void BuildCardContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Class", "ml-4");
        builder.AddComponentParameter(8, "Typo", Typo.h4);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, Localizer["title.FileType"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(12);
        builder.AddComponentParameter(13, "Typo", Typo.h5);
        builder.AddComponentParameter(14, "GutterBottom", true);
        builder.AddComponentParameter(15, "Style", "color: var(--outgrayed-text)");
        builder.AddComponentParameter(16, "Class", "mb-4 ml-4");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, Localizer["subtitle.FilterEditor"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(20);
        builder.AddComponentParameter(21, "Row", true);
        // Wrapping lets the five cards flow onto further lines when the row is too narrow.
        builder.AddComponentParameter(22, "Style", "flex-wrap: wrap;");
        builder.AddComponentParameter(23, "Justify", Justify.Center);
        builder.AddComponentParameter(24, "Spacing", 8);
        builder.AddAttribute(25, "ChildContent", (RenderFragment)BuildFilterCategories);
        builder.CloseComponent();

        if (_customFilter.IsActive)
        {
            builder.OpenComponent<MudDivider>(55);
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(57);
            builder.AddComponentParameter(58, "Class", "ml-4");
            builder.AddComponentParameter(59, "Row", true);
            builder.AddComponentParameter(60, "AlignItems", AlignItems.Stretch);
            builder.AddComponentParameter(61, "Justify", Justify.Center);
            builder.AddAttribute(62, "ChildContent", (RenderFragment)BuildCustomFileTypeInput);
            builder.CloseComponent();
        }

        if (Backup.Options.Filter.Any())
        {
            builder.OpenComponent<MudText>(83);
            builder.AddComponentParameter(84, "Class", "mt-5 ml-4");
            builder.AddComponentParameter(85, "Style", "color: var(--outgrayed-text)");
            builder.AddAttribute(86, "ChildContent", (RenderFragment)(text => text.AddContent(87, Localizer["title.FilterEditor.Result"].Value)));
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(89);
            builder.AddComponentParameter(90, "Row", true);
            builder.AddComponentParameter(91, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(92, "Class", "ml-3");
            builder.AddAttribute(93, "ChildContent", (RenderFragment)BuildSelectedFilterChips);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Each card gets its own Filter instance, its localized name and icon, and the same
    /// FilterChanged handler; FilterChanged reads IsActive on the instance handed back to choose
    /// between adding and removing the category.
    /// </summary>
    private void BuildFilterCategories(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FilterComponent>(26);
        builder.AddComponentParameter(27, "Filter", _musicFilter);
        builder.AddComponentParameter(28, "OnFilterChanged", EventCallback.Factory.Create<Filter>(this, FilterChanged));
        builder.AddComponentParameter(29, "FilterCategoryName", Localizer["title.MusicFiles"].Value);
        builder.AddComponentParameter(30, "Icon", MusicIcon);
        builder.CloseComponent();

        builder.OpenComponent<FilterComponent>(32);
        builder.AddComponentParameter(33, "Filter", _photoFilter);
        builder.AddComponentParameter(34, "OnFilterChanged", EventCallback.Factory.Create<Filter>(this, FilterChanged));
        builder.AddComponentParameter(35, "FilterCategoryName", Localizer["title.PhotoFiles"].Value);
        builder.AddComponentParameter(36, "Icon", PhotoIcon);
        builder.CloseComponent();

        builder.OpenComponent<FilterComponent>(38);
        builder.AddComponentParameter(39, "Filter", _officeFilter);
        builder.AddComponentParameter(40, "OnFilterChanged", EventCallback.Factory.Create<Filter>(this, FilterChanged));
        builder.AddComponentParameter(41, "FilterCategoryName", Localizer["title.OfficeFiles"].Value);
        builder.AddComponentParameter(42, "Icon", OfficeIcon);
        builder.CloseComponent();

        builder.OpenComponent<FilterComponent>(44);
        builder.AddComponentParameter(45, "Filter", _videoFilter);
        builder.AddComponentParameter(46, "OnFilterChanged", EventCallback.Factory.Create<Filter>(this, FilterChanged));
        builder.AddComponentParameter(47, "FilterCategoryName", Localizer["title.VideoFiles"].Value);
        builder.AddComponentParameter(48, "Icon", VideoIcon);
        builder.CloseComponent();

        builder.OpenComponent<FilterComponent>(50);
        builder.AddComponentParameter(51, "Filter", _customFilter);
        builder.AddComponentParameter(52, "OnFilterChanged", EventCallback.Factory.Create<Filter>(this, FilterChanged));
        builder.AddComponentParameter(53, "FilterCategoryName", Localizer["title.CustomFiles"].Value);
        builder.AddComponentParameter(54, "Icon", CustomIcon);
        builder.CloseComponent();
    }

    /// <summary>
    /// Full-width outlined text field inside a form, capped at 50 characters; Enter and the check
    /// adornment both call AddCustomFileTypes with the current text.
    /// </summary>
    private void BuildCustomFileTypeInput(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(63);
        builder.AddComponentParameter(64, "xs", 12);
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudForm>(66);
            item.AddAttribute(67, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudTextField<string>>(68);
                form.AddComponentParameter(69, "Validation", CustomFilterValidator.Validation);
                form.AddComponentParameter(70, "Placeholder", Localizer["placeholder.Filter.FileTypes"].Value);
                form.AddComponentParameter(71, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, CustomFileTypeKeyDown));
                form.AddComponentParameter(72, "Variant", Variant.Outlined);
                form.AddComponentParameter(73, "Immediate", true);
                form.AddComponentParameter(74, "MaxLength", 50);
                form.AddComponentParameter(75, "Clearable", true);
                form.AddComponentParameter(76, "FullWidth", true);
                form.AddComponentParameter(77, "Adornment", Adornment.End);
                form.AddComponentParameter(78, "AdornmentIcon", CheckIcon);
                // The lambda reads _customFileType when clicked, not when rendered, so it submits
                // the latest text.
                form.AddComponentParameter(79, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddCustomFileTypes(_customFileType)));
                form.AddComponentParameter(80, "Label", Localizer["lbl.CustomFileEnding"].Value);
                form.AddComponentParameter(81, "Value", _customFileType);
                // Runs on each keystroke because the field is Immediate, keeping the stored text
                // equal to what is shown.
                form.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _customFileType = value; }));
                form.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// One outlined chip per entry of Filters, in list order; the sequence numbers repeat on each
    /// pass, and SetKey on the filter object lets Blazor match chips to filters by identity instead
    /// of position when one is removed.
    /// </summary>
    private void BuildSelectedFilterChips(RenderTreeBuilder builder)
    {
        foreach (var filter in Filters)
        {
            builder.OpenComponent<MudChip<RenderFragment>>(94);
            builder.AddComponentParameter(95, "Style", "border-radius: 4px; color: var(--outgrayed-text)");
            builder.AddComponentParameter(96, "CloseIcon", CloseIcon);
            builder.AddComponentParameter(97, "OnClose", EventCallback.Factory.Create<MudChip<RenderFragment>>(this, () =>
            {
                // Clears the flag before FilterChanged so the removal branch runs; when the object
                // is one of the category fields its card turns off too, otherwise the card's flag
                // is recomputed on the next OnParametersSet.
                filter.IsActive = false;
                FilterChanged(filter);
            }));
            builder.AddComponentParameter(98, "Variant", Variant.Outlined);
            builder.AddAttribute(99, "ChildContent", (RenderFragment)(chip =>
            {
                chip.OpenComponent<MudText>(100);
                chip.AddComponentParameter(101, "Class", "mr-3");
                // The resource key is built from the enum name, so FilterType.Photo gives
                // "title.PhotoFiles", the same key its card uses.
                chip.AddAttribute(102, "ChildContent", (RenderFragment)(text => text.AddContent(103, Localizer[$"title.{filter.FilterType}Files"].Value)));
                chip.CloseComponent();
            }));
            builder.SetKey(filter);
            builder.CloseComponent();
        }
    }
}
