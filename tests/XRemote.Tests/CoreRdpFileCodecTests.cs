/*
 * Exercises RdpFileCodec end to end: a signed .rdp text is parsed, checked field by field, written
 * back and parsed again. A second test covers refused input and a signature without its scope. The
 * round trip depends on Write leaving out the password and signature lines while keeping unknown
 * entries. Because of that, the re-parsed import has equal options and no warnings.
 */
using XRemote.Abstractions;
using XRemote.Core;

namespace XRemote.Tests;

public sealed class CoreRdpFileCodecTests
{
    /// <summary>
    /// Holds one line for each kind of handling: mapped options, a password blob that must not
    /// survive, a setting that only warns, an unknown entry to keep, and a line without the
    /// name:type:value shape. The blank line makes 'not a setting' the fifteenth line, which is the
    /// number the warning must cite.
    /// </summary>
    private const string SignedFile = """
        full address:s:Host.Example:3390
        username:s:alice
        screen mode id:i:2
        desktopwidth:i:1920
        desktopheight:i:1080
        audiomode:i:1
        keyboardhook:i:2
        drivestoredirect:s:C:\;DynamicDrives
        gatewayhostname:s:gw.example:443
        gatewayusagemethod:i:1
        password 51:b:01000000D08C9DDF
        smartrawprinters:i:1
        custom setting:s:kept as is

        not a setting
        signscope:s:Full Address,Username
        signature:s:AQABAAEAAAA
        """;

    [Fact]
    public void Rdp_file_round_trips_options_and_unknown_entries_without_secrets_or_signature()
    {
        var parsed = RdpFileCodec.Parse(SignedFile);
        Assert.True(parsed.IsSuccess, parsed.Message);
        var import = parsed.Value!;
        // The host is lowercased in the canonical URI, and the non-default port 3390 from the file
        // is kept.
        Assert.Equal("rdp://host.example:3390", import.Endpoint.CanonicalUri);
        Assert.Equal("alice", import.UserNameHint);
        var display = import.Options.Display;
        Assert.True(display.FullScreen);
        // In this file, screen mode id 2 gives full screen and keyboardhook 2 gives
        // FullScreenOnly.
        Assert.Equal((1920, 1080, KeyboardHookMode.FullScreenOnly), (display.Width, display.Height, display.KeyboardHook));
        Assert.Equal(AudioPlaybackMode.RemoteComputer, import.Options.Redirection.AudioPlaybackMode);
        Assert.True(import.Options.Redirection.RedirectDynamicDrives);
        // drivestoredirect is split on ';'. The first part becomes a selected drive, and
        // DynamicDrives sets the dynamic flag instead of being listed as a drive.
        Assert.Equal(["C:\\"], import.Options.Redirection.SelectedDrives);
        // gatewayusagemethod 1 maps to Always, and the gateway host with port 443 becomes an rdp
        // URI.
        Assert.Equal((RdpGatewayUsageMethod.Always, "rdp://gw.example:443"), (import.GatewayUsageMethod, import.Options.Gateway!.Endpoint!.CanonicalUri));
        Assert.Equal([new RdpFileEntry("custom setting", 's', "kept as is")], import.UnknownEntries);
        Assert.Contains(import.Warnings, w => w.Contains("password 51"));
        Assert.Contains(import.Warnings, w => w.Contains("Windows App 전용 프린터"));
        Assert.Contains(import.Warnings, w => w.Contains("15번째 줄"));
        // The signature is reported but not checked, and signscope is split on commas with the
        // case of the file kept.
        Assert.Equal(RdpFileSignatureState.PresentUnverified, import.SecurityInfo.SignatureState);
        Assert.Equal(["Full Address", "Username"], import.SecurityInfo.SignedSettingNames);
        // The imported options must still pass the profile rules once they are placed on a
        // profile.
        var profile = Profile("imported") with { Endpoint = import.Endpoint, Options = import.Options };
        Assert.True(ProfileValidator.Validate(profile).IsSuccess);

        var written = RdpFileCodec.Write(import).Value!;
        Assert.DoesNotContain("password", written, StringComparison.OrdinalIgnoreCase);
        // This check is case-sensitive, so it catches both the signscope and the signature keys.
        Assert.DoesNotContain("sign", written);
        // Unknown entries are written last, with CR LF line endings.
        Assert.EndsWith("custom setting:s:kept as is\r\n", written);
        var again = RdpFileCodec.Parse(written).Value!;
        Assert.Equal((import.Endpoint, import.UserNameHint, import.Options, import.GatewayUsageMethod), (again.Endpoint, again.UserNameHint, again.Options, again.GatewayUsageMethod));
        Assert.Equal(import.UnknownEntries, again.UnknownEntries);
        // Nothing that raised a warning was written, so the second parse raises none.
        Assert.Empty(again.Warnings);
        Assert.Equal(RdpFileSignatureState.Unsigned, again.SecurityInfo.SignatureState);
    }

    [Fact]
    public void Rdp_file_without_address_fails_and_half_a_signature_is_malformed()
    {
        // A file with no address fails, and the message names the missing key.
        var missing = RdpFileCodec.Parse("username:s:alice\r\n");
        Assert.Equal(FailureKind.InvalidInput, missing.Failure);
        Assert.Contains("full address", missing.Message);
        Assert.Equal(FailureKind.InvalidInput, RdpFileCodec.Parse("full address:s:user@host").Failure);
        // A signature without signscope is Malformed, and the signature line is not kept as an
        // unknown entry.
        var half = RdpFileCodec.Parse("full address:s:host\r\nsignature:s:AAAA\r\n").Value!;
        Assert.Equal(RdpFileSignatureState.Malformed, half.SecurityInfo.SignatureState);
        Assert.Empty(half.UnknownEntries);
        // A value containing CR LF would become a separate line when written, so Write refuses the
        // entry.
        Assert.False(RdpFileCodec.Write(half with { UnknownEntries = [new("note", 's', "a\r\nusername:s:x")] }).IsSuccess);
    }
}
