/*
 * Checks the basic fields of a backup plan with FluentValidation. The plan needs a name, and a
 * watched folder and a save folder that both exist. Those folders must not overlap with each other
 * or with the folders of other plans held by BackupPlanManager. The two private checks trim
 * trailing slashes from the new path and compare it against every stored plan. ValidateValue lets
 * a form validate one property at a time.
 */
using FluentValidation;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Localization;

namespace SimpleBackupWPF.Core.Validator;

public class BackupClassBasicValidator : AbstractValidator<BackupPlan>
{
	private readonly BackupPlanManager _backupPlanManager;
	private readonly IStringLocalizer<SimpleBackupResources> _localizer;
	public BackupClassBasicValidator(IStringLocalizer<SimpleBackupResources> localizer, BackupPlanManager backupPlanManager)
	{
		_localizer = localizer;
		_backupPlanManager = backupPlanManager;

		RuleFor(x => x.Name)
		   .NotEmpty()
		   .MaximumLength(100)
		   .WithName(localizer["Backup Name"]);
		RuleFor(x => x.PathToBackup)
		   .NotEmpty()
		   .WithName(localizer["Folder to monitor"])
		   .Custom((path, context) =>
		   {
			   if (!Directory.Exists(path))
			   {
				   context.AddFailure(localizer["Please make sure that the backup path or save path is valid."]);
			   }
		   })
		   .Custom(CheckIfWatchingASaveFolder);
		RuleFor(x => x.PathToSave).NotEmpty()
				.WithName(localizer["Backup folder"])
				.Custom((path, context) =>
				{
					if (!Directory.Exists(path))
					{
						context.AddFailure(localizer["Please make sure that the backup path or save path is valid."]);
					}
				})
				.Custom(CheckIfSavingInWatchedFolder);

		// Equality is checked with every slash made a backslash and trailing ones dropped, so
		// "C:\a\b" and "C:/a/b/" count as the same folder, but "C:\ab\c" and "C:\a\bc" do not.
		RuleFor(x => x.PathToBackup).Must((x, y) => x.PathToBackup.Replace("/", "\\").TrimEnd('\\') != x.PathToSave.Replace("/", "\\").TrimEnd('\\')).WithMessage(localizer["Please make sure that the backup path and save path are not the same."]);
		RuleFor(x => x.PathToSave).Must((x, y) => x.PathToBackup.Replace("/", "\\").TrimEnd('\\') != x.PathToSave.Replace("/", "\\").TrimEnd('\\')).WithMessage(localizer["Please make sure that the backup path and save path are not the same."])
		   .Must((x, y) => !BackupHelperFunctions.IsSubfolder(x.PathToBackup, x.PathToSave)).WithMessage(localizer["Please make sure that the save path is not a subfolder of the backup path."]);
	}

	/// <summary>
	/// Removes all trailing '/' and '\' characters in a loop, so "C:\data\/" becomes "C:\data"; a
	/// path made only of slashes becomes empty.
	/// </summary>
	private static string RemoveTrailingSlashes(string path)
	{
		while (path.EndsWith('/') || path.EndsWith('\\'))
			path = path.Remove(path.Length - 1);

		return path;
	}

	/// <summary>
	/// Fails when the save path equals another plan's watched folder or lies inside it. Stored
	/// paths are compared exactly as they are, so a stored "D:\data\" does not match a new
	/// "D:\data". The failure is recorded under PathToBackup, although this rule runs for
	/// PathToSave.
	/// </summary>
	private void CheckIfSavingInWatchedFolder(string path, ValidationContext<BackupPlan> context)
	{
		var backups = _backupPlanManager.GetBackupPlans().ToList();
		var newPath = RemoveTrailingSlashes(path);

		if (backups.Any(x => x.PathToBackup == newPath || BackupHelperFunctions.IsSubfolder(x.PathToBackup, newPath)))
		{
			context.AddFailure(nameof(BackupPlan.PathToBackup), _localizer["warn.MonitorFromOther"]);
		}
	}
	private void CheckIfWatchingASaveFolder(string path, ValidationContext<BackupPlan> context)
	{
		var backupPlans = _backupPlanManager.GetBackupPlans();
		var newPath = RemoveTrailingSlashes(path);
		var backupPlansList = backupPlans.ToList();
		// An exact match adds one failure and returns, so the subfolder check below runs only when
		// no plan saves to this very folder.
		if (backupPlansList.Any(x => x.PathToSave == newPath))
		{
			context.AddFailure(nameof(BackupPlan.PathToSave), _localizer["warn.MonitorSavePath"]);
			return;
		}
		if (backupPlansList.Any(x => BackupHelperFunctions.IsSubfolder(newPath, x.PathToSave)))
		{
			context.AddFailure(nameof(BackupPlan.PathToSave), _localizer["warn.ContainsSaveFolderOfOther"]);
		}
	}
	
	/// <summary>
	/// Runs only the rules for the named property, and for PathToBackup that means both rule chains
	/// on it. It returns an empty array when valid and otherwise the error messages.
	/// </summary>
	public Func<object, string, Task<IEnumerable<string>>> ValidateValue =>
		async (model, propertyName) =>
		{
			var result = await ValidateAsync(ValidationContext<BackupPlan>.CreateWithOptions((BackupPlan)model, x => x.IncludeProperties(propertyName)));
			if (result.IsValid)
				return Array.Empty<string>();
			return result.Errors.Select(x => x.ErrorMessage);
		};

}
