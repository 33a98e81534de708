namespace Dravario.Tests.Kernel;

static class Eventually
{
    /// Waits (up to five seconds) for what a loop commits to show.
    public static bool True(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > until)
                return false;
            Thread.Sleep(5);
        }
        return true;
    }
}
