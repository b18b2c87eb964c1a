/*
 * Tests contracts of the Windows tooling. It covers camera selection parsing and redirection
 * plans, credential target strings, static virtual channel names and the shadow launch plan. It
 * also covers the manual validation runner with its bounded JSON, and the runtime audit's
 * truncation. The Environment double fixes what discovery reports, so the checklist's environment
 * values are known in advance.
 */
using System.Text.Json;
using XRemote.Abstractions;
using XRemote.Windows;
using XRemote.Windows.Audit;
using XRemote.Windows.Credentials;
using XRemote.Windows.Shadow;
using XRemote.Windows.Validation;

namespace XRemote.Tests;

public sealed class WindowsToolTests
{
    [Fact]
    public void Camera_selections_plans_credential_targets_and_channel_names_follow_their_contracts()
    {
        // The prefix matches without regard to case, but an empty value after the colon or an
        // unknown prefix fails to parse.
        Assert.True(CameraSelection.TryParse("INSTANCE:usb#1", out var instance));
        Assert.Equal(new CameraSelection(CameraSelectionKind.InstanceId, "usb#1"), instance);
        Assert.False(CameraSelection.TryParse("instance:", out _));
        Assert.False(CameraSelection.TryParse("other:x", out _));
        // The plan begins with a ClearCollection step with an empty value. The entry * becomes
        // RedirectAll, and symbolic:a:b keeps everything after the first colon, a:b. An entry with
        // an empty prefix throws.
        Assert.Equal(
            [new(CameraRedirectionOperationKind.ClearCollection, ""), new(CameraRedirectionOperationKind.RedirectAll, "*"), new(CameraRedirectionOperationKind.RedirectSymbolicLink, "a:b")],
            CameraRedirectionPlan.Create(["*", "symbolic:a:b"]));
        Assert.Throws<ArgumentException>(() => CameraRedirectionPlan.Create([":x"]));

        var profile = Guid.NewGuid();
        Assert.Equal($"xremote:{profile:D}:gateway", CredentialTarget.Gateway(profile).Value);
        var staged = CredentialTarget.Staged(profile, CredentialKind.Host);
        Assert.Equal(staged, CredentialTarget.Parse(staged.Value));
        // The profile id must be in lowercase D format: the same target with an uppercase id does
        // not parse.
        Assert.False(CredentialTarget.TryParse($"xremote:{profile.ToString("D").ToUpperInvariant()}:host", out _));
        Assert.Throws<FormatException>(() => CredentialTarget.Parse($"xremote:{Guid.Empty:D}:host"));

        Assert.True(StaticVirtualChannelContract.IsValidName("WTSVCHN"));
        // WTSVCHN, with seven characters, passes and TOOLONGX, with eight, fails; CH1 is also
        // refused.
        Assert.False(StaticVirtualChannelContract.IsValidName("TOOLONGX") || StaticVirtualChannelContract.IsValidName("CH1"));
    }

    [Fact]
    public void Shadow_plan_brackets_IPv6_and_refuses_other_ports()
    {
        // An IPv6 host is bracketed in the /v argument, the session id goes to /shadow, and the
        // third request value, true, adds /control.
        var plan = WindowsShadowLauncher.Plan(new WindowsShadowRequest(new RdpEndpoint { CanonicalUri = "rdp://[fe80::1]", Host = "fe80::1", Port = 3389 }, 2, true, false));
        Assert.Equal(["/v:[fe80::1]", "/shadow:2", "/control"], plan.Value!.Arguments);
        Assert.EndsWith("mstsc.exe", plan.Value.Executable);

        var other = WindowsShadowLauncher.Plan(new WindowsShadowRequest(new RdpEndpoint { CanonicalUri = "rdp://host:3390", Host = "host", Port = 3390 }, 2, false, true));
        // Port 3389 is planned above, while port 3390 fails with CapabilityUnsupported instead of
        // producing arguments.
        Assert.Equal(FailureKind.CapabilityUnsupported, other.Failure);
    }

    [Fact]
    public void Manual_validation_builds_a_checklist_merges_hash_bound_outcomes_and_bounds_its_json()
    {
        var runner = new WindowsManualValidationRunner(new Environment());
        var checklist = runner.CreateChecklist();
        Assert.Equal(10, checklist.Items.Count);
        Assert.All(checklist.Items, item => Assert.Equal(ManualValidationStatus.NotRun, item.Status));

        var hash = new string('a', 64);
        // camera is the second checklist item, so a Blocked outcome with a lowercase 64-character
        // hash and a reason lands at index 1. An uppercase hash, the audio Fail outcome shown and
        // an unknown id all throw ArgumentException.
        var merged = runner.Merge(checklist, [new("camera", ManualValidationStatus.Blocked, hash, "device-unavailable")]);
        Assert.Equal((ManualValidationStatus.Blocked, hash), (merged.Items[1].Status, merged.Items[1].EvidenceSha256));
        Assert.Throws<ArgumentException>(() => runner.Merge(checklist, [new("camera", ManualValidationStatus.Pass, hash.ToUpperInvariant())]));
        Assert.Throws<ArgumentException>(() => runner.Merge(checklist, [new("audio", ManualValidationStatus.Fail, hash, "because")]));
        Assert.Throws<ArgumentException>(() => runner.Merge(checklist, [new("unknown", ManualValidationStatus.Pass, hash)]));

        using var json = JsonDocument.Parse(runner.ToBoundedJson(merged));
        // The checklist JSON uses camelCase names and writes statuses as integers.
        Assert.Equal("10.0.22631.0", json.RootElement.GetProperty("environment").GetProperty("osVersion").GetString());
        Assert.Equal((int)ManualValidationStatus.Blocked, json.RootElement.GetProperty("items")[1].GetProperty("status").GetInt32());

        // An audit that does not fit drops its interface evidence and says it was truncated.
        var members = Enumerable.Range(0, 4096).Select(index => "Member" + index).ToArray();
        var audit = new ActiveXRuntimeAuditResult(true, "10.0.22631.0", 22631, ActiveXClientGeneration.MsRdpClient11, "1.0",
            Enumerable.Range(0, 20).Select(index => new ActiveXRuntimeInterfaceEvidence("IMsRdp" + index, Guid.NewGuid().ToString("D"), members)).ToArray(), [], false, null);
        using var bounded = JsonDocument.Parse(new ActiveXRuntimeAuditor().ToBoundedJson(audit));
        Assert.True(bounded.RootElement.GetProperty("Truncated").GetBoolean());
        Assert.Equal(0, bounded.RootElement.GetProperty("Interfaces").GetArrayLength());
    }

    private sealed class Environment : IWindowsValidationEnvironmentSource
    {
        public ManualValidationEnvironment Discover() => new("10.0.22631.0", 22631, ActiveXClientGeneration.MsRdpClient11, 2, 1, 0, 1, 0, 1, 1, true);
    }
}
