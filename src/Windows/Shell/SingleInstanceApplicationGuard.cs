using System;
using System.Threading;

namespace PelroTro.Windows.Shell;

/// <summary>
/// One program per name: the first instance owns a named mutex; a later one signals a named event
/// that the first listens on, so the first can bring its window forward.
/// </summary>
public sealed class SingleInstanceApplicationGuard : IDisposable
{
    private readonly Mutex _mutex;
    private readonly bool _owned;
    private readonly EventWaitHandle _activation;
    private RegisteredWaitHandle? _listener;

    private SingleInstanceApplicationGuard(string name, Mutex mutex, bool owned)
    {
        _mutex = mutex;
        _owned = owned;
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".Activate");
    }

    /// <summary>The guard comes back either way: a second instance needs it to signal the first.</summary>
    public static bool TryAcquire(string name, out SingleInstanceApplicationGuard guard)
    {
        var mutex = new Mutex(true, name, out var created);
        guard = new SingleInstanceApplicationGuard(name, mutex, created);
        return created;
    }

    public void SignalPrimaryInstance() => _activation.Set();

    /// <summary>The callback runs on a thread-pool thread; the caller marshals to its UI.</summary>
    public void StartActivationListener(Action onActivation) =>
        _listener = ThreadPool.RegisterWaitForSingleObject(_activation, (_, _) => onActivation(), null, Timeout.Infinite, executeOnlyOnce: false);

    public void Dispose()
    {
        _listener?.Unregister(null);
        _activation.Dispose();
        if (_owned) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
