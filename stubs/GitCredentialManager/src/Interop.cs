// Stand-in for Git Credential Manager's platform environment (not served here): the repository
// client builds these to hand to the system browser; they carry nothing the stand-in uses.
namespace GitCredentialManager.Interop.Windows;

public class WindowsFileSystem
{
}

public class WindowsEnvironment
{
    public WindowsEnvironment(WindowsFileSystem fileSystem)
    {
    }
}
