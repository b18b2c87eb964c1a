/*
 * Reports whether a given COM class id is registered.
 */
namespace XRemote.Windows;

public interface IActiveXRegistrationSource
{
    bool IsRegistered(Guid classId);
}
