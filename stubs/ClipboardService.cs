// Stand-in for Bromix.Blazor.BrowserAPI's clipboard service (the package is not served here):
// writes text to the clipboard through the page's navigator.clipboard.
using Microsoft.JSInterop;

namespace Bromix.Blazor.BrowserAPI;

public interface IClipboardService
{
    Task WriteText(string text);
}

public class ClipboardService : IClipboardService
{
    private readonly IJSRuntime _jsRuntime;

    public ClipboardService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    public async Task WriteText(string text)
    {
        await _jsRuntime.InvokeVoidAsync("navigator.clipboard.writeText", text);
    }
}
