/*
 * Manual validation outcomes, and a source that discovers the test environment.
 */
namespace XRemote.Windows.Validation;

public enum ManualValidationStatus
{
    NotRun,
    Pass,
    Fail,
    Blocked
}

public interface IWindowsValidationEnvironmentSource
{
    ManualValidationEnvironment Discover();
}
