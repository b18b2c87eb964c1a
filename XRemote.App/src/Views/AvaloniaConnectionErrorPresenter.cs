/*
 * Shows a connection error as a modal dialog on the UI thread, owned by the window
 * AvaloniaWindows.Owner returns. The message always appears, details only when present, and the
 * returned task completes once the dialog closes, whether by the button, the window itself or the
 * token.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using XRemote.App.Platform;

namespace XRemote.App.Views;

/// <summary>연결 오류를 메시지와 세부 정보가 있는 대화 상자로 보여 준다.</summary>
public sealed class AvaloniaConnectionErrorPresenter : IConnectionErrorPresenter
{
    public Task ShowAsync(ConnectionErrorReport report, CancellationToken cancellationToken) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var close = new Button { Content = "확인", HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center, MinWidth = 88 };
            close.Classes.Add("primary");
            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(20, 16),
                Spacing = 10,
                Children = { new TextBlock { Text = report.Message, TextWrapping = Avalonia.Media.TextWrapping.Wrap } }
            };
            // Null, empty or whitespace-only details add no expander, leaving just the message and
            // the button.
            if (!string.IsNullOrWhiteSpace(report.Details))
            {
                panel.Children.Add(new Expander
                {
                    Header = "세부 정보",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = new SelectableTextBlock
                    {
                        Text = report.Details,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        FontFamily = "monospace"
                    }
                });
            }

            // Added last so the button sits below the message and any details.
            panel.Children.Add(close);
            // The height follows the content up to 640, past which the ScrollViewer scrolls the
            // panel.
            var dialog = new Window
            {
                Title = "원격 데스크톱 연결",
                Content = new ScrollViewer { Content = panel },
                Width = 480,
                SizeToContent = SizeToContent.Height,
                MaxHeight = 640,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            close.Click += (_, _) => dialog.Close();
            // Cancellation may fire on any thread, so the close is posted to the UI thread. The
            // registration is disposed when the lambda ends, so a later cancellation no longer
            // reaches the dialog.
            await using var registration = cancellationToken.Register(() => Dispatcher.UIThread.Post(dialog.Close));
            await dialog.ShowDialog(AvaloniaWindows.Owner());
        });
}
