namespace RenvaLinManager.Tests;

/// <summary>
/// Runs a test's Windows Forms work on the test's own thread with a Windows Forms context, pumping the message loop
/// until it is done (Mono's form message target is moved to this thread before each test: see WinFormsThread).
/// </summary>
static class UiThread
{
    public static void Run(Func<Task> body)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            var task = body();
            while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(1); }
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
