/*
 * Wraps one ConnectionProfile for display in a list and derives its text on every read from the
 * profile's endpoint, user hint and most recent connection attempt. IsConnected is the only state
 * the view model owns, and it is the only property that raises PropertyChanged. The other
 * properties follow Profile but never announce their own changes.
 */
using System.ComponentModel;
using XRemote.Abstractions;

namespace XRemote.App.ViewModels;

public sealed class ProfileItemViewModel : INotifyPropertyChanged
{
    private bool isConnected;

    public ProfileItemViewModel(ConnectionProfile profile)
    {
        Profile = profile;
    }

    public ConnectionProfile Profile { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid ProfileId => Profile.ProfileId;
    public string DisplayName => Profile.DisplayName;
    public string Endpoint => Profile.Endpoint.CanonicalUri.StartsWith("rdp://", StringComparison.OrdinalIgnoreCase) ? Profile.Endpoint.CanonicalUri[6..] : Profile.Endpoint.CanonicalUri;
    /// <summary>
    /// Only null falls back to the label here, so an empty hint stays empty, whereas Details also
    /// treats an empty hint as missing.
    /// </summary>
    public string UserNameHint => Profile.UserNameHint ?? "사용자 지정 안 됨";
    public string Details
    {
        get
        {
            var userName = string.IsNullOrEmpty(Profile.UserNameHint) ? "사용자 지정 안 됨" : Profile.UserNameHint;
            var displayName = Profile.DisplayName.Trim();
            // The display name is dropped when it is blank or only repeats the host or the shown
            // Endpoint. For example, a trimmed name "HOST" with host "host" yields just the user
            // name.
            if (displayName.Length == 0 ||
                string.Equals(displayName, Profile.Endpoint.Host, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(displayName, Endpoint, StringComparison.OrdinalIgnoreCase))
            {
                return userName;
            }

            return $"{displayName} · {userName}";
        }
    }

    /// <summary>
    /// The attempt time is converted to local time and formatted with the general short "g"
    /// pattern, followed by the outcome label.
    /// </summary>
    public string LastResult =>
        Profile.RecentConnection is null
            ? "최근 연결 없음"
            : $"{Profile.RecentConnection.AttemptedAtUtc.LocalDateTime:g} · {Outcome(Profile.RecentConnection.Outcome)}";
    public bool IsFavorite => false;
    public bool HasStoredCredential => Profile.CredentialReference is not null;
    public bool IsConnected
    {
        get => isConnected;
        set
        {
            // Assigning the current value again returns early, so bindings see no redundant change
            // event.
            if (isConnected == value)
            {
                return;
            }

            isConnected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsConnected)));
        }
    }

    /// <summary>
    /// Any value outside the three named outcomes falls through to the failure label.
    /// </summary>
    private static string Outcome(ConnectionAttemptOutcome value) => value switch
    {
        ConnectionAttemptOutcome.Succeeded => "성공",
        ConnectionAttemptOutcome.Failed => "실패",
        ConnectionAttemptOutcome.Cancelled => "취소",
        _ => "실패"
    };
}
