/*
 * Describes how a remote application is launched. Program is required, so every object initializer
 * must set it, while all other members stay optional.
 */
namespace XRemote.Abstractions;

public sealed record RemoteApplicationOptions
{
    public required string Program { get; init; }
    public string? Name { get; init; }
    public string? Icon { get; init; }
    public string? File { get; init; }
    public string? Guid { get; init; }
    public string? CommandLine { get; init; }
    public int CommandLineSetting { get; init; }
}
