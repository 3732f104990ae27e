using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.ServiceProcess;

namespace RemoteDesk.Agent.Service;

/// Raised when a Windows session change occurs (logon/logoff/connect). Exposed so the
/// service host can react to a login as soon as it happens.
public sealed class SessionChangeNotifier
{
    public event Action? OnChange;

    /// <summary>
    /// Does nothing when no handler is attached. A throwing handler stops the handlers after it.
    /// </summary>
    public void Raise() => OnChange?.Invoke();
}

/// <summary>
/// Replaces <see cref="Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceLifetime"/> so we
/// can publish session-change events. The service control manager delivers logon/logoff through
/// ServiceBase.OnSessionChange; overriding it here logs those events and raises them on the
/// notifier so the service can react the instant a user logs in.
/// </summary>
public sealed class SessionChangeLifetime : WindowsServiceLifetime
{
    private readonly SessionChangeNotifier _notifier;
    private readonly ILogger<SessionChangeLifetime> _logger;

    public SessionChangeLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        SessionChangeNotifier notifier)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor)
    {
        _notifier = notifier;
        _logger = loggerFactory.CreateLogger<SessionChangeLifetime>();
        // Must be set before the service starts, or OnSessionChange is never called. The
        // constructor runs before the host starts the service, so setting it here is in time.
        CanHandleSessionChangeEvent = true;
    }

    protected override void OnSessionChange(SessionChangeDescription changeDescription)
    {
        base.OnSessionChange(changeDescription);
        try
        {
            _logger.LogInformation(
                "session change: {Reason} (session {SessionId})",
                changeDescription.Reason,
                changeDescription.SessionId);
            // Handlers run synchronously on the service control callback thread, so long work in
            // them holds up that callback.
            _notifier.Raise();
        }
        catch
        {
            // Never let a notification failure escape into the SCM callback thread.
        }
    }
}
