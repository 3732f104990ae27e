using System.Diagnostics;

namespace RemoteDesk.Agent.Tools;

// Shell: arrives with issue 5.
internal static class ProcessLaunch
{
    public static Process? Start(ProcessStartInfo psi) => throw new NotImplementedException("issue 5: ProcessLaunch");
}
