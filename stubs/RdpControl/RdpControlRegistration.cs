// Stand-in for the COM registration of the RDP ActiveX control (the CLSID keys that
// WindowsRegistryActiveXRegistrationSource reads): the class ids of the one control generation
// this stand-in plays are registered, no others.
using XRemote.Windows;

namespace RdpControl;

public sealed class RdpControlRegistration(ActiveXClientGeneration generation = ActiveXClientGeneration.MsRdpClient11) : IActiveXRegistrationSource
{
    private readonly HashSet<Guid> classIds = ActiveXCapabilityProbe.KnownRegistrations
        .Where(item => item.Generation == generation).Select(item => item.ClassId).ToHashSet();

    public bool IsRegistered(Guid classId) => classIds.Contains(classId);
}
