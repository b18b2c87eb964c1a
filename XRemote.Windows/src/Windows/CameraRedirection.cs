namespace XRemote.Windows;

/**
<summary>Side-effect-free executable model for a bounded camera redirection set.</summary>

<param name="Kind">Operation.</param>

<param name="Value">Camera selection or empty for clear.</param>

<returns>Deterministic operation.</returns>

<example>Clear then redirect explicit camera.

```csharp
CameraRedirectionPlan.Create(new[]{"symlink:abc"});
```
</example>
*/
public sealed record CameraRedirectionOperation(CameraRedirectionOperationKind Kind, string Value);

/** <summary>Converts requested selections into a deterministic clear-then-add plan without using RDP.</summary> */
public static class CameraRedirectionPlan
{
	/**
	<summary>Create a deterministic command sequence.</summary>

	<param name="requested">Requested camera selections.</param>

	<returns>Operation sequence.</returns>

	<example>Clear then all cameras.

	```csharp
	CameraRedirectionPlan.Create(new[]{"all"});
	```
	</example>
	*/
	public static IReadOnlyList<CameraRedirectionOperation> Create(IEnumerable<string> requested)
	{
		ArgumentNullException.ThrowIfNull(requested);
		// The plan always starts with a clear, so empty input yields just that one operation and
		// leaves no camera redirected.
		var operations = new List<CameraRedirectionOperation>(){new(CameraRedirectionOperationKind.ClearCollection, string.Empty)};
		foreach (var value in requested)
		{
			// The first invalid entry throws and no partial plan is returned.
			if (!CameraSelection.TryParse(value, out var selection))
			{
				throw new ArgumentException("Invalid camera selection.", nameof(requested));
			}
			// Any kind other than All or InstanceId falls through to RedirectSymbolicLink.
			// Duplicates are kept and added in input order.
			operations.Add(new CameraRedirectionOperation(selection.Kind is CameraSelectionKind.All ? CameraRedirectionOperationKind.RedirectAll
				: selection.Kind is CameraSelectionKind.InstanceId ? CameraRedirectionOperationKind.RedirectInstance : CameraRedirectionOperationKind.RedirectSymbolicLink, selection.Value));
		}
		return operations;
	}
}
