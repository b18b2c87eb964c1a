namespace XRemote.Windows.Validation;

/**
<summary>Sanitized immutable machine facts for a required manual validation record.</summary>

<param name="OsVersion">Operating system version text.</param>

<param name="OsBuild">Operating system build number.</param>

<param name="ControlGeneration">Observed control generation.</param>

<param name="MonitorCount">Number of monitors.</param>

<param name="FixedDriveCount">Number of fixed drives.</param>

<param name="RemovableDriveCount">Number of removable drives.</param>

<param name="PrinterCount">Number of printers.</param>

<param name="SerialPortCount">Number of serial ports.</param>

<param name="AudioInputCount">Number of audio inputs.</param>

<param name="AudioOutputCount">Number of audio outputs.</param>

<param name="CameraApiObserved">Whether the camera API was observed.</param>

<example>Record machine facts.

```csharp
new ManualValidationEnvironment("Windows 11 Pro", 26100, generation, 2, 3, 1, 4, 2, 1, 1, true);
```
</example>
*/
public sealed record ManualValidationEnvironment(string OsVersion, int OsBuild, ActiveXClientGeneration ControlGeneration, int MonitorCount, int FixedDriveCount,
	int RemovableDriveCount, int PrinterCount, int SerialPortCount, uint AudioInputCount, uint AudioOutputCount, bool CameraApiObserved);


/**
<summary>One required human-observed check and sanitized evidence.</summary>

<param name="Id">Check identifier.</param>

<param name="Feature">Feature under test.</param>

<param name="OperatorChecklist">Steps for the operator.</param>

<param name="Status">Check status.</param>

<param name="EvidenceSha256">Hash of the evidence, if any.</param>

<param name="ReasonCode">Reason code, if any.</param>

<example>Create a validation checklist item.

```csharp
new ManualValidationItem("full-screen", "full-screen", "start a session and verify full-screen");
```
</example>
*/
public sealed record ManualValidationItem(string Id, string Feature, string OperatorChecklist, ManualValidationStatus Status = ManualValidationStatus.NotRun,
	string? EvidenceSha256 = null, string? ReasonCode = null);
