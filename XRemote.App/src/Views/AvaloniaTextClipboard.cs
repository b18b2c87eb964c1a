using Avalonia.Input.Platform;
using Avalonia.Threading;
using XRemote.App.Reporting;

namespace XRemote.App.Views;

/// <summary>주 창의 클립보드에 텍스트를 넣는다.</summary>
public sealed class AvaloniaTextClipboard : ITextClipboard
{
    public Task SetTextAsync(string text) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var clipboard = AvaloniaWindows.Owner().Clipboard
                ?? throw new NotSupportedException("이 창에서는 클립보드를 사용할 수 없습니다.");
            await clipboard.SetTextAsync(text);
        });
}
