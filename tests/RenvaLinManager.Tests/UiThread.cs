namespace RenvaLinManager.Tests;

/// <summary>
/// Runs a test's Windows Forms work on the test's own thread with a Windows Forms context, pumping the message loop
/// until it is done (Mono's form message target is moved to this thread before each test: see WinFormsThread).
/// </summary>
static class UiThread
{
    public static void Run(Func<Task> body)
    {
        // Restored in finally, so the thread keeps whatever context it had before.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            var task = body();
            // Sleeps 1 ms between passes instead of spinning.
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>Pumps the test thread's message loop until <paramref name="done"/> holds; failing after <paramref name="seconds"/>.</summary>
    public static void PumpUntil(Func<bool> done, int seconds)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && sw.Elapsed < TimeSpan.FromSeconds(seconds)) { Application.DoEvents(); Thread.Sleep(5); }
        // Checked once more after the loop, so a condition met exactly at the deadline still
        // passes.
        if (!done()) throw new TimeoutException($"Not done within {seconds} s.");
    }

    /// <summary>Every control under <paramref name="root"/>, each before its own children.</summary>
    public static IEnumerable<Control> Descendants(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));
}
