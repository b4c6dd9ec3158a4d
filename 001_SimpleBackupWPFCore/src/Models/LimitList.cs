/*
 * A list of backup file paths that keeps at most Limit entries, dropping the oldest first and
 * deleting its file from disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SimpleBackupWPF.Core.Models;

public class LimitList : List<string>
{
    public int Limit
    {
        get => _limit;
        set
        {
            _limit = value;
            while (Count > _limit)
            {
                PopBackupFile();
            }
        }
    }

    private int _limit = 1;

    /// <summary>
    /// This hides List.Add rather than overriding it, so the limit applies only when the call goes
    /// through a LimitList reference.
    /// </summary>
    public new void Add(string item)
    {
        if (Count >= _limit)
        {
            PopBackupFile();
        }

        base.Add(item);
    }

    private void PopBackupFile()
    {
        var backup = this[0];
        // Remove drops the first match, which here is index 0.
        Remove(backup);
        if (!File.Exists(backup))
            return;
        File.Delete(backup);
    }

    public void Purge()
    {
        foreach (var filePath in new List<string>(this).Where(x => !File.Exists(x)))
        {
            Remove(filePath);
        }

        // Remove drops one occurrence for each duplicated path, so [a, a, b] becomes [a, b]. This
        // step deletes no files.
        foreach (var group in (from x in this
                     group x by x
                     into g
                     let count = g.Count()
                     where count > 1
                     select g.Key).ToList()
                )
        {
            Remove(group);
        }
    }
    
    public IEnumerable<string> Files => this.Where(File.Exists);
}
