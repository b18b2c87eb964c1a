using Avalonia.Controls;
using Avalonia.Threading;
using XRemote.App.Platform;

namespace XRemote.App.Views;

/// <summary>확인 대화 상자(<see cref="ConfirmationDialogView"/>)로 사용자에게 묻는다. 닫거나 취소하면 false.</summary>
public sealed class AvaloniaUserConfirmation : IUserConfirmation
{
    public Task<bool> ConfirmAsync(string title, string message, string confirmButtonText, CancellationToken cancellationToken) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var view = new ConfirmationDialogView { Message = message, ConfirmButtonText = confirmButtonText };
            var dialog = new Window
            {
                Title = title,
                Content = view,
                Width = 420,
                MinHeight = 150,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            view.Confirmed += (_, _) => dialog.Close(true);
            view.Cancelled += (_, _) => dialog.Close(false);
            await using var registration = cancellationToken.Register(() => Dispatcher.UIThread.Post(() => dialog.Close(false)));
            return await dialog.ShowDialog<bool>(AvaloniaWindows.Owner());
        });
}
