/*
 * Checks which remote desktop control features the installed mstscax.dll actually exposes by
 * loading its type library without registering it and listing each interface with its member
 * names. Audit pairs every entry of ActiveXCapabilityInventory.Features with that listing and
 * records whether the named interface and member appear. ReadInterfaces caps the walk at 512
 * interfaces and 4096 function slots, and ToBoundedJson keeps the serialized result under 256 KiB.
 * Load or COM failures come back as a result with Succeeded false instead of an exception.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using XRemote.Windows.Interop;
namespace XRemote.Windows.Audit;
/// <summary>One interface of the installed control's type library, with its member names.</summary>
public sealed record ActiveXRuntimeInterfaceEvidence(string Name, string InterfaceId, IReadOnlyList<string> Members);
/// <summary>What the audit found; a failed audit has Succeeded false and names its failure.</summary>
public sealed record ActiveXRuntimeAuditResult(
    bool Succeeded, string OsVersion, int OsBuild, ActiveXClientGeneration Generation, string TypeLibraryVersion,
    IReadOnlyList<ActiveXRuntimeInterfaceEvidence> Interfaces, IReadOnlyList<ActiveXRuntimeInventoryEvidence> Inventory, bool Truncated, string? Failure);
/// <summary>
/// One row per inventory feature; MemberObserved can only be true when InterfaceObserved is true.
/// </summary>
public sealed record ActiveXRuntimeInventoryEvidence(
    string Feature, string Interface, string Member, bool InterfaceObserved, bool MemberObserved, string Disposition);
public sealed partial class ActiveXRuntimeAuditor
{
    /// <summary>
    /// Bounds on the type library walk and on the serialized audit size; 256 * 1024 is 262,144
    /// bytes.
    /// </summary>
    public const int MaximumInterfaces = 512, MaximumMembers = 4096, MaximumJsonBytes = 256 * 1024;
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public ActiveXRuntimeAuditResult Audit()
    {
        var os = Environment.OSVersion.Version;
        // The generation comes from the registry probe before any loading, so failed results still
        // report it.
        var generation = new ActiveXCapabilityProbe().Probe(new WindowsRegistryActiveXRegistrationSource()).Generation;
        var file = Path.Combine(Environment.SystemDirectory, "mstscax.dll");
        ITypeLib library = null;
        try
        {
            // RegKind.None loads the library without writing registry entries; a negative HRESULT
            // or a null pointer ends the audit as a failed result.
            var load = LoadTypeLibEx(file, RegKind.None, out nint pointer);
            if (load < 0 || pointer == 0) return Empty(os, generation, $"LoadTypeLibEx failed: 0x{load:X8}");
            // GetObjectForIUnknown takes its own reference, so the raw pointer from LoadTypeLibEx
            // is released here either way.
            try { library = (ITypeLib)Marshal.GetObjectForIUnknown(pointer); }
            finally { Marshal.Release(pointer); }
            library.GetLibAttr(out nint attrPointer);
            string version;
            try
            {
                var attr = Marshal.PtrToStructure<TYPELIBATTR>(attrPointer);
                version = $"{attr.wMajorVerNum}.{attr.wMinorVerNum}";
            }
            finally { library.ReleaseTLibAttr(attrPointer); }
            var interfaces = ReadInterfaces(library, out var truncated);
            // Keys compare case-insensitively, so an inventory name differing only in case still
            // finds its interface.
            var lookup = interfaces.ToDictionary(value => value.Name, StringComparer.OrdinalIgnoreCase);
            var inventory = ActiveXCapabilityInventory.Features.Select(pair =>
            {
                var present = lookup.TryGetValue(pair.Value.Interface, out var descriptor);
                // A member counts if any slash-separated alternative matches a type library name
                // directly or with a get_ or put_ prefix.
                var memberObserved = present && descriptor.Members.Any(name => MemberMatches(name, pair.Value.Member));
                return new ActiveXRuntimeInventoryEvidence(pair.Key.ToString(), pair.Value.Interface, pair.Value.Member, present, memberObserved, pair.Value.Disposition.ToString());
            }).ToArray();
            return new ActiveXRuntimeAuditResult(true, os.ToString(), os.Build, generation, version, interfaces, inventory, truncated, null);
        }
        catch (Exception exception) when (exception is COMException or DllNotFoundException or BadImageFormatException or UnauthorizedAccessException) { return Empty(os, generation, exception.GetType().Name); }
        finally { if (library is not null && Marshal.IsComObject(library)) Marshal.FinalReleaseComObject(library); }
    }
    public byte[] ToBoundedJson(ActiveXRuntimeAuditResult result)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(result);
        // Results that fit are returned as fully serialized.
        if (bytes.Length <= MaximumJsonBytes) return bytes;
        // The fallback drops all interface listings, keeps the first 128 inventory rows and marks
        // the result truncated; if even that exceeds the cap, the method throws.
        bytes = JsonSerializer.SerializeToUtf8Bytes(result with { Interfaces = Array.Empty<ActiveXRuntimeInterfaceEvidence>(), Inventory = result.Inventory.Take(128).ToArray(), Truncated = true });
        if (bytes.Length > MaximumJsonBytes) throw new InvalidOperationException("Bounded ActiveX audit exceeded its invariant.");
        return bytes;
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IReadOnlyList<ActiveXRuntimeInterfaceEvidence> ReadInterfaces(ITypeLib library, out bool truncated)
    {
        var values = new List<ActiveXRuntimeInterfaceEvidence>();
        int members = 0;
        truncated = false;
        // Stops at the first 512 type infos or once 4096 function slots have been counted,
        // whichever comes first.
        for (var index = 0; index < Math.Min(library.GetTypeInfoCount(), MaximumInterfaces) && members < MaximumMembers; index++)
        {
            library.GetTypeInfo(index, out var info);
            try
            {
                info.GetTypeAttr(out var attrPointer);
                TYPEATTR attr;
                try { attr = Marshal.PtrToStructure<TYPEATTR>(attrPointer); }
                finally { info.ReleaseTypeAttr(attrPointer); }
                // Enums, records, coclasses and other kinds are skipped, but they still use up the
                // 512-entry interface limit.
                if (attr.typekind is not TYPEKIND.TKIND_INTERFACE and not TYPEKIND.TKIND_DISPATCH) continue;
                info.GetDocumentation(-1, out var name, out _, out _, out _);
                var names = new List<string>();
                // Every function slot counts toward the member budget, including ones later
                // dropped as blank or duplicate.
                for (int slot = 0; slot < attr.cFuncs && members < MaximumMembers; slot++, members++)
                {
                    info.GetFuncDesc(slot, out var descriptorPointer);
                    try
                    {
                        var descriptor = Marshal.PtrToStructure<FUNCDESC>(descriptorPointer);
                        info.GetDocumentation(descriptor.memid, out var member, out _, out _, out _);
                        // A property's get and put functions share a member id, so its name is
                        // kept once; matching ignores case.
                        if (!string.IsNullOrWhiteSpace(member) && !names.Contains(member, StringComparer.OrdinalIgnoreCase)) names.Add(member);
                    }
                    finally { info.ReleaseFuncDesc(descriptorPointer); }
                }
                // The GUID is written in the hyphenated 36-character D format; a missing name
                // becomes unknown.
                values.Add(new ActiveXRuntimeInterfaceEvidence(name ?? "unknown", attr.guid.ToString("D"), names));
            }
            finally { if (Marshal.IsComObject(info)) Marshal.FinalReleaseComObject(info); }
        }
        // Set when the library holds more than 512 type infos of any kind or the member count
        // reached 4096.
        truncated = library.GetTypeInfoCount() > MaximumInterfaces || members >= MaximumMembers;
        return values;
    }
    /// <summary>
    /// For example, inventory "A/B" matches observed names "b", "get_A" or "PUT_B".
    /// </summary>
    private static bool MemberMatches(string observed, string inventory) => inventory.Split('/').Any(candidate =>
        observed.Equals(candidate, StringComparison.OrdinalIgnoreCase) || observed.Equals("get_" + candidate, StringComparison.OrdinalIgnoreCase) || observed.Equals("put_" + candidate, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Failed results carry the OS version and generation but report version unknown, empty lists
    /// and no truncation.
    /// </summary>
    private static ActiveXRuntimeAuditResult Empty(Version os, ActiveXClientGeneration generation, string failure) => new(false, os.ToString(), os.Build, generation, "unknown", Array.Empty<ActiveXRuntimeInterfaceEvidence>(), Array.Empty<ActiveXRuntimeInventoryEvidence>(), false, failure);
    /// <summary>
    /// Values 0, 1 and 2 line up with the REGKIND constants that LoadTypeLibEx takes.
    /// </summary>
    private enum RegKind { Default, Register, None }
    [LibraryImport("oleaut32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int LoadTypeLibEx(string file, RegKind kind, out nint library);
}
