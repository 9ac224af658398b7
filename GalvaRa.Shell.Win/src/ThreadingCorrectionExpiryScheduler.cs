/*
 * Runs one callback after a delay using a System.Threading.Timer. Disposing the returned timer
 * before it fires cancels the callback.
 */
namespace GalvaRa.Shell.Win;

internal sealed class ThreadingCorrectionExpiryScheduler : ICorrectionExpiryScheduler
{
    public IDisposable Schedule(TimeSpan delay, Action expire)
    {
        ArgumentNullException.ThrowIfNull(expire);
        if (delay <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(delay));
        }

        // An infinite period makes the timer fire only once. Passing expire as the state object
        // lets the static lambda avoid capturing a closure.
        return new System.Threading.Timer(
            static state => ((Action)state!).Invoke(),
            expire,
            delay,
            Timeout.InfiniteTimeSpan);
    }
}
