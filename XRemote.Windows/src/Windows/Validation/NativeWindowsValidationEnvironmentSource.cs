/*
 * Takes a snapshot of the local machine for the manual validation checklist. It records the OS
 * version and build, the ActiveX control generation from a registry probe, and the monitor count.
 * It also records fixed and removable drive counts, value counts under the user's Devices key and
 * the SERIALCOMM device map, and waveform input and output device counts from winmm. Each Discover
 * call runs every probe again, one after another, and nothing is kept between calls.
 */
using XRemote.Windows.Displays;
using XRemote.Windows.Audit;
using System.Runtime.InteropServices;
namespace XRemote.Windows.Validation;
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
sealed class NativeWindowsValidationEnvironmentSource : IWindowsValidationEnvironmentSource {
    public ManualValidationEnvironment Discover() {
        var version = Environment.OSVersion.Version;
        var axGeneration = new ActiveXCapabilityProbe().Probe(new WindowsRegistryActiveXRegistrationSource()).Generation;
        var monitors = new WindowsMonitorEnumerator(null).List();
        var drives = DriveInfo.GetDrives();
        var runtime = new ActiveXRuntimeAuditor().Audit();
        // A failed monitor enumeration counts as zero monitors. CameraApiObserved is true only when
        // the runtime audit lists the camera collection interface by exact name.
        return new(version.ToString(), version.Build, axGeneration, monitors.IsSuccess ? monitors.Value.Count : 0,
            drives.Count(value => value.DriveType == DriveType.Fixed), drives.Count(value => value.DriveType == DriveType.Removable),
            RegistryValueCount(Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows NT\CurrentVersion\Devices"),
            RegistryValueCount(Microsoft.Win32.RegistryHive.LocalMachine, @"HARDWARE\DEVICEMAP\SERIALCOMM"),
            waveInGetNumDevs(), waveOutGetNumDevs(), runtime.Interfaces.Any(value => value.Name == "IMsRdpCameraRedirConfigCollection"));
    }
    /// <summary>
    /// Opens the hive in the default registry view and returns how many values sit directly under
    /// the subkey. A missing subkey gives 0, and access or security errors also give 0 instead of
    /// being thrown, so a locked key reads the same as an empty one.
    /// </summary>
    static int RegistryValueCount(Microsoft.Win32.RegistryHive hive, string path) {
        try {
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Default).OpenSubKey(path);
            return key?.ValueCount ?? 0;
        } catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException) { return 0; }
    }
    /// <summary>
    /// winmm reports these device counts as unsigned values, and they are passed straight into the
    /// environment record.
    /// </summary>
    [DllImport("winmm.dll", ExactSpelling = true)] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", ExactSpelling = true)] private static extern uint waveOutGetNumDevs();
}
