using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using XRemote.App.Reporting;
using XRemote.App.ViewModels;

namespace XRemote.App.Views;

public sealed partial class ShellView : UserControl
{
}
