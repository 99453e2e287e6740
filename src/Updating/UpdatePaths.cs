using Monitor.Agent.Installation;

namespace Monitor.Agent.Updating;

internal static class AgentBuild
{
    public static string Version { get; } = typeof(AgentBuild).Assembly.GetName().Version!.ToString(3);
}

// Each version's place under the programme directory: its download, its unpacked files, and the
// mark that it connected.
internal static class UpdatePaths
{
    public static string VersionDirectory(string version) => Path.Combine(AgentInstall.ProgramDirectory(), "updates", version);
    public static string ConnectedMarker(string version) => Path.Combine(VersionDirectory(version), "connected");
    public static string Download(string version) => Path.Combine(VersionDirectory(version), "agent.zip");
    public static string Unpacked(string version) => Path.Combine(VersionDirectory(version), "files");
}
