using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Monitor.Client;
using Monitor.Client.Internal;
using Serilog;

namespace Monitor.Agent.Updating;

// Keeps the installed agent on the build the server has for this platform.
internal sealed class UpdateCoordinator
{
    public async Task EnsureCurrentAsync(string monitorUrl, string machineName, string agentDirectory)
    {
        // A run given an explicit address has no installed copy to replace.
        if (string.IsNullOrEmpty(agentDirectory)) { return; }

        try
        {
            if (await InstallAsync(monitorUrl, machineName, agentDirectory) is not { } version) { return; }

            Log.Information("Restarting into {Version}", version);
            // The new process runs the files just laid down; it starts from the dll so that no
            // executable bit is needed on what the zip held.
            Process.Start("dotnet", [Path.Combine(agentDirectory, "Monitor.Agent.dll"), ..Environment.GetCommandLineArgs().Skip(1)]);
            Environment.Exit(0);
        }
        catch (Exception e)
        {
            Log.Warning(e, "Could not check for an update - carrying on with {Version}", AgentBuild.Version);
        }
    }

    // Lays the server's build over agentDirectory and gives its version; null when there is none
    // for this platform or it is this build.
    internal static async Task<string?> InstallAsync(string monitorUrl, string machineName, string agentDirectory)
    {
        var platform = RuntimeInformation.RuntimeIdentifier;
        using var connection = new ResilientApiConnection(monitorUrl);
        var repos = new ApiAgentRepository(connection);
        var version = await repos.GetBuildVersionAsync(platform, machineName);
        if (version is null || version == AgentBuild.Version) { return null; }

        Log.Information("Updating from {Current} to {Version} for {Platform}", AgentBuild.Version, version, platform);
        var unpacked = UpdatePaths.Unpacked(version);
        if (Directory.Exists(unpacked)) { Directory.Delete(unpacked, true); }
        Directory.CreateDirectory(unpacked);
        await repos.DownloadBuildAsync(platform, version, UpdatePaths.Download(version));
        ZipFile.ExtractToDirectory(UpdatePaths.Download(version), unpacked);

        // Moved, not copied: a rename leaves the running files' contents alone.
        foreach (var file in Directory.EnumerateFiles(unpacked, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(agentDirectory, Path.GetRelativePath(unpacked, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(file, target, true);
        }
        return version;
    }
}
