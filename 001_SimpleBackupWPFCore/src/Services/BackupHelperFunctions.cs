/*
 * Static helpers shared by the backup services and tasks: wildcard filters turned into regular
 * expressions, byte counts shown as readable sizes, a lock probe that tries to open a file
 * exclusively, and a check whether one path lies below another.
 */
using SimpleBackupWPF.Core.Models;
using System.Text.RegularExpressions;

namespace SimpleBackupWPF.Core.Services;

public static class BackupHelperFunctions
{
    public static string WildCardToRegular(string value)
    {
        // For example, "*.txt" is escaped to "\*\.txt" and becomes "^.*\.txt$"; the anchors make
        // the pattern match the whole file name.
        return "^" + Regex.Escape(value).Replace("\\*", ".*").Replace("\\?", ".") + "$";
    }

    public static string BytesToString(long? byteCount)
    {
        string[] suffix = new[] { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
        if (byteCount == 0 || byteCount == null)
        {
            // Zero and null give "0B", without the space that other results have.
            return "0" + suffix[0];
        }
        long bytes = Math.Abs(byteCount.Value);
        // Picks the unit from the base-1024 logarithm. For 1536 the logarithm is about 1.06, so
        // place is 1, and 1536/1024 rounded to one decimal gives "1.5 KB". The sign is put back
        // afterwards, so -2048 gives "-2 KB".
        int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        double num = Math.Round(bytes / Math.Pow(1024, place), 1);
        return $"{Math.Sign(byteCount.Value) * num} {suffix[place]}";
    }

    public static Task<bool> ProcessWildcard(BackupPlan backupPlan, string changedPath)
    {
        var fileInfo = new FileInfo(changedPath);
        // Directories and plans without filters always pass. Otherwise a file passes if its name
        // matches any pattern of any filter, and matching is case-sensitive because no regex
        // options are given.
        if (backupPlan.Options.Filter.Any() && !fileInfo.Attributes.HasFlag(FileAttributes.Directory))
        {
            bool found = false;
            foreach (string s in backupPlan.Options.Filter.Select(x => x.Filters).SelectMany(x => x))
            {
                if (!Regex.IsMatch(fileInfo.Name, WildCardToRegular(s)))
                {
                    continue;
                }
                found = true;
                break;
            }
            return Task.FromResult(found);
        }
        return Task.FromResult(true);
    }

    public static bool IsFileLocked(FileInfo file)
    {
        try
        {
            // Directories are never reported as locked.
            if (file.Attributes.HasFlag(FileAttributes.Directory))
            {
                return false;
            }

            using FileStream fileStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            fileStream.Close();
        }
        catch (IOException)
        {
            // Any failure to open counts as locked, including a missing file or denied access,
            // which is why callers check File.Exists first.
            return true;
        }
        catch (Exception)
        {
            return true;
        }

        return false;
    }

    public static bool IsSubfolder(string parentPath, string childPath)
    {
        if (string.IsNullOrEmpty(parentPath) || string.IsNullOrEmpty(childPath))
        {
            return false;
        }
        // Parent with back or forward slash removal
        while (parentPath.EndsWith('\\') || parentPath.EndsWith('/'))
        {
            parentPath = parentPath.Remove(parentPath.Length - 1);
        }
        // Child with back or forward slash removal
        while (childPath.EndsWith('\\') || childPath.EndsWith('/'))
        {
            childPath = childPath.Remove(childPath.Length - 1);
        }
        // A path made only of separators is empty after trimming and is rejected.
        if (string.IsNullOrEmpty(parentPath) || string.IsNullOrEmpty(childPath))
        {
            return false;
        }

        // Convert to dir info for path property
        var child = new DirectoryInfo(childPath).Parent;
        // The walk starts at the child's parent, so two equal paths return false. The comparison
        // is case-sensitive against FullName, so parentPath must be given in full form. Example:
        // parent "C:\Data\" trims to "C:\Data", and child "C:\Data\A\B" checks "C:\Data\A", then
        // "C:\Data", and returns true.
        while (!string.IsNullOrEmpty(child?.FullName))
        {
            // The second form covers a drive root: "C:\" trims to "C:", while the root's
            // DirectoryInfo has the FullName "C:\".
            if (child.FullName.Equals(parentPath) || child.FullName.Equals(parentPath + "\\"))
            {
                return true;
            }

            // If not equal go one down and recheck
            // If it is empty -> root folder reached
            child = child.Parent;
        }

        return false;
    }
}
