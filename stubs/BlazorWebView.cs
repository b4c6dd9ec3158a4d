// Plain stand-in for the BlazorWebView control of Microsoft.AspNetCore.Components.WebView.Wpf,
// which is not served here. It takes the host page, services and root components as the real
// control does, but renders nothing: no browser engine is rebuilt. Use the real package where it
// is served (see README).
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Wpf
{
    public class BlazorWebView : ContentControl
    {
        public BlazorWebView()
        {
            Content = "The Blazor UI needs the Microsoft.AspNetCore.Components.WebView.Wpf package.";
        }

        public string HostPage { get; set; } = string.Empty;

        public IServiceProvider? Services { get; set; }

        public ObservableCollection<RootComponent> RootComponents { get; } = [];
    }

    public class RootComponent
    {
        public string Selector { get; set; } = string.Empty;

        public Type? ComponentType { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
        {
            return services;
        }
    }
}
