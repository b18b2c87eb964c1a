/*
 * Checks a USB selection list for size, uniqueness, the characters each entry uses, and the order
 * of entry kinds.
 */
namespace XRemote.Core;

/// <summary>Canonical USB redirection operator grammar.</summary>
public static class UsbDeviceSelectionPolicy
{
    public static bool IsValid(IReadOnlyList<string> values)
    {
        // The duplicate check ignores case, so "usb\\a\\b" and "USB\\A\\B" count as duplicates.
        if (values.Count > 64 || values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Count) return false;
        var rank = -1;
        foreach (var value in values)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || value.Any(char.IsControl)) return false;
            var current = Rank(value);
            // Ranks must never decrease, and equal ranks may repeat. For example, "*", "{guid}",
            // "USB\\A\\B" ranks 0, 1, 2 and passes. "USB\\A\\B", "*" fails because 0 is less than
            // 2.
            if (current == int.MaxValue || current < rank) return false;
            rank = current;
        }
        return true;
    }

    private static int Rank(string value)
    {
        if (value == "*") return 0;
        if (value.Length == 38 && value[0] == '{' && value[^1] == '}' && Guid.TryParse(value, out _)) return 1;

        if (value.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
        {
            // At least two backslashes are needed, so "USB\\VID" alone falls through to the
            // invalid rank.
            if (value.Count(character => character == '\\') >= 2) return 2;
        }

        if (value.StartsWith("-USB\\", StringComparison.OrdinalIgnoreCase))
        {
            if (value.Count(character => character == '\\') >= 2) return 3;
        }

        return int.MaxValue;
    }
}
