/*
 * Validates a plan's retention limit, which must be between 1 and 10. Only when the plan uses
 * authentication does it also require a password of 8 to 50 characters. ValidateValue checks one
 * named property at a time.
 */
using FluentValidation;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using Microsoft.Extensions.Localization;
using SimpleBackupWPF.Core.Services;

namespace SimpleBackupWPF.Core.Validator;

public class BackupClassImportantValidator : AbstractValidator<BackupPlan>
{
	public BackupClassImportantValidator(IStringLocalizer<SimpleBackupResources> localizer)
	{
		RuleFor(x => x.LatestBackups.Limit).NotEmpty().GreaterThan(0).LessThanOrEqualTo(10);

		RuleFor(x => x.Options.Password)
			.NotEmpty()
			.MinimumLength(8)
			.MaximumLength(50)
			.When(x => x.Options.UsesAuthentication)
			.WithName(localizer["Password"]);
	}

	public Func<object, string, Task<IEnumerable<string>>> ValidateValue =>
		async (model, propertyName) =>
		{
			var result = await ValidateAsync(ValidationContext<BackupPlan>.CreateWithOptions((BackupPlan)model, x => x.IncludeProperties(propertyName)));
			if (result.IsValid)
				return Array.Empty<string>();
			return result.Errors.Select(x => x.ErrorMessage);
		};
}
