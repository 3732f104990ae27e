namespace RemoteDesk.Agent.Service;

// Shell: arrives with issue 4.
internal static class ServiceInstaller
{
    public static int Install(string[] args, Action<string> log) => throw new NotImplementedException("issue 4: ServiceInstaller");
    public static int Uninstall(Action<string> log) => throw new NotImplementedException("issue 4: ServiceInstaller");
    public static int Start(Action<string> log) => throw new NotImplementedException("issue 4: ServiceInstaller");
    public static int Stop(Action<string> log) => throw new NotImplementedException("issue 4: ServiceInstaller");
    public static int Status(Action<string> log) => throw new NotImplementedException("issue 4: ServiceInstaller");
}
