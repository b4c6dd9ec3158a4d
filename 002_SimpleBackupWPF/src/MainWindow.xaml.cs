/*
 * Builds the window around the BlazorWebView, which gets the app's service provider and renders
 * Main into the #app element, and sets the window language from the saved culture. A tray icon is
 * created with the window. Double-clicking it restores the window, and its Exit item sets the flag
 * that lets OnClosing close the window rather than hide it. Changes to window state and visibility
 * keep MessageHub.IsMinimized current.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.Options;
using SimpleBackupWPF.Core.Models;
using SimpleBackupWPF.Core.Services;
using Forms = System.Windows.Forms;

namespace SimpleBackupWPF;

/// <summary>
/// Hosts the Blazor UI. With MinimizeToTray on, closing hides the window to the tray icon.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MessageHub _messageHub;
    private readonly BackupLiteSettings _settings;
    private readonly Forms.NotifyIcon _trayIcon = new()
    {
        Icon = System.Drawing.SystemIcons.Application,
        Text = "DorviTro",
        Visible = true,
        ContextMenuStrip = new Forms.ContextMenuStrip()
    };
    /// <summary>
    /// Set only by the tray's Exit item before Shutdown; while it is false and MinimizeToTray is
    /// on, every close request becomes a hide.
    /// </summary>
    private bool _exiting;

    public MainWindow(IServiceProvider services, MessageHub messageHub, IOptions<BackupLiteSettings> settings)
    {
        InitializeComponent();
        _messageHub = messageHub;
        _settings = settings.Value;

        WebView.Services = services;
        WebView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Main) });
        // The culture is applied here once, from the settings read at construction; later changes
        // go through SetCulture.
        SetCulture(_settings.CurrentCultureString);

        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
        _trayIcon.ContextMenuStrip!.Items.Add("Exit", null, (_, _) =>
        {
            _exiting = true;
            Application.Current.Shutdown();
        });

        // Messages go out as toasts while the window cannot be seen.
        StateChanged += (_, _) => UpdateMinimized();
        IsVisibleChanged += (_, _) => UpdateMinimized();
    }

    public void SetCulture(string culture)
    {
        // GetCultureInfo throws CultureNotFoundException for an unknown name, so a bad saved
        // culture string makes the constructor fail.
        Language = XmlLanguage.GetLanguage(CultureInfo.GetCultureInfo(culture).IetfLanguageTag);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting && _settings.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposing the icon takes it out of the notification area once the window is really
        // closed.
        _trayIcon.Dispose();
        base.OnClosed(e);
    }

    private void ShowFromTray()
    {
        Show();
        // Show alone leaves a minimized window minimized, so the state is reset to Normal before
        // Activate brings the window to the front.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void UpdateMinimized()
    {
        // Hidden to the tray gives true, shown but minimized gives true, and shown as normal or
        // maximized gives false.
        _messageHub.IsMinimized = !IsVisible || WindowState == WindowState.Minimized;
    }
}
