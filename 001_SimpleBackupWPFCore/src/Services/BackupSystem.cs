/*
 * Writes and maintains zip backups of a watched path for a backup plan using SharpZipLib.
 * CreateBackupFile is the entry point for full syncs. An archive whose creation time is on a
 * different calendar day is renamed with a date and replaced by a fresh one written through
 * ZipOutputStream, while a same-day archive is opened as a ZipFile and updated in place. Both
 * routes walk the folder tree recursively, wait on locked items, apply the plan's hidden,
 * temporary and wildcard filters, and report problems as a TaskReturnType plus a message to the
 * plan's log manager. AddToBackup, DeleteFileInBackup and RenameFileInBackup act on one changed
 * path inside a ZipFile that the caller supplies.
 */
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Tasks;

namespace SimpleBackupWPF.Core.Services;

/// <summary>
/// Apart from the injected services it keeps no fields, so all per-run data travels through the
/// IBackupTask argument.
/// </summary>
public sealed class BackupSystem
{
    private readonly ILogger<BackupSystem> _log;
    private readonly IStringLocalizer<SimpleBackupResources> _localizer;
    /// <summary>
    /// Taken once from IOptions.Value in the constructor. Only CompressLevel is read, and only when
    /// a new archive is written.
    /// </summary>
    private readonly BackupLiteSettings _settings;

    public BackupSystem(IStringLocalizer<SimpleBackupResources> localizer, IOptions<BackupLiteSettings> settings, ILogger<BackupSystem> log)
    {
        _localizer = localizer;
        _settings = settings.Value;
        _log = log;
    }

    /// <summary>
    /// Writes an empty directory entry for the watched path itself as the first entry of a new
    /// archive. The method does no asynchronous work and returns a completed task.
    /// </summary>
    private Task CreateRootDirectory(IBackupTask backupTask, ZipOutputStream zipOutputStream)
    {
        // A trailing separator is appended when missing, so the name passed to ZipEntry.CleanName
        // ends in a separator and the entry is a folder rather than a zero-length file.
        var nextEntry = new ZipEntry(ZipEntry.CleanName(backupTask.ChangedPath.EndsWith('\\')
        ? backupTask.ChangedPath
        : backupTask.ChangedPath + "\\"));

        zipOutputStream.PutNextEntry(nextEntry);
        zipOutputStream.CloseEntry();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a whole archive from scratch at BackupFilePath: root entry first, then the recursive
    /// walk over the folder's contents. The walk's result is passed back unchanged, so a locked
    /// file yields Retry. Any exception gives Error, with LogBehaviour.ForceShutdown attached to
    /// the logged message.
    /// </summary>
    private async Task<TaskReturnType> CreateNewBackupArchive(IBackupTask task, CancellationToken cancellationToken)
    {
        try
        {
            _log.LogInformation("Creating new backup file");

            // File.Create replaces any file already at the path. Because zipStream is declared
            // after fsOut, it is disposed first, which finishes the archive before the file stream
            // closes.
            await using var fsOut = File.Create(task.BackupFilePath);
            await using var zipStream = new ZipOutputStream(fsOut);
            zipStream.SetLevel(_settings.CompressLevel);
            // Dynamic lets the library switch to Zip64 headers only for entries that need them.
            zipStream.UseZip64 = UseZip64.Dynamic;
            // A null password leaves entries unencrypted. This pairs with the AESKeySize set per
            // file entry in GetFilesToZipNewArchive.
            zipStream.Password = task.BackupPlan.Options.UsesAuthentication ? task.BackupPlan.Options.Password : null;

            // Because the root entry is written before the cancellation check, even a run
            // cancelled here leaves an archive holding that one entry.
            await CreateRootDirectory(task, zipStream);

            DirectoryInfo dirInfo = new(task.ChangedPath);

            // Only one cancellation check happens before the walk. The walk checks again before
            // each item.
            if (cancellationToken.IsCancellationRequested) return TaskReturnType.Cancelled;

            var result = TaskReturnType.Success;

            // Any() stops at the first entry found, so an empty folder costs one probe and leaves
            // result at Success.
            if (Directory.EnumerateFileSystemEntries(task.ChangedPath).Any())
            {
                result = await GetFilesToZipNewArchive(dirInfo.GetFileSystemInfos(), zipStream, task, cancellationToken);
            }

            await zipStream.FlushAsync(cancellationToken);
            // The creation time stamped here is what CreateBackupFile later reads to decide
            // between appending and starting a new archive.
            File.SetCreationTime(task.BackupFilePath, DateTime.Now);

            return result;
        }
        catch (Exception e)
        {
            _log.LogError(e, "Error while updating backup");
            await task.BackupPlanLogManager.AddLogMessage(
                new ErrorTextClass(_localizer["Backup task \"Syncing\" failed"],
                        _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                            .Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                    ErrorTextType.Error, LogBehaviour.ForceShutdown), task.BackupPlan.Id);
            return TaskReturnType.Error;
        }
    }

    /// <summary>
    /// Renames the current archive to a dated name beside it and records the new path in the plan's
    /// LatestBackups list. The extraPathInfo argument adds a suffix such as "corrupted" after the
    /// date.
    /// </summary>
    private Task MoveOldBackup(IBackupTask task, string extraPathInfo = "")
    {
        var fileBackupPath = task.BackupFilePath;
        const string fileExtension = ".zip";

        // Only the archive's own file name takes the date. Example: "C:\b\plan.zip" moved on a day
        // formatted 24-03-05 becomes "C:\b\plan.24-03-05.zip", or "C:\b\plan.24-03-05-corrupted.zip"
        // when extraPathInfo is "corrupted".
        var newDirectoryForOldBackup = Path.ChangeExtension(fileBackupPath, $"{DateTime.Now:yy-MM-dd}{(string.IsNullOrEmpty(extraPathInfo) ? string.Empty : "-" + extraPathInfo)}{fileExtension}");

        // The overwrite flag is true, so a second move on the same day, for example two corrupted
        // archives, replaces the earlier dated copy.
        File.Move(task.BackupFilePath, newDirectoryForOldBackup, true);
        task.BackupPlan.LatestBackups.Add(newDirectoryForOldBackup);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Chooses among three routes. With no archive present it writes a new one. With an archive
    /// from another day it moves that archive aside and writes a new one. With a same-day archive
    /// it updates it in place. A corrupted same-day archive is moved aside with a "corrupted"
    /// suffix, and the method calls itself.
    /// </summary>
    public async Task<TaskReturnType> CreateBackupFile(IBackupTask task, CancellationToken cancellationToken)
    {
        _log.LogInformation("Creating backup file for {TaskId}", task.BackupPlan.Id);

        if (File.Exists(task.BackupFilePath))
        {
            try
            {
                var creationDate = File.GetCreationTime(task.BackupFilePath);

                // All three date parts are compared, not the elapsed time. An archive created at
                // 23:59 and synced at 00:01 the next day starts a new archive. So does one from
                // the same day number in another month.
                if (creationDate.Day != DateTime.Now.Day ||
                    creationDate.Month != DateTime.Now.Month ||
                    creationDate.Year != DateTime.Now.Year)
                {
                    _log.LogInformation("Creating new backup file. Moving old one");
                    // The move must come first: once the file is gone, File.Create in
                    // CreateNewBackupArchive starts from an empty file.
                    await MoveOldBackup(task);

                    return await CreateNewBackupArchive(task, cancellationToken);
                }
                _log.LogInformation("Appending to existing backup file");

                try
                {
                    // Closed when this block is left, also when an update throws.
                    using var z = new ZipFile(task.BackupFilePath)
                    {
                        Password = task.BackupPlan.Options.UsesAuthentication ? task.BackupPlan.Options.Password : null,
                        UseZip64 = UseZip64.Dynamic
                    };

                    // The archive's password is set so entries can be read and written when the
                    // plan uses authentication. UseZip64 Dynamic matches the setting used for new
                    // archives.
                    DirectoryInfo dirInfo = new(task.ChangedPath);

                    var result = TaskReturnType.Success;

                    // An empty folder leaves the archive untouched and returns Success without
                    // starting an update.
                    if (Directory.EnumerateFileSystemEntries(task.ChangedPath).Any())
                    {
                        // The update runs between BeginUpdate and CommitUpdate. The commit runs
                        // whatever the walk returned, so items added before a Retry, Cancelled or
                        // Error are still written.
                        z.BeginUpdate();
                        result = await GetFilesToZip(dirInfo.GetFileSystemInfos(), z, task, cancellationToken);
                        z.CommitUpdate();
                    }
                    
                    z.Close();
                    return result;
                }
                catch (ZipException e)
                {
                    // Only this exact library message is treated as a corrupted archive. Any other
                    // ZipException is thrown on to the catch below, which leaves the archive as it
                    // is and reports the sync as failed.
                    if (e.Message == "Cannot find central directory")
                    {
                        // The corrupted file is logged as a warning with LogBehaviour.None, unlike
                        // the ForceShutdown used for real failures.
                        _log.LogInformation("Appending to existing backup file failed. Creating new one");

                        await task.BackupPlanLogManager.AddLogMessage(
                            new ErrorTextClass("Backup file corrupted.",
                                "Moving corrupted file and retrying.",
                                ErrorTextType.Warning, LogBehaviour.None),
                            task.BackupPlan.Id);

                        await MoveOldBackup(task, "corrupted");

                        // After the move no file exists at BackupFilePath, so this call goes
                        // straight to CreateNewBackupArchive and does not recurse again.
                        return await CreateBackupFile(task, cancellationToken);
                    }
                    // Rethrowing hands every other ZipException to the outer catch, which reports
                    // Error.
                    throw;
                }
            }
            catch (Exception e)
            {
                // Also catches failures from reading the creation time, moving the archive or
                // opening the ZipFile. All of them are reported with LogBehaviour.ForceShutdown.
                _log.LogError(e, "Error while creating backup");
                await task.BackupPlanLogManager.AddLogMessage(
                    new ErrorTextClass(_localizer["Backup task \"Syncing\" failed"],
                            _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                                .Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                        ErrorTextType.Error, LogBehaviour.ForceShutdown), task.BackupPlan.Id);
                return TaskReturnType.Error;
            }
        }
        // Reached only when no archive exists yet.
        return await CreateNewBackupArchive(task, cancellationToken);
    }

    /// <summary>
    /// True when the item is a file directly inside the folder of the running assembly, or is that
    /// folder itself. Only the update walk that takes a cancellation token calls this check.
    /// </summary>
    private Task<bool> IsFileFromThisProgram(string path)
    {
        // When the assembly location gives no directory, the current working directory is used
        // instead.
        var programPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
        // For a folder the path itself is compared, so the program folder as a whole is skipped
        // and never walked. A subfolder such as C:\App\sub, with the program in C:\App, does not
        // match and is backed up.
        var directoryName = File.Exists(path) ? Path.GetDirectoryName(path) : path;
        return Task.FromResult(programPath.Equals(directoryName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Recursive walk that adds files and folders to a ZipFile that is already in update mode. It
    /// stops at the first Retry, Cancelled or Error, including one from a subfolder, and returns it
    /// unchanged.
    /// </summary>
    private async Task<TaskReturnType> GetFilesToZip(FileSystemInfo[]? fileSystemInfosToZip, ZipFile? z, IBackupTask task, CancellationToken cancellationToken)
    {
        // A null array or archive counts as nothing to do, so it returns Success.
        if (fileSystemInfosToZip == null || z == null) return TaskReturnType.Success;

        foreach (var fi in fileSystemInfosToZip)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return TaskReturnType.Cancelled;
            }
            // Items removed between listing the folder and reaching them here are skipped
            // silently.
            if (!Path.Exists(fi.FullName)) continue;

            try
            {
                if (await IsFileFromThisProgram(fi.FullName))
                {
                    continue;
                }

                // The lock check runs for every item, folders included, and happens before any
                // filtering. One item still locked after the waits makes the whole sync return
                // Retry.
                if (await CheckFileLockState(fi, task) != TaskReturnType.Success)
                {
                    return TaskReturnType.Retry;
                }

                if (fi is DirectoryInfo di)
                {
                    if (task.BackupPlan.Options.FilterHiddenFiles)
                    {
                        if ((di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        {
                            z.AddDirectory(di.FullName);
                        }
                    }
                    else
                    {
                        z.AddDirectory(di.FullName);
                    }

                    // A Retry, Cancelled or Error from a subfolder ends this walk with that
                    // result. A hidden folder is left out as an entry, but its contents are
                    // still walked.
                    var folderResult = await GetFilesToZip(di.GetFileSystemInfos(), z, task, cancellationToken);
                    if (folderResult != TaskReturnType.Success) return folderResult;
                    continue;
                }

                // Only files reach this point. They are dropped if they are hidden or temporary
                // when those filters are on, or if they fail the wildcard patterns.
                if (!await CheckBackupOptions(task, fi)) continue;

                var name = ZipEntry.CleanName(fi.FullName);

                // If a file with the same name already exists, append a timestamp
                if (!task.BackupPlan.Options.Overwrite && z.GetEntry(name) != null)
                {
                    var timeStamp = DateTime.Now;

                    var fileExtension = Path.GetExtension(fi.FullName);

                    // For example, C:\d\report.txt becomes report_ followed by the
                    // yyyy-MM-dd-HH-mm-ss stamp and .txt, placed in C:\d. Two such adds of the
                    // same file within one second would get the same name.
                    var newFileName = Path.GetFileNameWithoutExtension(fi.FullName) +
                                  "_" + timeStamp.ToString("yyyy-MM-dd-HH-mm-ss") + fileExtension;

                    var fileRootPath = Path.GetDirectoryName(fi.FullName);
                    
                    // Only a path with no parent directory gets here. The sync ends with Error but
                    // without forcing a shutdown.
                    if (string.IsNullOrEmpty(fileRootPath))
                    {
                        _log.LogError("Error while reading files for backup");
                        await task.BackupPlanLogManager.AddLogMessage(
                            new ErrorTextClass(_localizer["Error while reading files for backup"],
                                _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                                    .Replace("{Message}", "Path is null or empty").Replace("{StackTrace}", ""),
                                ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
                        return TaskReturnType.Error;
                    }

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return TaskReturnType.Cancelled;
                    }
                    var filePath = Path.Combine(fileRootPath, newFileName);

                    // The file's contents are added under the timestamped name instead of the
                    // file's own path.
                    var sds = new StaticDiskDataSource(fi.FullName);
                    z.Add(sds, filePath);
                }
                else
                {
                    // to "overwrite" the file since SharpZip doesn't support this feature by default,
                    // you first need to remove the file you want to "overwrite" manually
                    // will not work for updating the same entry multiple times since zip can't overwrite files that well by nature

                    if (cancellationToken.IsCancellationRequested)
                    {
                        return TaskReturnType.Cancelled;
                    }

                    // The entry name comes from the file's own path, so the earlier GetEntry
                    // lookup and this add refer to the same entry name.
                    z.Add(fi.FullName);
                }
            }
            catch (Exception e)
            {
                // Any failure on one item ends the whole walk with Error, and the message carries
                // LogBehaviour.ForceShutdown.
                _log.LogError(e, "Error while reading files for backup");
                await task.BackupPlanLogManager.AddLogMessage(
                    new ErrorTextClass(_localizer["Error while reading files for backup"],
                            _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                                .Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                        ErrorTextType.Error, LogBehaviour.ForceShutdown), task.BackupPlan.Id);
                return TaskReturnType.Error;
            }
        }

        return TaskReturnType.Success;
    }

    /// <summary>
    /// Recursive walk that streams folder and file entries into a new archive. Unlike the update
    /// walk, it does not skip the program's own folder. An access-denied error on one item is only
    /// logged, and the walk moves on.
    /// </summary>
    private async Task<TaskReturnType> GetFilesToZipNewArchive(FileSystemInfo[]? fileSystemInfosToZip, ZipOutputStream zipOutputStream, IBackupTask task, CancellationToken cancellationToken)
    {
        if (fileSystemInfosToZip == null) return TaskReturnType.Success;

        foreach (var fi in fileSystemInfosToZip)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return TaskReturnType.Cancelled;
            }
            if (!Path.Exists(fi.FullName)) continue;

            try
            {
                // ZipEntry.CleanName turns the absolute path into a relative one with forward
                // slashes. The added "/" marks folders, so C:\data\sub gives the entry name
                // data/sub/.
                var name = ZipEntry.CleanName(fi.FullName);
                if (fi is DirectoryInfo)
                    name = name + "/";

                // The entry is built before the lock check and used either as a folder entry or,
                // with size and date filled in, as a file entry.
                ZipEntry nextEntry = new(name);

                if (await CheckFileLockState(fi, task) != TaskReturnType.Success)
                {
                    return TaskReturnType.Retry;
                }

                if (fi is DirectoryInfo di)
                {
                    try
                    {
                        // A hidden folder gets no entry of its own when hidden files are filtered,
                        // but its contents are still walked and may be added.
                        if (task.BackupPlan.Options.FilterHiddenFiles)
                        {
                            if ((di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                            {
                                await zipOutputStream.PutNextEntryAsync(nextEntry);
                                zipOutputStream.CloseEntry();
                            }
                        }
                        else
                        {
                            await zipOutputStream.PutNextEntryAsync(nextEntry);
                            zipOutputStream.CloseEntry();
                        }
                    }
                    catch (Exception e)
                    {
                        // If the attributes cannot be read, the folder entry is written anyway, so
                        // the subsequent walk of its contents still has a parent entry.
                        _log.LogError(e, "Error occured while trying to read Directory info Attributes! Adding path anyway...");

                        await zipOutputStream.PutNextEntryAsync(nextEntry);
                        zipOutputStream.CloseEntry();
                    }

                    // A locked file in a subfolder turns this call's result into Retry as well.
                    var folderResult = await GetFilesToZipNewArchive(di.GetFileSystemInfos(), zipOutputStream, task, cancellationToken);
                    if (folderResult != TaskReturnType.Success) return folderResult;
                    continue;
                }

                if (!await CheckBackupOptions(task, fi)) continue;

                // 256-bit AES applies only when the archive password was set. A value of 0 leaves
                // the entry without AES.
                nextEntry.AESKeySize = task.BackupPlan.Options.UsesAuthentication ? 256 : 0;

                // The entry keeps the source file's last write time rather than the time of the
                // backup.
                nextEntry.DateTime = fi.LastWriteTime;

                // Folders never reach this line, so the value is effectively the file length.
                nextEntry.Size = fi is FileInfo fileInfo ? fileInfo.Length : 0;
                await zipOutputStream.PutNextEntryAsync(nextEntry);

                await using var fileStream = File.OpenRead(fi.FullName);

                int sourceBytes;

                // The file is copied in 4096-byte chunks until ReadAsync returns 0, so memory use
                // stays fixed whatever the file size.
                var buffer = new byte[4096];

                while ((sourceBytes = await fileStream.ReadAsync(buffer)) > 0)
                {
                    await zipOutputStream.WriteAsync(buffer.AsMemory(0, sourceBytes));
                }
                // Each file entry must be closed before PutNextEntryAsync is called for the next
                // one.
                zipOutputStream.CloseEntry();
            }
            catch (UnauthorizedAccessException e)
            {
                // Access-denied errors, including those from opening a file or listing a
                // subfolder, are logged only. The loop then continues with the next item.
                _log.LogError(e, "Error while reading files for backup. Access denied!");
            }
            catch (Exception e)
            {
                // Every other error ends the walk with Error. The plan log entry uses
                // LogBehaviour.None, unlike the ForceShutdown used in the update walk.
                _log.LogError(e, "Error while reading files for backup");
                await task.BackupPlanLogManager.AddLogMessage(
                    new ErrorTextClass(_localizer["Error while reading files for backup"],
                            _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                                .Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                        ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
                return TaskReturnType.Error;
            }
        }
        return TaskReturnType.Success;
    }

    /// <summary>
    /// Passes folders and every item when the plan has no filter groups. Otherwise a file passes
    /// only if its name matches at least one pattern from any group. If the groups exist but all
    /// their pattern lists are empty, no file passes.
    /// </summary>
    private Task<bool> ProcessWildcard(IBackupTask task, FileSystemInfo fileSystemInfo)
    {
        if (task.BackupPlan.Options.Filter.Any() && !fileSystemInfo.Attributes.HasFlag(FileAttributes.Directory))
        {
            var validFile = false;

            // Pattern lists from all filter groups are flattened into one sequence, so the groups
            // are ORed together.
            foreach (var entry in task.BackupPlan.Options.Filter.Select(x=> x.Filters).SelectMany(x => x))
            {
                // A cancelled task makes the file count as filtered out. The walk's own check then
                // returns Cancelled.
                if (task.CancellationToken.IsCancellationRequested)
                {
                    return Task.FromResult(false);
                }

                // Each pattern is converted by WildCardToRegular and matched against the file name
                // only, not the full path. The first match ends the loop.
                if (!Regex.IsMatch(fileSystemInfo.Name, BackupHelperFunctions.WildCardToRegular(entry))) continue;
                validFile = true;
                break;
            }

            return Task.FromResult(validFile);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Same matching as ProcessWildcard, applied to the task's ChangedPath as a single file. With
    /// zero or one filter group every file passes; matching starts only when there are two or more
    /// groups.
    /// </summary>
    private Task<bool> CheckFileAgainstWildcard(IBackupTask task)
    {
        // just for single file backups
        FileInfo fileInfo = new(task.ChangedPath);

        if (task.BackupPlan.Options.Filter.Any() && task.BackupPlan.Options.Filter.Count > 1 && !fileInfo.Attributes.HasFlag(FileAttributes.Directory))
        {
            var validFile = false;

            foreach (var entry in task.BackupPlan.Options.Filter.Select(x => x.Filters).SelectMany(x => x))
            {
                if (task.CancellationToken.IsCancellationRequested)
                {
                    return Task.FromResult(false);
                }

                if (!Regex.IsMatch(fileInfo.Name, BackupHelperFunctions.WildCardToRegular(entry))) continue;
                validFile = true;
                break;
            }

            return Task.FromResult(validFile);
        }

        return Task.FromResult(true);
    }

    /// <summary>
    /// Update walk used by AddToBackup. Unlike the overload that takes a token, it reads
    /// task.CancellationToken and does not skip the program's folder. It also does not recheck
    /// cancellation before each add, and it reports errors with LogBehaviour.None.
    /// </summary>
    private async Task<TaskReturnType> GetFilesToZip(FileSystemInfo[]? fileSystemInfosToZip, ZipFile? z, IBackupTask task)
    {
        if (fileSystemInfosToZip == null || z == null) return TaskReturnType.Success;

        foreach (var fi in fileSystemInfosToZip)
        {
            if (task.CancellationToken.IsCancellationRequested)
            {
                return TaskReturnType.Cancelled;
            }
            if (!Path.Exists(fi.FullName)) continue;

            try
            {
                if (await CheckFileLockState(fi, task) != TaskReturnType.Success)
                {
                    return TaskReturnType.Retry;
                }

                if (fi is DirectoryInfo di)
                {
                    if (task.BackupPlan.Options.FilterHiddenFiles)
                    {
                        if ((di.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        {
                            z.AddDirectory(di.FullName);
                        }
                    }
                    else
                    {
                        z.AddDirectory(di.FullName);
                    }

                    // A non-Success result from a subfolder ends this walk with that result.
                    var folderResult = await GetFilesToZip(di.GetFileSystemInfos(), z, task);
                    if (folderResult != TaskReturnType.Success) return folderResult;
                    continue;
                }

                if (!await CheckBackupOptions(task, fi)) continue;

                var name = ZipEntry.CleanName(fi.FullName);

                // If a file with the same name already exists, append a timestamp
                if (!task.BackupPlan.Options.Overwrite && z.GetEntry(name) != null)
                {
                    var timeStamp = DateTime.Now;

                    var fileExtension = Path.GetExtension(fi.FullName);

                    var newFileName = Path.GetFileNameWithoutExtension(fi.FullName) +
                                      "_" + timeStamp.ToString("yyyy-MM-dd-HH-mm-ss") + fileExtension;

                    var fileRootPath = Path.GetDirectoryName(fi.FullName);
                    
                    if (string.IsNullOrEmpty(fileRootPath))
                    {
                        _log.LogError("Error while reading files for backup");
                        await task.BackupPlanLogManager.AddLogMessage(
                            new ErrorTextClass(_localizer["Error while reading files for backup"],
                                _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                                    .Replace("{Message}", "Path is null or empty").Replace("{StackTrace}", ""),
                                ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
                        return TaskReturnType.Error;
                    }

                    var filePath = Path.Combine(fileRootPath, newFileName);

                    var sds = new StaticDiskDataSource(fi.FullName);
                    z.Add(sds, filePath);
                }
                else
                {
                    // to "overwrite" the file since SharpZip doesn't support this feature by default,
                    // you first need to remove the file you want to "overwrite" manually
                    // will not work for updating the same entry multiple times since zip can't overwrite files that well by nature

                    z.Add(fi.FullName);
                }
            }
            catch (Exception e)
            {
                // Any failure ends the walk with Error. The message carries LogBehaviour.None, so
                // no shutdown is forced.
                _log.LogError(e, "Error while reading files for backup");
                await task.BackupPlanLogManager.AddLogMessage(
                    new ErrorTextClass(_localizer["Error while reading files for backup"],
                            _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                                .Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                        ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
                return TaskReturnType.Error;
            }
        }
        return TaskReturnType.Success;
    }

    /// <summary>
    /// Polls the item's lock state every 250 ms. It returns Success as soon as the item is free. It
    /// returns Retry, after logging a warning, on the sixth consecutive locked check.
    /// </summary>
    private async Task<TaskReturnType> CheckFileLockState(FileSystemInfo fi, IBackupTask task)
    {
        // Folders are checked through a FileInfo built from the same path.
        var fileInfo = fi as FileInfo ?? new FileInfo(fi.FullName);

        var retryCounter = 0;
        while (BackupHelperFunctions.IsFileLocked(fileInfo))
        {
            // Trace: locked checks 1 through 5 each wait 250 ms and loop. After the sixth locked
            // check and its wait, retryCounter is 6, which is greater than 5, so Retry is
            // returned.
            retryCounter++;
            await Task.Delay(250);

            if (retryCounter > 5)
            {
                _log.LogError("File is locked for more than 2.5 seconds. Delaying backup task");
                await task.BackupPlanLogManager.AddLogMessage(
                    new ErrorTextClass(_localizer["Backup task failed"],
                        _localizer["File is locked for more than 2.5 seconds. Delaying backup task."],
                        ErrorTextType.Warning, LogBehaviour.None), task.BackupPlan.Id);

                return TaskReturnType.Retry;
            }
        }
        return TaskReturnType.Success;
    }

    /// <summary>
    /// Order of the checks: hidden, then temporary, then wildcard. The cheap attribute tests run
    /// before any regex matching.
    /// </summary>
    private async Task<bool> CheckBackupOptions(IBackupTask task, FileSystemInfo fi)
    {
        if (task.BackupPlan.Options.FilterHiddenFiles && (fi.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            return false;
                        
        // Because | binds tighter than &&, this reads as FilterTempFiles && (extension is .tmp |
        // Temporary attribute). Both sides of | are evaluated, and either one excludes the file.
        if (task.BackupPlan.Options.FilterTempFiles && fi.Extension.Equals(".tmp", StringComparison.CurrentCultureIgnoreCase) | (fi.Attributes & FileAttributes.Temporary) == FileAttributes.Temporary) 
            return false;
        
        return await ProcessWildcard(task, fi);
    }

    /// <summary>
    /// Any() stops at the first entry, so a large folder is not fully listed.
    /// </summary>
    private static bool IsDirectoryEmpty(string path)
    {
        return !Directory.EnumerateFileSystemEntries(path).Any();
    }

    /// <summary>
    /// Removes the entry for the task's changed path from a ZipFile the caller supplies. It neither
    /// commits nor closes the archive. A missing entry is logged as Info and still returns Success.
    /// </summary>
    public async Task<TaskReturnType> DeleteFileInBackup(IBackupTask task, ZipFile zipFile)
    {
        try
        {
            var fileToDelete = ZipEntry.CleanName(task.ChangedPath);
            // A null archive skips the deletion and returns Success.
            if (zipFile != null && fileToDelete != null)
            {
                try
                {
                    var file = zipFile.GetEntry(fileToDelete);
                    if (file != null)
                    {
                        zipFile.Delete(file);
                    }
                    else
                    {
                        await task.BackupPlanLogManager.AddLogMessage(
                            new ErrorTextClass(_localizer["No file to delete"],
                                _localizer["No file to delete was found in the backup"],
                                ErrorTextType.Info,
                                LogBehaviour.None),
                            task.BackupPlan.Id);
                    }
                }
                catch (Exception e)
                {
                    _log.LogError(e, "Error while deleting file in backup");
                    await task.BackupPlanLogManager.AddLogMessage(
                        new ErrorTextClass(_localizer["Error while deleting file in backup"],
                            _localizer["Failed to delete file: {itemName}"].ToString().Replace("{itemName}", fileToDelete)+
                            _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                                .Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                            ErrorTextType.Error, LogBehaviour.None),
                        task.BackupPlan.Id);
                    return TaskReturnType.Error;
                }
            }
        }
        catch (Exception e)
        {
            // Catches failures from cleaning the path name, outside the inner try.
            _log.LogError(e, "Error while deleting file in backup");
            await task.BackupPlanLogManager.AddLogMessage(
                new ErrorTextClass(_localizer["Error while deleting file in backup"],
                        _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString().Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                    ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
            return TaskReturnType.Error;
        }
        return TaskReturnType.Success;
    }

    /// <summary>
    /// Adds the changed path to a ZipFile the caller supplies. A file is added after waiting for
    /// any lock. A non-empty folder is walked with the update walk. An empty folder adds nothing
    /// and returns Success.
    /// </summary>
    public async Task<TaskReturnType> AddToBackup(IBackupTask task, ZipFile zipFile)
    {
        // A path that vanished before the task ran gives Error rather than Success.
        if (!Path.Exists(task.ChangedPath))
        {
            return TaskReturnType.Error;
        }

        try
        {
            var attr = File.GetAttributes(task.ChangedPath);
            if (!attr.HasFlag(FileAttributes.Directory))
            {
                if (!File.Exists(task.ChangedPath))
                {
                    return TaskReturnType.Error;
                }

                var fileInfo = new FileInfo(task.ChangedPath);

                var retryCounter = 0;
                // Same retry count as CheckFileLockState, but Thread.Sleep blocks the calling
                // thread instead of awaiting.
                while (BackupHelperFunctions.IsFileLocked(fileInfo))
                {
                    retryCounter++;
                    Thread.Sleep(250);

                    if (retryCounter > 5)
                    {
                        _log.LogError("File is locked for more than 2.5 seconds. Delaying backup task");
                        await task.BackupPlanLogManager.AddLogMessage(
                            new ErrorTextClass(_localizer["Backup task failed"],
                                _localizer["File is locked for more than 2.5 seconds. Delaying backup task."],
                                ErrorTextType.Warning, LogBehaviour.None), task.BackupPlan.Id);

                        return TaskReturnType.Retry;
                    }
                }

                try
                {
                    var sourceFilePath = task.ChangedPath;
                    string entryName;

                    // With Overwrite off, every added file gets a timestamped name, whether or not
                    // an entry with its plain name already exists.
                    if (!task.BackupPlan.Options.Overwrite)
                    {
                        var fileNameWithOutExtension = Path.GetFileNameWithoutExtension(sourceFilePath);
                        var fileExtension = Path.GetExtension(sourceFilePath);

                        // The stamp here uses an underscore between date and time
                        // (yyyy-MM-dd_HH-mm-ss), unlike the walks' yyyy-MM-dd-HH-mm-ss. For
                        // example, C:\d\a.txt becomes a_ followed by the stamp and .txt, in C:\d.
                        var backupFileName = fileNameWithOutExtension + "_" + DateTime.Now.ToString(@"yyyy-MM-dd_HH-mm-ss") + fileExtension;

                        var fileRootPath = Path.GetDirectoryName(sourceFilePath);
                        if (string.IsNullOrEmpty(fileRootPath))
                        {
                            _log.LogError("Rootpath is null or empty");
                            await task.BackupPlanLogManager.AddLogMessage(
                                new ErrorTextClass(_localizer["Backup task failed"],
                                    _localizer["Rootpath is null or empty"],
                                    ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
                            return TaskReturnType.Error;
                        }

                        entryName = Path.Combine(fileRootPath, backupFileName);
                    }
                    else
                    {
                        entryName = sourceFilePath;
                    }

                    StaticDiskDataSource sds = new(task.ChangedPath);
                    // A null archive adds nothing, and the method still returns Success.
                    zipFile?.Add(sds, entryName);
                }
                catch (Exception e)
                {
                    _log.LogError(e, "Exception while adding file to Backup");
                    await task.BackupPlanLogManager.AddLogMessage(
                        new ErrorTextClass(_localizer["Backup task \"Adding\" failed"],
                            _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                                .Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                            ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
                    return TaskReturnType.Error;
                }
            }
            else if (attr.HasFlag(FileAttributes.Directory) && !IsDirectoryEmpty(task.ChangedPath))
            {
                if (!Directory.Exists(task.ChangedPath))
                {
                    return TaskReturnType.Error;
                }

                DirectoryInfo dirInfo = new(task.ChangedPath);
                // The walk's result is returned, so a locked file inside the folder gives Retry.
                return await GetFilesToZip(dirInfo.GetFileSystemInfos(), zipFile, task);
            }
        }
        catch (Exception e)
        {
            _log.LogError(e, "Error while adding file to backup");
            await task.BackupPlanLogManager.AddLogMessage(
                new ErrorTextClass(_localizer["Backup task \"Adding\" failed"],
                        _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                            .Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                    ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
            return TaskReturnType.Error;
        }
        return TaskReturnType.Success;
    }

    /// <summary>
    /// Replaces the entry under the old path with one for the new path. A renamed folder is ignored
    /// and returns Success. The new path must still exist, or the result is Error.
    /// </summary>
    public async Task<TaskReturnType> RenameFileInBackup(IBackupTask task, string fileNewPath, string fileOldPath, ZipFile zipFile)
    {
        if (!Path.Exists(fileNewPath))
        {
            return TaskReturnType.Error;
        }

        try
        {
            var attr = File.GetAttributes(fileNewPath);
            if (attr.HasFlag(FileAttributes.Directory)) return TaskReturnType.Success;

            // The old entry is looked up and deleted by its cleaned name. The new file is then
            // added from disk under its own path, so a file never backed up under its old name is
            // simply added.
            if (zipFile?.GetEntry(ZipEntry.CleanName(fileOldPath)) != null)
            {
                zipFile.Delete(ZipEntry.CleanName(fileOldPath));
            }

            zipFile?.Add(fileNewPath);
        }
        catch (Exception e)
        {
            _log.LogError(e, "Error while renaming file in backup");
            await task.BackupPlanLogManager.AddLogMessage(
                new ErrorTextClass(_localizer["Backup task \"Renaming\" failed"],
                        _localizer["Error: {Message}. Stacktrace: {StackTrace}"].ToString()
                            .Replace("{Message}", e.Message).Replace("{StackTrace}", e.StackTrace),
                    ErrorTextType.Error, LogBehaviour.None), task.BackupPlan.Id);
            return TaskReturnType.Error;
        }

        return TaskReturnType.Success;
    }
}
