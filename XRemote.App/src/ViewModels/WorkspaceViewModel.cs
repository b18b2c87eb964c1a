using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using XRemote.Abstractions;

namespace XRemote.App.ViewModels;

/// <summary>
/// The window's session tabs, each with its own ShellViewModel over the shared stores. The
/// endpoints connected in any tab are passed to every tab, so each profile list marks them.
/// </summary>
public sealed class WorkspaceViewModel : INotifyPropertyChanged, IAsyncDisposable
{
    private readonly Func<ShellViewModel> createShell;
    private SessionTabViewModel activeTab;

    public WorkspaceViewModel(Func<ShellViewModel> createShell, ShellViewModel first)
    {
        this.createShell = createShell;
        activeTab = Add(first);
        activeTab.IsActive = true;
        NewTabCommand = new ParameterCommand(_ => OpenTab(null));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public ObservableCollection<SessionTabViewModel> Tabs { get; } = [];
    public ShellViewModel ActiveShell => activeTab.Shell;
    public ICommand NewTabCommand { get; }

    public void ForEachShell(Action<ShellViewModel> action)
    {
        foreach (var tab in Tabs.ToArray()) action(tab.Shell);
    }

    /// <summary>
    /// Opens a new tab and makes it active; given a profile, the new tab connects to it, in full
    /// screen when it is opened from a full-screen session.
    /// </summary>
    public SessionTabViewModel OpenTab(ConnectionProfile? profile)
    {
        var shell = createShell();
        // The last connection input belongs to the first tab; a new tab starts empty.
        shell.SkipDraftRestore = true;
        if (profile is not null && ActiveShell.IsFullScreen) shell.HoldFullScreenForNextConnect();
        var tab = Add(shell);
        Activate(tab);
        _ = StartAsync(shell, profile);
        return tab;
    }

    public void Activate(SessionTabViewModel tab)
    {
        if (ReferenceEquals(activeTab, tab)) return;
        activeTab.IsActive = false;
        activeTab = tab;
        tab.IsActive = true;
        // Another tab may have saved, deleted or connected profiles since this one last listed them.
        _ = tab.Shell.RefreshProfilesAsync();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveShell)));
    }

    /// <summary>Closes a tab once its session has ended gracefully. The last tab stays; the window closes instead.</summary>
    public async Task<bool> CloseTabAsync(SessionTabViewModel tab)
    {
        if (Tabs.Count < 2 || !Tabs.Contains(tab) || !await tab.Shell.RequestWindowCloseAsync(closingTab: true)) return false;
        var index = Tabs.IndexOf(tab);
        Remove(tab);
        if (ReferenceEquals(activeTab, tab)) Activate(Tabs[Math.Min(index, Tabs.Count - 1)]);
        await tab.Shell.DisposeAsync();
        return true;
    }

    /// <summary>
    /// Before the window closes: several open sessions are confirmed once for all, a single one
    /// with its own question; each then ends gracefully. False keeps the window open.
    /// </summary>
    public async Task<bool> RequestWindowCloseAsync()
    {
        var open = Tabs.Where(tab => tab.Shell.IsSessionActive).ToArray();
        if (open.Length > 1 && !await ActiveShell.ConfirmCloseAllSessionsAsync(open.Length)) return false;
        foreach (var tab in open)
            if (!await tab.Shell.RequestWindowCloseAsync(confirm: open.Length == 1)) return false;
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        var tabs = Tabs.ToArray();
        foreach (var tab in tabs) Remove(tab);
        foreach (var tab in tabs) await tab.Shell.DisposeAsync();
    }

    private static async Task StartAsync(ShellViewModel shell, ConnectionProfile? profile)
    {
        try
        {
            await shell.InitializeAsync();
            if (profile is not null && !shell.LifetimeToken.IsCancellationRequested)
                await shell.ConnectSavedProfileAsync(profile.ProfileId);
        }
        catch (OperationCanceledException) when (shell.LifetimeToken.IsCancellationRequested)
        {
            // 탭을 닫아 중단된 경우입니다.
        }
    }

    private SessionTabViewModel Add(ShellViewModel shell)
    {
        var tab = new SessionTabViewModel(shell, Activate, CloseTabAsync);
        shell.OpenInNewTab = profile => OpenTab(profile);
        shell.ActivateTabFor = ActivateTabFor;
        shell.PropertyChanged += OnShellPropertyChanged;
        shell.SetConnectedEndpoints(ConnectedEndpoints());
        Tabs.Add(tab);
        return tab;
    }

    private void Remove(SessionTabViewModel tab)
    {
        tab.Shell.PropertyChanged -= OnShellPropertyChanged;
        tab.Shell.OpenInNewTab = null;
        tab.Shell.ActivateTabFor = null;
        tab.Detach();
        Tabs.Remove(tab);
        PassConnectedEndpoints();
    }

    /// <summary>A tab already connected or connecting to the endpoint is brought forward instead of a second connection.</summary>
    private bool ActivateTabFor(ConnectionProfile profile)
    {
        var tab = Tabs.FirstOrDefault(item => string.Equals(
            item.Shell.SessionEndpointUri, profile.Endpoint.CanonicalUri, StringComparison.OrdinalIgnoreCase));
        if (tab is null) return false;
        Activate(tab);
        return true;
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.IsSessionActive) or nameof(ShellViewModel.SessionEndpointUri))
            PassConnectedEndpoints();
    }

    private IReadOnlySet<string> ConnectedEndpoints() => Tabs
        .Where(tab => tab.Shell.IsSessionActive && tab.Shell.SessionEndpointUri is not null)
        .Select(tab => tab.Shell.SessionEndpointUri!)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private void PassConnectedEndpoints()
    {
        var endpoints = ConnectedEndpoints();
        ForEachShell(shell => shell.SetConnectedEndpoints(endpoints));
    }
}

/// <summary>One tab of the workspace: its shell, its title and whether its session is connected.</summary>
public sealed class SessionTabViewModel : INotifyPropertyChanged
{
    private bool isActive;

    internal SessionTabViewModel(ShellViewModel shell, Action<SessionTabViewModel> activate,
        Func<SessionTabViewModel, Task<bool>> close)
    {
        Shell = shell;
        ActivateCommand = new ParameterCommand(_ => activate(this));
        CloseCommand = new AsyncDelegateCommand(() => close(this));
        shell.PropertyChanged += OnShellPropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public ShellViewModel Shell { get; }
    public string Title => Shell.SessionTabTitle;
    public string ToolTip => Shell.SessionWindowTarget ?? Title;
    public bool IsConnected => Shell.IsSessionActive;
    public ICommand ActivateCommand { get; }
    public ICommand CloseCommand { get; }

    public bool IsActive
    {
        get => isActive;
        internal set
        {
            if (isActive == value) return;
            isActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
        }
    }

    internal void Detach() => Shell.PropertyChanged -= OnShellPropertyChanged;

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The title follows the editor and the session, so every change of the shell refreshes it.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolTip)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected)));
    }
}
