using System.Reflection;

namespace Clip.Setup;

/// <summary>What is installed.</summary>
public static class Installer
{
    /// Prap.exe's own assembly version: updates compare against it.
    public static Version CurrentVersion { get; } = (Assembly.GetEntryAssembly() ?? typeof(Installer).Assembly).GetName().Version ?? new(0, 0, 0);
}
