/*
 * Shows user notifications either in the app's snackbar or as a desktop toast. Until Init supplies
 * a snackbar, or while IsMinimized is set, every message becomes a toast. Otherwise the message
 * goes to the snackbar with its severity. The optional arguments only shape the toast.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using MudBlazor;

namespace SimpleBackupWPF.Core.Services;

public class MessageHub
{
    private ISnackbar Snackbar { get; set; }
    
    public bool IsMinimized { get; set; }
    
    public void Init(ISnackbar snackbar)
    {
        Snackbar = snackbar;
    }

    public void CreateMessage(string message, string title = "DorviTro", Severity severity = Severity.Normal, Dictionary<string, object> args = null)
    {
        // Toasts ignore the severity and show only the title and the message text.
        if(Snackbar == null || IsMinimized)
        {
            if (args == null || args.Count == 0)
            {
                new ToastContentBuilder()
                    .AddText(title)
                    .AddText(message)
                    .Show();
            }
            else
            {
                CreateToastWithArgs(args)
                    .AddText(title)
                    .AddText(message)
                    .Show();
            }

            return;
        }

        Snackbar?.Add(message, severity);
    }

    private static ToastContentBuilder CreateToastWithArgs(IReadOnlyDictionary<string, object> args)
    {
        var toastBuilder = new ToastContentBuilder();

        // Verarbeitung von Argumenten
        toastBuilder = ProcessArguments(args, toastBuilder);

        return toastBuilder;
    }

    /// <summary>
    /// Arguments are applied in dictionary order. Keys other than the two below are skipped.
    /// </summary>
    private static ToastContentBuilder ProcessArguments(IReadOnlyDictionary<string, object> args, ToastContentBuilder builder)
    {
        foreach (var arg in args)
        {
            switch (arg.Key)
            {
                // Only the key matters here: the bar is indeterminate with empty labels, whatever
                // value the entry holds.
                case "progress":
                    // Hinzufügen einer Fortschrittsanzeige zum Toast
                    builder.AddVisualChild(new AdaptiveProgressBar
                    {

                        Title = string.Empty,
                        Value = AdaptiveProgressBarValue.Indeterminate,
                        Status = string.Empty,
                        ValueStringOverride = string.Empty
                    });
                    break;
                
                // A non-string value ends processing at once and drops any later arguments. A
                // string that is not a valid URI makes the Uri constructor throw.
                case "execute-deep-link":
                    // Toast öffnet beim Anklicken den angegebenen Link
                    if (arg.Value is not string deepLink)
                        return builder;

                    builder.SetProtocolActivation(new Uri(deepLink));
                    break;
            }
        }

        return builder;
    }
}
