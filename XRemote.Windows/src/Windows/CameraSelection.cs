/*
 * Parses camera selection text. "*" selects all cameras, an "instance:" or "symbolic:" prefix
 * (matched case-insensitively) picks the kind, and text without a colon is taken as a symbolic
 * link.
 */
namespace XRemote.Windows;

public sealed record CameraSelection(
    CameraSelectionKind Kind,
    string Value)
{
    public static bool TryParse(string? text, out CameraSelection? selection)
    {
        selection = null;
        // Matched before validation, so "*" always succeeds.
        if (text == "*")
        {
            selection = new(CameraSelectionKind.All, "*");
            return true;
        }
        // Rejects blank text, more than 512 characters, or any control character.
        if (string.IsNullOrWhiteSpace(text) || text.Length is < 1 or > 512 ||
            text.Any(char.IsControl))
        {
            return false;
        }
        int split = text.IndexOf(':');
        // A selection without a prefix is a bare camera symbolic link.
        if (split < 0)
        {
            selection = new(CameraSelectionKind.SymbolicLink, text);
            return true;
        }
        // The first colon splits the text, so "symbolic:a:b" keeps "a:b" as the value, while ":x"
        // and "instance:" fail.
        if (split < 1 || split == text.Length - 1) return false;
        string value = text[(split + 1)..];
        if (value.Length > 480 || string.IsNullOrWhiteSpace(value)) return false;
        // An unknown prefix such as "usb:x" yields null, so the method returns false.
        selection = text[..split].ToLowerInvariant() switch
        {
            "instance" => new(CameraSelectionKind.InstanceId, value),
            "symbolic" => new(CameraSelectionKind.SymbolicLink, value),
            _ => null,
        };
        return selection is not null;
    }
}
