using System.Security.Cryptography;
using System.Text;

namespace Waypoint.Services;

/// <summary>
/// Keeps Waypoint to one copy, so that when it is already open we show it rather than
/// starting a second launcher.
///
/// The mutex decides who is first. There is no signalling back from the child: a second
/// instance only ever does one thing, which is tell the first instance to come forward.
/// </summary>
/// <remarks>
/// The mutex and the signal are scoped by the data folder. With WAYPOINT_HOME=&lt;path&gt;,
/// each such home gets its own mutex, so copies with different homes can run side by side.
/// Copies that share one home share one mutex.
///
/// Hashing the path keeps the mutex name inside the length limit for named kernel
/// objects; distinct normalized paths get distinct hashes with overwhelming probability.
/// </remarks>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// SHA-256 of the normalized data-folder path, as 16 uppercase hex characters.
    /// Falls back to "default" if the path cannot be resolved.
    /// </summary>
    private static string ScopeFor(string path)
    {
        try
        {
            // Lowercasing makes paths differing only in case share one mutex, matching Windows'
            // case-insensitive file system.
            var normalized = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar)
                .ToLowerInvariant();
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
            // 8 bytes = 16 hex chars = 16^16 slots. Keeps the mutex name well
            // inside the ~260 character limit for named kernel objects.
            return Convert.ToHexString(hash)[..16];
        }
        catch (Exception)
        {
            // Every unresolvable path falls into this one shared scope.
            return "default";
        }
    }

    /// <summary>
    /// Computed once per process at type load, so later changes to WAYPOINT_HOME do not move the
    /// mutex.
    /// </summary>
    private static readonly string Scope = ScopeFor(LauncherPaths.Data);
    /// <summary>
    /// "Local\\" limits the names to the current logon session, so other users' copies do not
    /// collide.
    /// </summary>
    private static readonly string MutexName = "Local\\Waypoint.SingleInstance.v1." + Scope;
    private static readonly string SignalName = "Local\\Waypoint.ShowWindow.v1." + Scope;

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _signal;
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>
    /// Whether this process is the first one. False means another Waypoint already exists,
    /// and this one should signal it and leave.
    /// </summary>
    public bool IsFirst { get; }

    /// <summary>Raised, on a background thread, when another instance asks this one to appear.</summary>
    public event Action? ShowRequested;

    public SingleInstance()
    {
        try
        {
            // Passing true takes ownership only when the mutex is newly made; a second copy gets
            // first as false and does not own it.
            _mutex = new Mutex(true, MutexName, out var first);
            IsFirst = first;
            // AutoReset lets one Set wake a single wait, so each signal raises ShowRequested once.
            _signal = new EventWaitHandle(false, EventResetMode.AutoReset, SignalName);
        }
        catch (Exception)
        {
            // The mutex only guards against a second copy. It should never stop the first
            // one from running.
            IsFirst = true;
            // On failure _signal stays null, so SignalFirst and Dispose do nothing with it, and
            // Listen is never started.
            return;
        }

        if (IsFirst)
        {
            // Only the first copy listens; a later copy only uses the signal to call SignalFirst.
            Listen();
        }
    }

    /// <summary>
    /// Waits for the other copy to ask for this one to be shown.
    ///
    /// The thread does nothing but that, so the window is never touched from here; whoever
    /// handles the event takes it to the UI thread.
    /// </summary>
    private void Listen()
    {
        var thread = new Thread(() =>
        {
            try
            {
                // Either the other copy has something to show, or we are going away.
                var handles = new WaitHandle[] { _signal, _stopping.Token.WaitHandle };
                // WaitAny returns 0 for the signal and 1 for shutdown, which ends the loop.
                while (WaitHandle.WaitAny(handles) == 0)
                {
                    ShowRequested?.Invoke();
                }
            }
            catch (Exception)
            {
                // Disposed under us at shutdown. The process is ending; there is nothing to
                // wait for and nobody to tell.
            }
        })
        {
            // A background thread does not keep the process alive if Dispose is never called.
            IsBackground = true,
            Name = "Waypoint single instance",
        };
        thread.Start();
    }

    /// <summary>
    /// Tells the copy that is already running to come forward.
    /// </summary>
    public void SignalFirst()
    {
        try
        {
            // The null check covers the case where construction failed.
            _signal?.Set();
        }
        catch (Exception)
        {
            // The other copy has gone away between our probe and this signal. Nothing is
            // lost; there is nobody left to tell.
        }
    }

    public void Dispose()
    {
        try
        {
            // Cancelling wakes the listener thread so it ends before the handles are disposed.
            _stopping.Cancel();
            if (IsFirst)
            {
                // ReleaseMutex must run on the thread that created the mutex, or it throws and the
                // catch below swallows it.
                _mutex?.ReleaseMutex();
            }
        }
        catch (Exception)
        {
            // Already released, or the runtime is winding down around us. Either way the
            // dispose is complete, which is all any caller needs.
        }

        // The mutex is disposed even when release failed, so the handle is always closed.
        _signal?.Dispose();
        _mutex?.Dispose();
        _stopping.Dispose();
    }
}
