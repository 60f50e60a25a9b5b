/*
 * Stand-in for the few WinUI types that the view models touch (Microsoft.UI.Dispatching,
 * Microsoft.UI.Xaml.Media, Windows.UI), so they compile and run off Windows. Only the called
 * members: the timer is a real one that raises Tick every Interval on the thread pool.
 */
namespace Microsoft.UI.Dispatching
{
    public sealed class DispatcherQueue
    {
        public static DispatcherQueue GetForCurrentThread() => new();

        public DispatcherQueueTimer CreateTimer() => new();
    }

    public sealed class DispatcherQueueTimer
    {
        private System.Threading.Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; }
        public event Action<DispatcherQueueTimer, object>? Tick;

        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => Tick?.Invoke(this, this), null, Interval,
                IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush
    {
    }

    public sealed class SolidColorBrush(Windows.UI.Color color) : Brush
    {
        public Windows.UI.Color Color { get; } = color;
    }
}

namespace Windows.UI
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }
}
