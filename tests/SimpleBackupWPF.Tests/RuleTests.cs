/*
 * Runs rule tests: plan validators resolved from a TestHost, static helpers for wildcards, folder
 * nesting and byte sizes, the LimitList of archives, and the FilterEditor component rendered with
 * bUnit. Tests that need services create a host with await using, so its disposal stops activated
 * plans and deletes the temporary root. The collection attribute disables parallel runs, because
 * each host sets the process-wide XDG_DATA_HOME variable. Helper tests make their own temp folders
 * and delete them at the end.
 */
using System.Globalization;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using SimpleBackupWPF.Components.FilterEditor;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using SimpleBackupWPF.Core.Validator;
using Xunit;

namespace SimpleBackupWPF.Tests;

/// <summary>
/// The rules the jobs rest on: plan validation, wildcards, folder nesting, sizes, the recent
/// archives list and the custom file-type input.
/// </summary>
[Collection(nameof(DataFolderCollection))]
public class RuleTests
{
    /// <summary>
    /// Each row pairs a case key read by the switch below with the exact validator message
    /// expected; "none" expects no errors at all.
    /// </summary>
    public static TheoryData<string, string> BasicFaults => new()
    {
        { "empty name", "'Backup Name' must not be empty." },
        { "missing folder", "Please make sure that the backup path or save path is valid." },
        { "same folders", "Please make sure that the backup path and save path are not the same." },
        { "save inside watched", "Please make sure that the save path is not a subfolder of the backup path." },
        { "save inside other's watched", "The save folder must not be a folder that a backup watches, or lie inside one." },
        { "watching other's save", "This folder is the save folder of another backup." },
        { "watched holds other's save", "This folder contains the save folder of another backup." },
        { "none", "" },
    };

    [Theory]
    [MemberData(nameof(BasicFaults))]
    public async Task BasicValidator_RefusesEachFaultyPlanOnly(string fault, string message)
    {
        // Writing the other plan before Start makes the manager load it as an existing plan, which
        // the three "other's" cases need.
        await using var host = new TestHost();
        var other = host.NewPlan("Other");
        host.WritePlans(other);
        await host.Start();
        // The new plan is never added to the manager, and its folders exist, so it fails only
        // through the change its case makes.
        var plan = host.NewPlan("New");
        switch (fault)
        {
            case "empty name": plan.Name = string.Empty; break;
            case "missing folder": plan.PathToBackup = Path.Combine(host.Root, "nowhere"); break;
            // The trailing slash makes the two strings differ, so this case passes only if the
            // validator treats them as the same folder.
            case "same folders": plan.PathToSave = plan.PathToBackup + "/"; break;
            case "save inside watched": plan.PathToSave = Directory.CreateDirectory(Path.Combine(plan.PathToBackup, "save")).FullName; break;
            case "save inside other's watched": plan.PathToSave = Directory.CreateDirectory(Path.Combine(other.PathToBackup, "save")).FullName; break;
            case "watching other's save": plan.PathToBackup = other.PathToSave; break;
            // Root holds Other-save, so watching Root means watching another plan's save folder.
            case "watched holds other's save": plan.PathToBackup = host.Root; break;
        }

        var errors = host.Get<BackupClassBasicValidator>().Validate(plan).Errors.Select(x => x.ErrorMessage).ToList();

        // A fault case only checks that its message is among the errors, so others may appear too.
        // The failure text lists every error, joined by " | ".
        Assert.True(message == string.Empty ? errors.Count == 0 : errors.Contains(message), string.Join(" | ", errors));
    }

    /// <summary>
    /// Limits 0 and 11 fail while 1 and 10 pass. A five-character password fails and an
    /// eleven-character one passes, but only when authentication is on.
    /// </summary>
    [Theory]
    [InlineData(0, false, "", false)]
    [InlineData(11, false, "", false)]
    [InlineData(10, false, "", true)]
    [InlineData(1, true, "short", false)]
    [InlineData(1, true, "long enough", true)]
    public async Task ImportantValidator_BoundsLimitAndPasswordOnlyWhenUsed(int limit, bool usesPassword, string password, bool valid)
    {
        await using var host = new TestHost();
        var plan = new BackupPlan { Options = { UsesAuthentication = usesPassword, Password = password } };
        plan.SetBackupLimit(limit);

        Assert.Equal(valid, host.Get<BackupClassImportantValidator>().Validate(plan).IsValid);
    }

    [Fact]
    public void WildCards_MatchWholeFileNamesAgainstAnyFilter()
    {
        // The star becomes ".*", the dot is escaped, and the anchors force the whole name to
        // match.
        Assert.Equal(@"^.*\.txt$", BackupHelperFunctions.WildCardToRegular("*.txt"));
        var folder = Directory.CreateTempSubdirectory("wildcards-").FullName;
        var text = Path.Combine(folder, "notes.txt");
        var image = Path.Combine(folder, "photo.jpg");
        File.WriteAllText(text, "a");
        File.WriteAllText(image, "b");
        var plan = new BackupPlan { Options = { Filter = [new Filter { Filters = ["*.doc", "n?tes.txt"] }] } };

        // notes.txt matches "n?tes.txt" because ? stands for one character. photo.jpg matches
        // neither filter. The folder path itself passes, and a default plan with no filter lets
        // the image through.
        Assert.True(BackupHelperFunctions.ProcessWildcard(plan, text).Result);
        Assert.False(BackupHelperFunctions.ProcessWildcard(plan, image).Result);
        Assert.True(BackupHelperFunctions.ProcessWildcard(plan, folder).Result);
        Assert.True(BackupHelperFunctions.ProcessWildcard(new BackupPlan(), image).Result);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Doubled and trailing separators are tolerated. Equal paths and siblings sharing a prefix
    /// ("photos2") are not subfolders, the case must match, and an empty parent gives false.
    /// </summary>
    [Theory]
    [InlineData("/data/photos", "/data/photos/2024", true)]
    [InlineData("/data/photos//", "/data/photos/2024/may/", true)]
    [InlineData("/data/photos", "/data/photos", false)]
    [InlineData("/data/photos", "/data/photos2", false)]
    [InlineData("/data/Photos", "/data/photos/2024", false)]
    [InlineData("", "/data/photos", false)]
    public void IsSubfolder_OnlyForStrictDescendants(string parent, string child, bool expected)
    {
        Assert.Equal(expected, BackupHelperFunctions.IsSubfolder(parent, child));
    }

    [Theory]
    [InlineData(null, "0B")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(-1536L, "-1.5 KB")]
    public void BytesToString_PicksUnitAndKeepsSign(long? bytes, string expected)
    {
        // The invariant culture fixes the decimal point, so 1536 / 1024 prints as "1.5 KB". Null
        // prints as "0B" with no space.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, BackupHelperFunctions.BytesToString(bytes));
    }

    [Fact]
    public void LimitList_DeletesOldestArchivesPastLimitAndPurgesMissingAndDuplicates()
    {
        var folder = Directory.CreateTempSubdirectory("limitlist-").FullName;
        var files = Enumerable.Range(1, 4).Select(i => Path.Combine(folder, $"{i}.zip")).ToList();
        files.ForEach(x => File.WriteAllText(x, "zip"));
        // With a limit of 2, adding three archives drops the oldest and deletes its file. Lowering
        // the limit to 1 deletes file 2 at once. After raising it to 5, Purge removes the repeated
        // file 4 and the already deleted file 1, leaving 3 and 4 in order.
        var list = new LimitList { Limit = 2 };

        files.Take(3).ToList().ForEach(list.Add);
        Assert.Equal(files.Skip(1).Take(2), list);
        Assert.False(File.Exists(files[0]));

        list.Limit = 1;
        Assert.Equal([files[2]], list.ToList());
        Assert.False(File.Exists(files[1]));

        list.Limit = 5;
        list.Add(files[3]);
        list.Add(files[3]);
        list.Add(files[0]);
        list.Purge();
        Assert.Equal([files[2], files[3]], list.ToList());
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// An empty string and letters split by ";" or "," are valid, even with a leading dot. An
    /// underscore or asterisk gives at least one message, and no message means valid.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData(".abc;def,ghi", true)]
    [InlineData("a_b", false)]
    [InlineData("*.abc", false)]
    public async Task CustomFileTypes_AllowWordCharactersAndSeparatorsOnly(string input, bool valid)
    {
        await using var host = new TestHost();

        Assert.Equal(valid, !host.Get<CustomFilterValidator>().Validation(input).Any());
    }

    [Fact]
    public async Task CustomFileTypeInput_AddsNormalizedEntriesToPlanSkippingDuplicatesAndInvalidInput()
    {
        await using var host = new TestHost();
        // The callback replaces the plan's filter list, so the editor's output is read back from
        // the plan.
        var plan = new BackupPlan { Options = { Filter = [new Filter { FilterType = FilterType.Custom, Filters = ["*.old"], IsActive = true }] } };
        var editor = host.Render<FilterEditor>(p => p
            .Add(x => x.Backup, plan)
            .Add(x => x.OnFilterChanged, (List<Filter> filters) => plan.Options.Filter = filters));

        foreach (var input in new[] { ".abc;def", "*.abc", "a_b", "ghi" })
        {
            // ".abc;def" splits into *.abc and *.def. "*.abc" and "a_b" fail validation and add
            // nothing, and "ghi" becomes *.ghi.
            editor.Find("input").Input(input);
            editor.Find("input").KeyDown(new KeyboardEventArgs { Code = "Enter" });
        }

        // New types are appended in order to the existing custom filter, not put in a second
        // filter.
        var custom = Assert.Single(plan.Options.Filter);
        Assert.Equal(FilterType.Custom, custom.FilterType);
        Assert.Equal(["*.old", "*.abc", "*.def", "*.ghi"], custom.Filters);
    }

    [Fact]
    public async Task FilterEditor_ShowsCustomFileTypesOfEachSuppliedPlan()
    {
        await using var host = new TestHost();
        static BackupPlan Plan(string type) => new() { Options = { Filter = [new Filter { FilterType = FilterType.Custom, Filters = [type], IsActive = true }] } };
        var editor = host.Render<FilterEditor>(p => p.Add(x => x.Backup, Plan("*.first")));

        // Rendering again with another Backup must rebuild the shown types from the new plan and
        // drop the first plan's entries.
        editor.Render(p => p.Add(x => x.Backup, Plan("*.second")));

        Assert.Contains("*.second", editor.Markup);
        Assert.DoesNotContain("*.first", editor.Markup);
    }
}
