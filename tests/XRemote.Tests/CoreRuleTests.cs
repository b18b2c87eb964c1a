/*
 * Checks the core rule classes one at a time: the command-line parser, the activation URI, the
 * portable profile codec, the profile validator, the endpoint parser, the USB selection policy,
 * the diagnostic bundle and the property inventory. Most cases feed refused input and compare the
 * returned FailureKind rather than expecting an exception. Accepted input is checked by comparing
 * the parsed values as tuples.
 */
using System.Text;
using System.Text.Json.Nodes;
using XRemote.Abstractions;
using XRemote.Core;
using XRemote.Core.Diagnostics;

namespace XRemote.Tests;

public sealed class CoreRuleTests
{
    [Fact]
    public void Mstsc_command_lines_parse_into_commands_and_a_conflicting_pair_is_refused()
    {
        // /w and /h without /f leave FullScreen false. /g fills both GatewayEndpoint and the
        // gateway options with the same endpoint.
        var connect = MstscCommandLineParser.Parse(["/v:Host.Example:3390", "/w:1600", "/h:900", "/admin", "/public", "/g:gw.example"]).Value!;
        Assert.Equal((MstscCommandKind.Connect, "rdp://host.example:3390"), (connect.Kind, connect.Endpoint!.CanonicalUri));
        Assert.Equal((1600, 900, false), (connect.Options.Display.Width, connect.Options.Display.Height, connect.Options.Display.FullScreen));
        Assert.True(connect.Options.Session.AdministrativeSession && connect.Options.Session.PublicMode);
        Assert.Equal(connect.GatewayEndpoint, connect.Options.Gateway!.Endpoint);
        // A '-' prefix is accepted in the same way as '/'.
        Assert.True(MstscCommandLineParser.Parse(["-v:host", "/f"]).Value!.Options.Display.FullScreen);

        // /edit takes the file name from the next argument, not from text after a colon.
        var edit = MstscCommandLineParser.Parse(["/edit", "office.rdp"]).Value!;
        Assert.Equal((MstscCommandKind.Edit, "office.rdp"), (edit.Kind, edit.ConnectionFile));
        Assert.Equal(MstscCommandKind.ListMonitors, MstscCommandLineParser.Parse(["/l"]).Value!.Kind);
        Assert.Equal(MstscCommandKind.Help, MstscCommandLineParser.Parse(["/?"]).Value!.Kind);
        // /shadow carries the session id after the colon as an unsigned number, and /control sets
        // the control flag.
        var shadow = MstscCommandLineParser.Parse(["/shadow:3", "/v:host", "/control"]).Value!;
        Assert.Equal((MstscCommandKind.Shadow, 3u, true), (shadow.Kind, shadow.ShadowSessionId, shadow.ControlShadowSession));

        // /span and /multimon together are refused with a fixed message instead of one being
        // chosen over the other.
        var conflict = MstscCommandLineParser.Parse(["/v:host", "/span", "/multimon"]);
        Assert.Equal((FailureKind.InvalidInput, "/span과 /multimon은 동시에 사용할 수 없습니다."), (conflict.Failure!.Value, conflict.Message));
        // A password switch makes the whole command line fail.
        Assert.False(MstscCommandLineParser.Parse(["/v:host", "/p:secret"]).IsSuccess);
    }

    [Fact]
    public void Activation_uri_selects_only_an_existing_profile_id()
    {
        var id = Guid.NewGuid();
        Assert.Equal(id, ProfileActivationUri.Parse($"xremote://profile/{id}").Value);
        foreach (var refused in new[] { $"xremote://profile/{id}?connect=1", $"xremote://other/{id}", $"https://profile/{id}", $"xremote://profile/{{{id}}}", $"xremote://profile/{Guid.Empty}" })
            Assert.Equal(FailureKind.InvalidInput, ProfileActivationUri.Parse(refused).Failure);
    }

    [Fact]
    public void Portable_profile_moves_between_platforms_without_credential_references()
    {
        // Both credential references are set so the test can check that the export leaves both
        // out.
        var profile = Profile("office") with
        {
            CredentialReference = "xremote:host:1",
            Options = new ConnectionOptions { Gateway = new GatewayOptions { Endpoint = RdpEndpointParser.Parse("rdp://gw.example:443").Value, CredentialReference = "xremote:gateway:1" } },
        };
        RdpFileEntry[] unknown = [new("custom setting", 's', "kept")];
        var exported = PortableProfileCodec.Export(profile, unknown, ProfilePlatform.Windows).Value!;
        Assert.DoesNotContain("xremote:host:1", exported);
        Assert.DoesNotContain("xremote:gateway:1", exported);

        foreach (var target in new[] { ProfilePlatform.Windows, ProfilePlatform.Android })
        {
            // Import on each target clears both references and lists them for re-entry, host first
            // and then gateway. The gateway endpoint and the unknown RDP entries come through
            // unchanged.
            var imported = PortableProfileCodec.Import(exported, target).Value!;
            Assert.Null(imported.Profile.CredentialReference);
            Assert.Null(imported.Profile.Options.Gateway!.CredentialReference);
            Assert.Equal(profile.Options.Gateway!.Endpoint, imported.Profile.Options.Gateway.Endpoint);
            Assert.Equal(unknown, imported.UnknownRdpEntries);
            Assert.Equal(target, imported.Report.TargetPlatform);
            Assert.Equal(["CredentialReference", "Options.Gateway.CredentialReference"], imported.Report.Items.Where(i => i.Disposition == CompatibilityDisposition.CredentialReentryRequired).Select(i => i.SettingPath));
            // The report item for the whole Options path names the target platform.
            Assert.Contains(target == ProfilePlatform.Android ? "Android" : "Windows", imported.Report.Items.Single(i => i.SettingPath == "Options").Message);
        }
        // A password entry among the unknown entries makes Export fail.
        Assert.False(PortableProfileCodec.Export(profile, [new("password 51", 'b', "01")], ProfilePlatform.Android).IsSuccess);
        // Export writes the version as "version": 1 with a space. Changing it to 2 makes Import
        // report DataCorrupt.
        Assert.Equal(FailureKind.DataCorrupt, PortableProfileCodec.Import(exported.Replace("\"version\": 1", "\"version\": 2"), ProfilePlatform.Android).Failure);
        // A document whose preserved entries hold an empty one, or whose options hold no session, is refused.
        var document = JsonNode.Parse(exported)!;
        document["unknownRdpEntries"]!.AsArray().Add(null);
        Assert.Equal(FailureKind.DataCorrupt, PortableProfileCodec.Import(document.ToJsonString(), ProfilePlatform.Android).Failure);
        // The array held one entry, so index 1 is the null that was just added. The next failure
        // therefore comes from the null session alone.
        document["unknownRdpEntries"]!.AsArray().RemoveAt(1);
        document["profile"]!["options"]!["session"] = null;
        Assert.Equal(FailureKind.DataCorrupt, PortableProfileCodec.Import(document.ToJsonString(), ProfilePlatform.Android).Failure);
    }

    /// <summary>
    /// Each row pairs part of the expected message with one change to a profile. The changes are: a
    /// gateway without an endpoint, Remote Credential Guard together with restricted admin, a drive
    /// given as 'C:', an upper-case canonical URI, and KDC proxy name 'kdc.example:443'.
    /// </summary>
    public static TheoryData<string, Func<ConnectionProfile, ConnectionProfile>> InvalidProfiles => new()
    {
        { "게이트웨이", p => p with { Options = p.Options with { Gateway = new GatewayOptions() } } },
        { "Remote Credential Guard", p => p with { Options = p.Options with { Security = new SecurityOptions { EnableRemoteCredentialGuard = true, EnableRestrictedAdmin = true } } } },
        { "드라이브", p => p with { Options = p.Options with { Redirection = new RedirectionOptions { SelectedDrives = { "C:" } } } } },
        { "정규화", p => p with { Endpoint = p.Endpoint with { CanonicalUri = "rdp://HOST.example" } } },
        { "KDC Proxy", p => p with { Options = p.Options with { Security = new SecurityOptions { KdcProxyName = "kdc.example:443" } } } },
    };

    [Theory, MemberData(nameof(InvalidProfiles))]
    public void Validator_refuses_broken_rules(string messagePart, Func<ConnectionProfile, ConnectionProfile> broken)
    {
        // Each change is applied to a fresh profile, and the result must be InvalidInput with the
        // row's text in the message.
        var result = ProfileValidator.Validate(broken(Profile("p")));
        Assert.Equal(FailureKind.InvalidInput, result.Failure);
        Assert.Contains(messagePart, result.Message);
    }

    [Fact]
    public void Endpoint_parser_normalizes_hosts_and_refuses_other_forms()
    {
        // An IPv6 literal is lowercased and kept in brackets. A Unicode host is lowercased and
        // written in its punycode form. Port 3389 is left out of the canonical URI and is the
        // default when no port is given.
        Assert.Equal("rdp://[2001:db8::1]:3390", RdpEndpointParser.Parse("rdp://[2001:DB8::1]:3390").Value!.CanonicalUri);
        Assert.Equal(("rdp://xn--bcher-kva.example", 3389), (RdpEndpointParser.Parse("RDP://Bücher.example:3389").Value!.CanonicalUri, RdpEndpointParser.Parse("rdp://bücher.example").Value!.Port));
        // Refused forms: an empty string, another scheme, user info, a path, a query, a trailing
        // dot, and a 64-character label, one more than DNS allows.
        foreach (var refused in new[] { "", "http://host", "rdp://user@host", "rdp://host/path", "rdp://host?x=1", "rdp://host.", "rdp://" + new string('a', 64) + ".example" })
            Assert.Equal(FailureKind.InvalidInput, RdpEndpointParser.Parse(refused).Failure);
    }

    [Fact]
    public void Usb_selection_accepts_only_ordered_known_forms()
    {
        // The list may start with '*', followed by braced class GUIDs and device paths, and a
        // device path may start with '-'. '*' placed after another entry, a repeated '*', and a
        // form such as 'COM1' each make the list invalid.
        Assert.True(UsbDeviceSelectionPolicy.IsValid(["*", "{53f56307-b6bf-11d0-94f2-00a0c91efb8b}", "USB\\VID_046D&PID_C52B\\1", "-USB\\VID_1234&PID_0001\\2"]));
        Assert.False(UsbDeviceSelectionPolicy.IsValid(["USB\\VID_1\\A", "*"]));
        Assert.False(UsbDeviceSelectionPolicy.IsValid(["*", "*"]));
        Assert.False(UsbDeviceSelectionPolicy.IsValid(["COM1"]));
    }

    [Fact]
    public void Diagnostic_bundle_redacts_sensitive_fields_and_stays_within_its_bound()
    {
        var builder = new DiagnosticBundleBuilder();
        builder.AddException("session", new InvalidOperationException("secret detail"));
        // 600 events, each with a password field, a NativeDiagnostic hresult, a text of 3000-plus
        // characters with a line break, and a counter. Together they exceed MaximumBundleBytes, so
        // the bundle must truncate.
        for (var i = 0; i < 600; i++)
            builder.Add(new(DateTimeOffset.UtcNow, "session", "warning",
            [
                new("password", "hunter2"), new("hresult", "0x80004005", DiagnosticSensitivity.NativeDiagnostic),
                new("text", "line\r\n" + new string('x', 3000)), new("count", i),
            ]));
        var bytes = builder.Build();
        var json = Encoding.UTF8.GetString(bytes);
        // The output stays within the byte bound and is flagged as truncated. Password and
        // NativeDiagnostic values are redacted, and the exception keeps its type name but not its
        // message. No escaped CR LF remains, and texts are cut to MaximumTextLength.
        Assert.True(bytes.Length <= DiagnosticBundleBuilder.MaximumBundleBytes);
        Assert.Contains("\"truncated\":true", json);
        Assert.Contains("[REDACTED]", json);
        Assert.DoesNotContain("hunter2", json);
        Assert.DoesNotContain("0x80004005", json);
        Assert.Contains("System.InvalidOperationException", json);
        Assert.DoesNotContain("secret detail", json);
        Assert.DoesNotContain("line\\r\\n", json);
        Assert.DoesNotContain(new string('x', DiagnosticBundleBuilder.MaximumTextLength + 1), json);
    }

    [Fact]
    public void Property_inventory_lookup_ignores_case_and_keeps_unsupported_reasons()
    {
        // Lookup ignores case but returns the entry's lower-case key. An unknown key returns false
        // with a null result.
        Assert.True(MicrosoftRdpPropertyInventory.TryGet("Screen Mode ID", out var mapped));
        Assert.Equal(("screen mode id", RdpPropertyDisposition.Mapped), (mapped.Key, mapped.Disposition));
        Assert.True(MicrosoftRdpPropertyInventory.TryGet("desktopscalefactor", out var unsupported));
        Assert.Equal(RdpPropertyDisposition.ExplicitUnsupported, unsupported.Disposition);
        // ExplicitUnsupported entries carry a reason text.
        Assert.Contains("deprecated", unsupported.Reason);
        Assert.False(MicrosoftRdpPropertyInventory.TryGet("no such key", out var missing));
        Assert.Null(missing);
    }
}
