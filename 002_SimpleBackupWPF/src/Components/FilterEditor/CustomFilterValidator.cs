/*
 * Checks a file-type filter string against FluentValidation rules and exposes the check as a
 * function that returns error messages, empty when the input is blank or valid.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using SimpleBackupWPF.Core.Localization;

namespace SimpleBackupWPF.Components.FilterEditor;

internal sealed class CustomFilterValidator : AbstractValidator<string>
{
    public CustomFilterValidator(IStringLocalizer<SimpleBackupResources> localizer)
    {
        RuleFor(x => x)
            .Matches("^([\\w\\d;,.]+)$")
            .WithMessage(localizer["warn.EnterValidFileType"]);
        // The pattern's \w also matches underscores, so this separate rule is what rejects them.
        RuleFor(x => x)
            .Must(x => !x.Contains('_'))
            .WithMessage(localizer["warn.EnterValidFileType"]);
    }

    private IEnumerable<string> ValidateValue(string arg)
    {
        // Null or empty input skips validation, so it gives no errors.
        if (string.IsNullOrEmpty(arg))
            return [];
        var result = Validate(arg);
        return !result.IsValid ? result.Errors.Select(e => e.ErrorMessage) : [];
    }

    public Func<string, IEnumerable<string>> Validation => ValidateValue;
}
