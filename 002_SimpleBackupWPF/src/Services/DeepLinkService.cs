using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Threading;
using System.Threading.Tasks;

namespace SimpleBackupWPF.Services;

/// <summary>
/// This class listens on a named pipe for messages from another instance of this application.
/// If another instance sends a command ("show"), this instance will show its MainWindow.
/// </summary>
public class DeepLinkService : IDisposable
{
    #region Public Constants

    /// <summary>
    /// Every message starts with this scheme, followed by its command.
    /// </summary>
    public const string Scheme = "com.pelmerel.backuplite://";

    public const string PipeName = "pelmerel-backuplite.icp-handler";

    #endregion

    #region Private Fields

    private readonly MainWindow _mainWindow;
    private readonly PipeSecurity _pipeSecurity;

    private bool IsStarted { get; set; }

    private readonly PeriodicTimer _periodicTimer = new(TimeSpan.FromMilliseconds(10));
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    #endregion

    #region Constructor

    public DeepLinkService(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;

        _pipeSecurity = new PipeSecurity();
        // The world SID gives every local account read, write and new-instance rights on the pipe.
        _pipeSecurity.AddAccessRule(new PipeAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
            PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance,
            AccessControlType.Allow));
    }

    #endregion

    #region Public Methods

    public void Start()
    {
        // Start can be called more than once, but only one listener loop is ever started.
        if (IsStarted)
        {
            return;
        }

        IsStarted = true;

        _ = Task.Factory.StartNew(
            WaitForMessageAsync,
            _cancellationTokenSource.Token,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    #endregion

    #region Private Methods

    private void Stop()
    {
        if (_cancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        _cancellationTokenSource.Cancel();
    }

    private NamedPipeServerStream CreateServer()
    {
        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            _pipeSecurity);
    }

    /// <summary>
    /// Waits, in an endless loop, for a message from another instance of this application.
    /// </summary>
    private async Task WaitForMessageAsync()
    {
        // Each tick serves at most one client: a new pipe instance is created, awaited and
        // disposed before the next. Cancelling the token ends the loop by throwing, while the
        // timer or a client is awaited.
        while (await _periodicTimer.WaitForNextTickAsync(_cancellationTokenSource.Token))
        {
            await using var pipeServer = CreateServer();

            // Dispose cancels this wait too, so the pipe instance is released with the service.
            await pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);

            // ReadToEndAsync returns only after the client closes its end, so a sender must close
            // the pipe before its message counts.
            string message = await new StreamReader(pipeServer).ReadToEndAsync();
            await ProcessMessage(message);
        }
    }

    /// <summary>
    /// Processes the message received from another instance of this application.
    /// </summary>
    private async Task ProcessMessage(string message)
    {
        if (await IsValidMessage(message))
        {
            string[] messageParts = message.Split(Scheme);
            if (messageParts.Length > 1)
            {
                await ProcessCommand(messageParts[1].TrimEnd('/'));
            }
        }
    }

    /// <summary>
    /// Processes the command received from another instance of this application.
    /// </summary>
    private Task ProcessCommand(string command)
    {
        // The match is exact and case-sensitive: a trailing newline means nothing is done. A
        // trailing slash, as a toast's link has, is already dropped by ProcessMessage.
        if (command == "show")
        {
            // Show must run on the UI thread, and this method runs on the pipe worker thread, so
            // the call goes through the dispatcher.
            _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _mainWindow.Show();
            });
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks if another instance of this application sent a valid command.
    /// </summary>
    private Task<bool> IsValidMessage(string message)
    {
        if (!message.StartsWith(Scheme))
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // Cancellation comes before the timer and token source are disposed, so a pending tick
        // wait sees the cancel rather than a disposed object.
        Stop();

        _periodicTimer.Dispose();
        _cancellationTokenSource.Dispose();
    }

    #endregion
}
