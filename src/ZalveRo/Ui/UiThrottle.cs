using System.Windows.Threading;

namespace ZalveRo.Ui;

/// <summary>Turns a burst of requests, from any thread, into one call on the screen's thread.</summary>
public sealed class UiThrottle(Dispatcher dispatcher, Action action)
{
    private int _pending;

    public void Request()
    {
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;
        dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            Interlocked.Exchange(ref _pending, 0);
            action();
        });
    }
}
