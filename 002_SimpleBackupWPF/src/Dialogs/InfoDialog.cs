using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using SimpleBackupWPF.Core.Localization;

namespace SimpleBackupWPF.Dialogs;

/// <summary>
/// This class is used for the info dialog.
/// </summary>
public sealed class InfoDialog : ComponentBase
{
	[CascadingParameter] 
	public required MudDialogInstance MudDialog { get; set; }

	[Inject]
	private IStringLocalizer<SimpleBackupResources> Localizer { get; set; }

	[Inject]
	private ISnackbar Snackbar { get; set; }

	private static string GetCurrentYear()
	{
		return DateTime.Now.Year.ToString();
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudDialog>(0);
		// The dialog shows no title header, and Escape closes it as well as the buttons.
		builder.AddAttribute(1, "Options", new DialogOptions
		{
			CloseButton = true,
			CloseOnEscapeKey = true,
			NoHeader = true
		});
		builder.AddAttribute(2, "DialogContent", (RenderFragment)BuildDialogContent);
		builder.CloseComponent();
	}

	private void BuildDialogContent(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudStack>(0);
		builder.AddAttribute(1, "Spacing", 2);
		builder.AddAttribute(2, "Style", "padding: 10px;");
		builder.AddAttribute(3, "ChildContent", (RenderFragment)(outer =>
		{
			outer.OpenComponent<MudStack>(0);
			outer.AddAttribute(1, "Spacing", 2);
			outer.AddAttribute(2, "ChildContent", (RenderFragment)BuildInfoLines);
			outer.CloseComponent();

			outer.OpenComponent<MudButton>(3);
			outer.AddAttribute(4, "Class", "mt-3");
			outer.AddAttribute(5, "Variant", Variant.Text);
			// Closes the dialog through the cascaded instance without passing an explicit result.
			outer.AddAttribute(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
			outer.AddAttribute(7, "ChildContent", (RenderFragment)(button => button.AddContent(0, Localizer["btn.Close"])));
			outer.CloseComponent();
		}));
		builder.CloseComponent();
	}

	private void BuildInfoLines(RenderTreeBuilder builder)
	{
		// Each credit line takes its own outer sequence number, 0 to 2, because the helper opens a
		// region at that number.
		AddCreditLine(builder, 0, "info.lbl.developer", "Jordan Miller");
		AddCreditLine(builder, 1, "info.lbl.designer", "Taylor Brooks");
		AddCreditLine(builder, 2, "info.lbl.productOwner", "Morgan Reed");

		// Continues at sequence 3 after the three regions, so numbers stay unique within this
		// fragment.
		builder.OpenComponent<MudText>(3);
		builder.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
		{
			text.AddContent(0, "Backup Lite - Copyright ");
			text.AddContent(1, GetCurrentYear());
			text.AddContent(2, " Pelmerel GmbH & Co. KG.");
		}));
		builder.CloseComponent();

		builder.OpenComponent<MudStack>(5);
		builder.AddAttribute(6, "Row", true);
		builder.AddAttribute(7, "Justify", Justify.SpaceBetween);
		builder.AddAttribute(8, "AlignItems", AlignItems.Center);
		builder.AddAttribute(9, "ChildContent", (RenderFragment)(links =>
		{
			AddLink(links, 0, "https://linktarget.example/linktarget?product=10105&target=privacypolicy", "Settings.Info.PrivacyPolicy");
			AddLink(links, 1, "https://linktarget.example/linktarget?product=10105&target=eula", "Settings.Info.Eula");
			AddLink(links, 2, "https://linktarget.example/linktarget?product=10105&target=support", "Settings.Info.Support");
		}));
		builder.CloseComponent();
	}

	private void AddCreditLine(RenderTreeBuilder builder, int sequence, string labelKey, string name)
	{
		// The region gives the inner frames their own sequence space, so repeated calls can all
		// use 0 to 2 without clashing; only the outer sequence must differ per call.
		builder.OpenRegion(sequence);
		builder.OpenComponent<MudText>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(text =>
		{
			text.AddContent(0, Localizer[labelKey]);
			text.AddContent(1, " ");
			// The name is written as markup inside a span colored by the --outgrayed-text CSS
			// variable.
			text.AddMarkupContent(2, $"<span style=\"color: var(--outgrayed-text)\">{name}</span>");
		}));
		builder.CloseComponent();
		builder.CloseRegion();
	}

	private void AddLink(RenderTreeBuilder builder, int sequence, string href, string textKey)
	{
		// Same region pattern as AddCreditLine, so the three links can share inner sequence
		// numbers 0 to 4.
		builder.OpenRegion(sequence);
		builder.OpenComponent<MudLink>(0);
		builder.AddAttribute(1, "Underline", Underline.Always);
		// _blank opens each link in a new browser tab or window.
		builder.AddAttribute(2, "Target", "_blank");
		builder.AddAttribute(3, "Href", href);
		builder.AddAttribute(4, "ChildContent", (RenderFragment)(link => link.AddContent(0, Localizer[textKey])));
		builder.CloseComponent();
		builder.CloseRegion();
	}
}
