namespace Monitor.Agent.Installation;

internal static class AgentInstall
{
    // Where the programme's files are, whatever the working directory.
    public static string ProgramDirectory() => AppContext.BaseDirectory;
}
