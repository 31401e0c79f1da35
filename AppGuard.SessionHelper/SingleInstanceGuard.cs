using System;
using System.Diagnostics;
using System.Threading;

namespace AppGuard.SessionHelper;

/// <summary>
/// Ensures only one helper runs per Windows session.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;
    private readonly bool _ownsMutex;

    private SingleInstanceGuard(Mutex mutex, bool ownsMutex)
    {
        _mutex = mutex;
        _ownsMutex = ownsMutex;
    }

    public static SingleInstanceGuard? TryAcquire()
    {
        var sessionId = Process.GetCurrentProcess().SessionId;
        // With session 0 mapped to 1, a helper in session 0 and one in session 1 share a mutex
        // name.
        if (sessionId == 0)
        {
            // Service session — fall back to the desktop session mutex name.
            sessionId = 1;
        }

        // The Local\ prefix scopes the mutex to the session namespace, so each desktop session
        // gets its own instance.
        var name = $@"Local\AppGuard.SessionHelper.{sessionId}";
        // initiallyOwned true: the creating thread owns it and must release it from that same
        // thread in Dispose.
        var mutex = new Mutex(true, name, out var createdNew);

        if (!createdNew)
        {
            // Another helper already holds the name; dropping this handle leaves that helper's
            // mutex untouched.
            mutex.Dispose();
            return null;
        }

        return new SingleInstanceGuard(mutex, true);
    }

    public void Dispose()
    {
        if (_ownsMutex)
        {
            try
            {
                // ReleaseMutex throws if called from a thread other than the one that acquired it;
                // that error is swallowed.
                _mutex.ReleaseMutex();
            }
            catch
            {
                // Ignore release errors on shutdown.
            }
        }

        _mutex.Dispose();
    }
}
