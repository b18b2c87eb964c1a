namespace XRemote.Abstractions;

/// <summary>All settings shared by every launch path, organized by behavior area.</summary>
public sealed record ConnectionOptions
{
    /// <summary>
    /// Each group starts as a fresh instance, so a default options object has no null groups.
    /// </summary>
    public DisplayOptions Display { get; init; } = new();
    public RedirectionOptions Redirection { get; init; } = new();
    public GatewayOptions? Gateway { get; init; }
    public SecurityOptions Security { get; init; } = new();
    public ExperienceOptions Experience { get; init; } = new();
    public SessionOptions Session { get; init; } = new();
    public RemoteApplicationOptions? RemoteApplication { get; init; }
}
