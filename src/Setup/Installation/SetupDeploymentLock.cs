namespace Dramerel.App.Ivy.Setup.Installation;

/// <summary>
/// One deployment at a time in this Windows session: a named mutex that TorraBex holds while it
/// deploys. A mutex belongs to the thread that took it, so Dispose runs on that thread.
/// </summary>
internal sealed class SetupDeploymentLock : IDisposable
{
    private const string Name = @"Local\Dramerel.Setup.Deployment";
    private readonly Mutex mutex;

    private SetupDeploymentLock(Mutex mutex) => this.mutex = mutex;

    internal static SetupDeploymentLock? TryAcquire()
    {
        var mutex = new Mutex(false, Name);
        try
        {
            if (mutex.WaitOne(0))
                return new SetupDeploymentLock(mutex);
        }
        catch (AbandonedMutexException)
        {
            // The last holder ended without releasing it; the wait still handed the lock over.
            return new SetupDeploymentLock(mutex);
        }
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
