using System.Threading;

// A port of its own for each web application a test adds to its process's in-memory farm, so two never share one.
internal static class TestPorts
{
    private static int _last = 20000;

    internal static int Next()
    {
        return Interlocked.Increment(ref _last);
    }
}
