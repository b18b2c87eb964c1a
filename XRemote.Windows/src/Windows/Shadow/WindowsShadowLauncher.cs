/*
 * Builds and starts a Windows mstsc.exe command line that shadows a session on a remote desktop
 * host. Plan checks the request and turns it into the executable path, the argument list and the
 * limitation text. Launch calls Plan first, then starts that process and returns its process id,
 * mapping start failures to NetworkUnavailable results.
 */
using System.ComponentModel;
using System.Diagnostics;
using XRemote.Abstractions;

namespace XRemote.Windows.Shadow;

public sealed record WindowsShadowLaunchPlan(
    string Executable,
    IReadOnlyList<string> Arguments,
    string Limitation);

public static class WindowsShadowLauncher
{
    public const string Limitation = "Microsoft RDP ActiveX는 session shadow API를 제공하지 않아 Windows mstsc.exe에 위임합니다. 대상 서버 정책, 관리자 권한 및 사용자 동의 요구는 우회하지 않습니다.";

    public static Result<WindowsShadowLaunchPlan> Plan(WindowsShadowRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var endpoint = request.Endpoint;
        // Only the default RDP port passes; for example, port 3390 returns CapabilityUnsupported
        // and no plan is built.
        if (endpoint.Port != 3389)
        {
            return Result<WindowsShadowLaunchPlan>.Fail(FailureKind.CapabilityUnsupported, "세션 Shadow: mstsc shadow 모드는 비기본 RDP 포트를 명시적으로 지원하지 않습니다.");
        }

        // A host that contains a colon, such as the IPv6 literal ::1, becomes [::1], so /v: does
        // not read part of the address as a port.
        var host = endpoint.Host.Contains(':') ? "[" + endpoint.Host + "]" : endpoint.Host;
        var args = new List<string> { "/v:" + host, $"/shadow:{request.SessionId}" };
        if (request.Control) args.Add("/control");
        if (request.NoConsentPrompt) args.Add("/noConsentPrompt");
        var executable = Path.Combine(Environment.SystemDirectory, "mstsc.exe");
        return Result<WindowsShadowLaunchPlan>.Success(new WindowsShadowLaunchPlan(executable, args, Limitation));
    }

    public static Result<int> Launch(WindowsShadowRequest request)
    {
        var plan = Plan(request);
        if (!plan.IsSuccess) return Result<int>.Fail(plan.Failure!.Value, plan.Message);
        try
        {
            // ArgumentList needs UseShellExecute false, and each argument is added separately so
            // the runtime quotes it.
            var start = new ProcessStartInfo(plan.Value!.Executable) { UseShellExecute = false };
            foreach (var argument in plan.Value.Arguments) start.ArgumentList.Add(argument);
            // Disposing the Process only releases the handle; mstsc keeps running under the
            // returned id.
            using var process = Process.Start(start);
            return process is null ? Result<int>.Fail(FailureKind.NetworkUnavailable, "세션 Shadow: Windows mstsc 프로세스를 시작하지 못했습니다.") : Result<int>.Success(process.Id);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return Result<int>.Fail(FailureKind.NetworkUnavailable, "세션 Shadow: Windows mstsc 프로세스를 시작할 수 없습니다.");
        }
    }
}
