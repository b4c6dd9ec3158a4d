/*
 * Drives a three-step wizard that fills a shared backup-plan model. The tab index decides which
 * step's form to validate and which progress widths to show. On the last step the model is copied
 * into a new plan, all plans are saved, and the page navigates to the backups list. A navigation
 * guard asks before leaving once the filters have changed, unless the wizard set the override flag
 * itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using MudBlazor;
using MudBlazor.Utilities;
using Ookii.Dialogs.Wpf;
using SimpleBackupWPF.Core.Converter;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using SimpleBackupWPF.Core.Validator;

namespace SimpleBackupWPF.Pages.Setup
{
    public partial class SimpleBackupTest_Setup
    {
        [Inject] private CustomIntConverter IntConverter { get; set; } = null!;
        [Inject] private BackupClassImportantValidator ImportantValidator { get; set; } = null!;
        [Inject] private BackupClassBasicValidator BasicValidator { get; set; } = null!;
        [Inject] private IStringLocalizer<SimpleBackupResources> Localizer { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private BackupPlanManager BackupPlanManager { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        
        private readonly BackupPlan _model = new();
        /// <summary>
        /// Forms for step 0 and step 1, read by index in NextTab and OpenFolderDialog, so both must
        /// be bound before those methods run.
        /// </summary>
        private readonly MudForm[] _forms = new MudForm[2];
        private int _tabPanelIndex;
        private bool _overrideNavigation;
        private bool _isModified;
        /// <summary>
        /// Percent strings used as widths; these start values match what GoBack restores for step 0
        /// (15 and 620).
        /// </summary>
        private string _timelineProgress = "15%";
        private string _backgroundProgress = "620%";

        

        private void BackupChanged(List<Filter> filters)
        {
            _model.Options.Filter = filters;
            // Only filter edits set this flag, so other field edits do not trigger the leave
            // prompt.
            _isModified = true;
        }

        /// <summary>
        /// Awaits InvokeAsync so the re-render runs on the renderer's context; callers fire it
        /// without waiting.
        /// </summary>
        private async void UpdateProgress(double progress)
        {
            _timelineProgress = $"{progress}%";
            await InvokeAsync(StateHasChanged);
        }
        
        private async void UpdateProgressBackground(double progress)
        {
            _backgroundProgress = $"{progress}%";
            await InvokeAsync(StateHasChanged);
        }

        private async void NextTab()
        {
            switch (_tabPanelIndex)
            {
                case 0:
                    await _forms[0].Validate();
                    // Returning before the increment keeps the user on the current step when the
                    // form is invalid.
                    if (!_forms[0].IsValid) return;
                    UpdateProgress(50);
                    UpdateProgressBackground(432);
                    break;
                case 1:
                    await _forms[1].Validate();
                    if (!_forms[1].IsValid) return;
                    UpdateProgress(85);
                    UpdateProgressBackground(280);
                    break;
                case 2:
                    CreateBackup();
                    BackupPlanManager.SaveBackups();
                    Snackbar.Add(Localizer["Created Backup"], Severity.Success);
                    // Set before NavigateTo so OnBeforeInternalNavigation lets this navigation
                    // pass without prompting.
                    _overrideNavigation = true;
                    NavigationManager.NavigateTo("/backups");
                    
                    break;
            }

            // Also runs after case 2, once navigation has been requested.
            _tabPanelIndex++;
        }

        private void CreateBackup()
        {
            var plan = new BackupPlan()
            {
                Name = _model.Name,
                Id = Guid.NewGuid(),
                PathToBackup = _model.PathToBackup,
                PathToSave = _model.PathToSave,
                Options = _model.Options,
                Status = BackupStatus.AWAITING,
                IsActivated = false,
            };
            
            plan.SetBackupLimit(_model.LatestBackups.Limit);
            
            BackupPlanManager.AddBackupPlan(plan);
        }

        private void OverwriteFilesChanged(bool? overwrite)
        {
            // A null value changes neither flag.
            if (overwrite == null) return;
            // Turning overwrite off also clears DeleteFiles; turning it on leaves DeleteFiles as
            // it was.
            if (overwrite is false) _model.Options.DeleteFiles = false;
            _model.Options.Overwrite = overwrite.Value;
        }

        private void GoBack()
        {
            // Each case restores the values set on entering the previous step, e.g. going back
            // from step 2 shows 50 and 432 again; step 0 has no case and only decrements.
            switch (_tabPanelIndex)
            {
                case 1:
                    UpdateProgress(15);
                    UpdateProgressBackground(620);
                    break;
                case 2:
                    UpdateProgress(50);
                    UpdateProgressBackground(432);
                    break;
            }
            
            _tabPanelIndex--;
        }

        private async void OnBeforeInternalNavigation(LocationChangingContext context)
        {
            if (_overrideNavigation) return;
            if (!_isModified) return;
                
            // Navigation is cancelled first because the dialog is awaited; if the user confirms,
            // it is issued again below.
            context.PreventNavigation();

            bool? result = await DialogService.ShowMessageBox(Localizer["Warning"],
                Localizer["warn.PromptLeavePage"], yesText: Localizer["Yes"], noText: Localizer["No"],

                options: new DialogOptions { CloseOnEscapeKey = false, BackdropClick = false, CloseButton = false });

            // Only an explicit No keeps the user on the page; a null result proceeds to leave.
            if (result is not null && result is false) return;
            
            // Set before navigating again so this guard does not block its own navigation.
            _overrideNavigation = true;
            NavigationManager.NavigateTo(context.TargetLocation);
        }

        private void OpenFolderDialog(bool isBackupPath)
        {
            VistaFolderBrowserDialog dialog = new()
            {
                ShowNewFolderButton = true,
                Description = Localizer["Select a folder"],
                UseDescriptionForTitle = true
            };
            
            var result = dialog.ShowDialog();
            // Only a false result returns early; any other result goes on to read SelectedPath.
            if (result == false) return;

            if (isBackupPath)
            {
                _model.PathToBackup = dialog.SelectedPath;
                // Both paths live on the step 0 form, so its validation state is reset after
                // either path is set.
                _forms[0].ResetValidation();
            }
            else
            {
                _model.PathToSave = dialog.SelectedPath;
                _forms[0].ResetValidation();
            }
            
        }

        private string GetAvatarClass(int index)
        {
            // Example on step 1: avatar 0 is completed, avatar 1 active, avatar 2 normal.
            if (index == _tabPanelIndex) return "customAvatarBackground-active";
            if (index > _tabPanelIndex) return "customAvatarBackground-normal";
            return "customAvatarBackground-completed";
        }
    }
}
