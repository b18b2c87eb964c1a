/*
 * Binds a session-tab collection to the open-sessions list and keeps that list's panel visible
 * only while the collection holds two or more tabs. The constructor loads the layout and looks up
 * both named controls. AttachTabs swaps the bound collection and its change subscription, and
 * every change then recomputes visibility.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using XRemote.App.ViewModels;

namespace XRemote.App.Views;

/// <summary>
/// 메인 창 옆에 펼쳐지는 저장된 연결 오버레이 창.
/// 상단에 열린 연결 목록(2개 이상일 때만 표시)을, 그 아래에 프로필 리스트/편집기(<see cref="ProfilePaneView"/>)를 노출한다.
/// </summary>
public sealed partial class SessionNavigationWindow : Window
{
    /// <summary>
    /// May be null if the layout lacks the named control, so every use is null-checked.
    /// </summary>
    private readonly ItemsControl? openSessions;
    private readonly StackPanel? openSessionsPanel;
    private System.Collections.ObjectModel.ObservableCollection<SessionTabViewModel>? tabs;

    public SessionNavigationWindow()
    {
        AvaloniaXamlLoader.Load(this);
        openSessions = this.FindControl<ItemsControl>("OpenSessions");
        openSessionsPanel = this.FindControl<StackPanel>("OpenSessionsPanel");
    }

    internal void AttachTabs(System.Collections.ObjectModel.ObservableCollection<SessionTabViewModel>? value)
    {
        // Reattaching the same collection only refreshes visibility, so the change handler is not
        // subscribed twice.
        if (tabs == value)
        {
            UpdateVisibility();
            return;
        }

        // Detach from the previous collection so its later changes no longer toggle this window's
        // panel.
        if (tabs is not null)
            tabs.CollectionChanged -= OnTabsChanged;
        tabs = value;
        if (tabs is not null)
            tabs.CollectionChanged += OnTabsChanged;
        if (openSessions is not null)
            openSessions.ItemsSource = tabs;
        UpdateVisibility();
    }

    private void OnTabsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateVisibility();
    }

    private void UpdateVisibility()
    {
        if (openSessionsPanel is not null)
            openSessionsPanel.IsVisible = tabs?.Count > 1;
    }
}
