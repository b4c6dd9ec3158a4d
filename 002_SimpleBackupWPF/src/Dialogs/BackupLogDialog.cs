/*
 * Shows a backup plan's log messages in a dialog. BuildRenderTree wraps a MudDialog whose content
 * is either a table of the plan's error messages or a hint card when there are none, plus a single
 * close button. Each table row shows a colored type chip, a one-line title and a details button.
 * The details button opens a message box with the full description, can copy it to the clipboard
 * and confirms the copy with a snackbar. Closing ends the dialog with a cancel result through the
 * cascaded dialog instance.
 */
using System.Linq;
using Bromix.Blazor.BrowserAPI;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;
using SimpleBackupWPF.Core.Models;

namespace SimpleBackupWPF.Dialogs;

/// <summary>
/// The dialog for <see cref="BackupLogDialog"/>.
/// </summary>
public class BackupLogDialog : ComponentBase
{ 
	/// <summary>
	/// Supplied by the enclosing MudBlazor dialog host; Close uses it to end the dialog.
	/// </summary>
	[CascadingParameter] 
	public required MudDialogInstance MudDialog { get; set; }

	/// <summary>
	/// The plan whose ErrorMsgs are listed; BuildDialogContent reads the list on each render, so
	/// the view reflects its contents at render time.
	/// </summary>
	[Parameter]
	public BackupPlan Backup { get; set; }

	[Inject]
	IStringLocalizer<SimpleBackupResources> Localizer { get; set; }

	[Inject]
	private IDialogService DialogService { get; set; }

	[Inject]
	private ISnackbar Snackbar { get; set; }

	[Inject]
	private IClipboardService ClipboardService { get;  init; }

	private void Close()
	{
		// Closes with a cancel result, so a caller awaiting the dialog result sees it as canceled
		// rather than confirmed.
		MudDialog.Close(DialogResult.Cancel());
	}

	private Color GetMessageColor(ErrorTextType errorTextType)
	{
		// Maps the message type to a chip color; any value other than Error, Warning or Info falls
		// back to Color.Default.
		switch (errorTextType)
		{
			case ErrorTextType.Error:
				return Color.Error;
			case ErrorTextType.Warning:
				return Color.Warning;
			case ErrorTextType.Info:
				return Color.Info;
			default:
				return Color.Default;		
		}
	}

	private async Task ShowLogDetail(ErrorTextClass logText)
	{
		// MudBlazor's message box returns true for the first button (close), false for the second
		// (copy and close) and null when it is dismissed any other way.
		var copyDialog = await DialogService.ShowMessageBox(Localizer["Details"], logText.GetDescription(), Localizer["btn.Close"], Localizer["Btn.CopyAndClose"]);
		// Only the copy button copies; the HasValue check skips a null result from a dismissed
		// box.
		if (copyDialog.HasValue && copyDialog.Value == false)
		{
			await ClipboardService.WriteText(logText.GetDescription());
			Snackbar.Add(Localizer["Log.Details.Copied"], Severity.Success);
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Content and actions are passed as render fragments, so MudDialog calls back into
		// BuildDialogContent and BuildDialogActions when it renders those slots.
		builder.OpenComponent<MudDialog>(0);
		builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildDialogContent);
		builder.AddAttribute(2, "DialogActions", (RenderFragment)BuildDialogActions);
		builder.CloseComponent();
	}

	private void BuildDialogContent(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudStack>(0);
		builder.AddAttribute(1, "Class", "mt-3");
		builder.AddAttribute(2, "Justify", Justify.Center);
		builder.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
		{
			// An empty message list shows the hint card instead of a table with no rows.
			if (Backup.ErrorMsgs.Any())
			{
				BuildLogTable(stack);
			}
			else
			{
				BuildNoMessagesHint(stack);
			}
		}));
		builder.CloseComponent();
	}

	private void BuildLogTable(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudTable<ErrorTextClass>>(0);
		builder.AddAttribute(1, "Items", Backup.ErrorMsgs);
		builder.AddAttribute(2, "Hover", true);
		builder.AddAttribute(3, "Dense", true);
		builder.AddAttribute(4, "FixedHeader", true);
		builder.AddAttribute(5, "Elevation", 2);
		builder.AddAttribute(6, "Height", "300px");
		// Fixes column widths relative to viewport height: 15vh, 50vh and 25vh for type, message
		// and details.
		builder.AddAttribute(7, "ColGroup", (RenderFragment)(columns =>
		{
			columns.AddMarkupContent(0, "<col style=\"width: 15vh\"><col style=\"width: 50vh\"><col style=\"width: 25vh\">");
		}));
		builder.AddAttribute(8, "HeaderContent", (RenderFragment)(header =>
		{
			// Sequence numbers 0 to 5 stay unique within this header fragment, which keeps
			// Blazor's diffing stable across renders.
			header.OpenComponent<MudTh>(0);
			header.AddAttribute(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, Localizer["Message Type"])));
			header.CloseComponent();

			header.OpenComponent<MudTh>(2);
			header.AddAttribute(3, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, Localizer["Error Message"])));
			header.CloseComponent();

			header.OpenComponent<MudTh>(4);
			header.AddAttribute(5, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, Localizer["Details"])));
			header.CloseComponent();
		}));
		// The template runs once per item with that item as context; the closures below capture
		// it, so each Details button opens its own entry.
		builder.AddAttribute(9, "RowTemplate", (RenderFragment<ErrorTextClass>)(context => row =>
		{
			row.OpenComponent<MudTd>(0);
			row.AddAttribute(1, "DataLabel", Localizer["Message Type"]);
			row.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
			{
				cell.OpenComponent<MudChip<ErrorTextType>>(0);
				cell.AddAttribute(1, "Color", GetMessageColor(context.GetErrorTextType()));
				cell.AddAttribute(2, "ChildContent", (RenderFragment)(chip => chip.AddContent(0, context.GetErrorTextType())));
				cell.CloseComponent();
			}));
			row.CloseComponent();

			row.OpenComponent<MudTd>(3);
			row.AddAttribute(4, "DataLabel", Localizer["Error Message"]);
			// Long titles are cut to one line with an ellipsis; the full text is reachable through
			// the Details button.
			row.AddAttribute(5, "Style", "text-overflow: ellipsis; overflow: hidden; white-space: nowrap;");
			row.AddAttribute(6, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, context.GetTitle())));
			row.CloseComponent();

			row.OpenComponent<MudTd>(7);
			row.AddAttribute(8, "DataLabel", Localizer["Details"]);
			row.AddAttribute(9, "ChildContent", (RenderFragment)(cell =>
			{
				cell.OpenComponent<MudButton>(0);
				cell.AddAttribute(1, "Variant", Variant.Outlined);
				cell.AddAttribute(2, "Color", Color.Info);
				cell.AddAttribute(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowLogDetail(context)));
				cell.AddAttribute(4, "ChildContent", (RenderFragment)(button => button.AddContent(0, Localizer["Details"])));
				cell.CloseComponent();
			}));
			row.CloseComponent();
		}));
		builder.CloseComponent();
	}

	private void BuildNoMessagesHint(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudCard>(0);
		builder.AddAttribute(1, "Outlined", true);
		builder.AddAttribute(2, "Style", "padding: 5px;");
		builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
		{
			card.OpenComponent<MudText>(0);
			card.AddAttribute(1, "Align", Align.Center);
			card.AddAttribute(2, "Typo", Typo.h4);
			card.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, Localizer["lbl.logDialog.noLogMessages"])));
			card.CloseComponent();
		}));
		builder.CloseComponent();
	}

	private void BuildDialogActions(RenderTreeBuilder builder)
	{
		// The only action button; it calls Close, which ends the dialog with a cancel result.
		builder.OpenComponent<MudButton>(0);
		builder.AddAttribute(1, "Variant", Variant.Outlined);
		builder.AddAttribute(2, "Color", Color.Secondary);
		builder.AddAttribute(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
		builder.AddAttribute(4, "ChildContent", (RenderFragment)(button => button.AddContent(0, Localizer["btn.Close"])));
		builder.CloseComponent();
	}
}
