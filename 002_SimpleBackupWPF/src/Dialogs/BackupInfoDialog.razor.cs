/*
 * Lets the user edit a backup plan in a MudBlazor dialog whose markup is built by hand with render
 * tree calls rather than Razor markup. Every time parameters are set, the incoming plan is cloned
 * and its limit copied, so all fields write to the copy and the original plan stays as it was
 * until Save. Save closes as a cancel when nothing differs; otherwise it validates the form
 * captured during rendering, sends each property to the editor service by plan id, and closes with
 * the edited copy. The folder buttons open a native folder picker that writes straight into the
 * copy.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Ookii.Dialogs.Wpf;
using SimpleBackupWPF.Core.Converter;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using SimpleBackupWPF.Core.Validator;

namespace SimpleBackupWPF.Dialogs;

public class BackupInfoDialog : ComponentBase
{
    [CascadingParameter] public required MudDialogInstance MudDialog { get; set; }

    [Parameter] public BackupPlan Backup { get; set; } = null!;

    [Inject] private CustomIntConverter IntConverter { get; set; } = null!;

    [Inject] private BackupPlanEditorService BackupPlanEditor { get; set; } = null!;

    [Inject] private BackupClassBasicValidator BackupClassBasicValidator { get; set; } = null!;

    [Inject] private IStringLocalizer<SimpleBackupResources> Localizer { get; set; } = null!;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;



    /// <summary>
    /// Working copy that every form field reads and writes; DataHasChanged compares it field by
    /// field against Backup.
    /// </summary>
    private BackupPlan _editedBackup = null!;
    /// <summary>
    /// The backup limit is held apart from the copy: it is seeded from Backup.Limit, bound to the
    /// numeric field, and compared in DataHasChanged against Backup.LatestBackups.Limit.
    /// </summary>
    private int _backupLimit = 1;


    protected override void OnParametersSet()
    {
        // Cloning on each parameter set means any later parameter update from the parent replaces
        // the copy and drops edits made so far.
        _editedBackup = Backup.Clone();
        _backupLimit = Backup.Limit;
        
    }

    /// <summary>
    /// Filled by the reference capture in RenderForm, so it is unset until the form has rendered
    /// once.
    /// </summary>
    private MudForm _form = null!;

    /// <summary>
    /// Order matters here: the unchanged check runs first, so an untouched dialog closes as a
    /// cancel without validating; only a valid form reaches the edit calls.
    /// </summary>
    private async void Save()
    {
        if (!DataHasChanged())
        {
            MudDialog.Cancel();
            return;
        }

        //Check if the form is valid
        if (_form is null) return;
        // Validate runs BackupClassBasicValidator.ValidateValue over the fields; when IsValid is
        // false the method returns and the dialog stays open with the errors shown.
        await _form.Validate();
        if (!_form.IsValid) return;
        
        // Every edit is keyed by the original plan's Id, while the values come from the copy and
        // from _backupLimit.
        BackupPlanEditor.EditName(Backup.Id, _editedBackup.Name);
        await BackupPlanEditor.EditOptions(Backup.Id, _editedBackup.Options);
        await BackupPlanEditor.EditBackupPath(Backup.Id, _editedBackup.PathToBackup);
        await BackupPlanEditor.EditSavePath(Backup.Id, _editedBackup.PathToSave);
        await BackupPlanEditor.EditBackupCount(Backup.Id, _backupLimit);
        // The caller receives the edited copy as the dialog result data.
        MudDialog.Close(DialogResult.Ok(_editedBackup));
    }

    /// <summary>
    /// Turning Overwrite off also clears DeleteFiles, and the Delete checkbox is disabled while
    /// Overwrite is off, so DeleteFiles can be true only alongside Overwrite. Example: Overwrite
    /// and Delete both on, then unchecking Overwrite leaves both false and Delete greyed out.
    /// </summary>
    private void OverwriteChanged(bool overwrite)
    {
        if (!overwrite) _editedBackup.Options.DeleteFiles = false;
        _editedBackup.Options.Overwrite = overwrite; 
    }

    private void Cancel()
    {
        MudDialog.Cancel();
    }

    private void OpenFolderDialog(bool isBackupPath)
    {
        var dlg = new VistaFolderBrowserDialog
        {
            ShowNewFolderButton = true,
            Description = Localizer["Select Folder"],
            UseDescriptionForTitle = true
        };

        // ShowDialog returns a nullable bool; only an explicit false stops here, and any other
        // result goes on to take SelectedPath.
        var result = dlg.ShowDialog();

        if (result is false) return;

        if (isBackupPath)
        {
            _editedBackup.PathToBackup = dlg.SelectedPath;

            // The path is set directly, not through the text field's TextChanged, so stale
            // validation messages on the form are cleared by hand.
            _form?.ResetValidation();
            return;
        }

        _editedBackup.PathToSave = dlg.SelectedPath;
        _form?.ResetValidation();
    }

    /// <summary>
    /// Compares the copy with the original value by value, so an edit that is changed back to its
    /// starting value counts as unchanged and Save then acts as Cancel.
    /// </summary>
    private bool DataHasChanged()
    {
        return Backup.Name != _editedBackup.Name ||
               Backup.PathToBackup != _editedBackup.PathToBackup ||
               Backup.PathToSave != _editedBackup.PathToSave ||
               Backup.Options.Filter != _editedBackup.Options.Filter ||
               Backup.Options.Overwrite != _editedBackup.Options.Overwrite ||
               Backup.Options.DeleteFiles != _editedBackup.Options.DeleteFiles ||
               Backup.Options.FilterHiddenFiles != _editedBackup.Options.FilterHiddenFiles ||
               Backup.Options.FilterTempFiles != _editedBackup.Options.FilterTempFiles ||
               Backup.LatestBackups.Limit != _backupLimit;
    }

    /// <summary>
    /// Content and actions are passed as method-group fragments, so they render again with the
    /// current state on each re-render of this component.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Gutters", false);
        builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "Style", "overflow-y: scroll;");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudStack>(0);
            stack.AddComponentParameter(1, "Justify", Justify.Center);
            stack.AddComponentParameter(2, "Spacing", 3);
            stack.AddAttribute(3, "ChildContent", (RenderFragment)RenderForm);
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(0);
        // The form validates the working copy; a ValidationDelay of 0 runs validation immediately
        // on each change instead of after a pause.
        builder.AddComponentParameter(1, "Model", _editedBackup);
        builder.AddComponentParameter(2, "ValidationDelay", 0);
        // MudForm calls this delegate with the model and the name of the property being validated.
        builder.AddComponentParameter(3, "Validation", new Func<object, string, Task<IEnumerable<string>>>(BackupClassBasicValidator.ValidateValue));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)RenderFormFields);
        // Runs after each render and stores the form instance that Save and OpenFolderDialog use.
        builder.AddComponentReferenceCapture(5, form => _form = (MudForm)form);
        builder.CloseComponent();
    }

    private void RenderFormFields(RenderTreeBuilder builder)
    {
        RenderTextField(builder, 0, "mb-3", () => _editedBackup.Name, Localizer["Backup Name"], _editedBackup.Name,
            value => _editedBackup.Name = value);

        builder.OpenComponent<MudGrid>(1);
        builder.AddComponentParameter(2, "Spacing", 3);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(grid =>
        {
            RenderPathItem(grid, 0, () => _editedBackup.PathToBackup, Localizer["Folder to monitor"],
                _editedBackup.PathToBackup, value => _editedBackup.PathToBackup = value);
            RenderFolderButtonItem(grid, 1, true);
            RenderPathItem(grid, 2, () => _editedBackup.PathToSave, Localizer["The Path where the backup should be saved"],
                _editedBackup.PathToSave, value => _editedBackup.PathToSave = value);
            RenderFolderButtonItem(grid, 3, false);
        }));
        builder.CloseComponent();

        // The expression lets the numeric field identify the bound member for its For parameter.
        Expression<Func<int>> limitField = () => _backupLimit;
        builder.OpenComponent<MudNumericField<int>>(4);
        builder.AddComponentParameter(5, "Immediate", true);
        // Min 1 and Max 10 keep the limit between one and ten backups.
        builder.AddComponentParameter(6, "Max", 10);
        builder.AddComponentParameter(7, "Min", 1);
        builder.AddComponentParameter(8, "Class", "mt-3");
        builder.AddComponentParameter(9, "Label", Localizer["How much backups should be kept?"].Value);
        builder.AddComponentParameter(10, "Converter", IntConverter);
        builder.AddComponentParameter(11, "For", limitField);
        builder.AddComponentParameter(12, "Variant", Variant.Outlined);
        builder.AddComponentParameter(13, "Required", true);
        builder.AddComponentParameter(14, "Value", _backupLimit);
        // With Immediate on, each change updates _backupLimit at once and never touches the copy.
        builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _backupLimit = value));
        builder.CloseComponent();

        RenderCheckBox(builder, 16, Localizer["Overwrite files in backup"], _editedBackup.Options.Overwrite,
            OverwriteChanged, false);

        // A warning is shown only while Overwrite is on, and another follows Delete below.
        if (_editedBackup.Options.Overwrite)
        {
            // Fixed sequence 17 sits between the checkboxes' 16 and 18, so the diff can match
            // frames correctly whether or not the warning appeared on the previous render.
            RenderDataLossWarning(builder, 17);
        }

        RenderCheckBox(builder, 18, Localizer["Delete files in backup"], _editedBackup.Options.DeleteFiles,
            value => _editedBackup.Options.DeleteFiles = value, !_editedBackup.Options.Overwrite);

        if (_editedBackup.Options.DeleteFiles)
        {
            RenderDataLossWarning(builder, 19);
        }

        RenderCheckBox(builder, 20, Localizer["Filter Hidden files"], _editedBackup.Options.FilterHiddenFiles,
            value => _editedBackup.Options.FilterHiddenFiles = value, false);

        RenderCheckBox(builder, 21, Localizer["Filter Temp files"], _editedBackup.Options.FilterTempFiles,
            value => _editedBackup.Options.FilterTempFiles = value, false);

        builder.OpenComponent<Components.FilterEditor.FilterEditor>(22);
        // The filter editor gets the working copy; its callback replaces the copy's filter list,
        // which DataHasChanged then compares.
        builder.AddComponentParameter(23, "Backup", _editedBackup);
        builder.AddComponentParameter(24, "OnFilterChanged",
            EventCallback.Factory.Create<List<Core.Models.Filter>>(this, filters => _editedBackup.Options.Filter = filters));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each call opens its own region, so the inner sequence numbers start at 0 and may repeat
    /// across calls without confusing the diff.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string? cssClass,
        Expression<Func<string>> field, string label, string value, Action<string> valueChanged)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        // A null cssClass leaves the Class parameter unset entirely.
        if (cssClass is not null) builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddComponentParameter(2, "Immediate", true);
        builder.AddComponentParameter(3, "For", field);
        builder.AddComponentParameter(4, "Label", label);
        builder.AddComponentParameter(5, "Required", true);
        builder.AddComponentParameter(6, "Text", value);
        builder.AddComponentParameter(7, "TextChanged", EventCallback.Factory.Create<string>(this, valueChanged));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderPathItem(RenderTreeBuilder builder, int sequence, Expression<Func<string>> field,
        string label, string value, Action<string> valueChanged)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        // On a 12-column grid, the path field takes 8 columns and the folder button beside it takes
        // the remaining 4.
        builder.AddComponentParameter(1, "xs", 8);
        builder.AddAttribute(2, "ChildContent",
            (RenderFragment)(item => RenderTextField(item, 0, null, field, label, value, valueChanged)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// isBackupPath is captured by the click handler; true makes the picker fill PathToBackup,
    /// false fills PathToSave.
    /// </summary>
    private void RenderFolderButtonItem(RenderTreeBuilder builder, int sequence, bool isBackupPath)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 4);
        // Flex centring vertically aligns the button with the text field in the neighbouring grid
        // item.
        builder.AddComponentParameter(2, "Style", "display: flex; align-items: center;");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudButton>(0);
            item.AddComponentParameter(1, "Variant", Variant.Outlined);
            item.AddComponentParameter(2, "Color", Color.Info);
            item.AddComponentParameter(3, "FullWidth", true);
            item.AddComponentParameter(4, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFolderDialog(isBackupPath)));
            item.AddAttribute(5, "ChildContent", RenderText(Localizer["Select Folder"]));
            item.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a boolean checkbox in its own region so the calling method can give each one a single
    /// sequence number.
    /// </summary>
    private void RenderCheckBox(RenderTreeBuilder builder, int sequence, string label, bool value,
        Action<bool> valueChanged, bool disabled)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "Disabled", disabled);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Label", label);
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, valueChanged));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderDataLossWarning(RenderTreeBuilder builder, int sequence)
    {
        // The localized text is looked up once per render and captured by the child-content
        // lambda.
        string warning = Localizer["Enabling this setting may result in data loss. Be 100% sure that you want to enable this!"];

        builder.OpenRegion(sequence);
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "Severity", Severity.Warning);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, warning)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // While the plan is running, a hint is shown and Save is disabled. Cancel stays enabled.
        if (Backup.IsActivated)
        {
            string stopHint = Localizer["Stop the backup before saving"];

            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Info);
            builder.AddComponentParameter(2, "Dense", true);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, stopHint)));
            builder.CloseComponent();
        }

        // Sequence 4 follows the alert's 0 to 3, so the Save button keeps the same frame position
        // whether or not the alert is rendered.
        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Variant", Variant.Filled);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        // Tied to the original plan's IsActivated, not to the copy, so the state of the running
        // plan decides whether Save is available.
        builder.AddComponentParameter(7, "Disabled", Backup.IsActivated);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddAttribute(9, "ChildContent", RenderText(Localizer["btn.Save"]));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(10);
        builder.AddComponentParameter(11, "Variant", Variant.Outlined);
        builder.AddComponentParameter(12, "Color", Color.Secondary);
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(14, "ChildContent", RenderText(Localizer["btn.Cancel"]));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds a reusable fragment that wraps the given text in a MudText element; button labels get
    /// their child content from it.
    /// </summary>
    private static RenderFragment RenderText(string text) => builder =>
    {
        builder.OpenComponent<MudText>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    };
}
