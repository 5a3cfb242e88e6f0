using System.Runtime.CompilerServices;

namespace RenvaLinManager.Tests;

/// <summary>
/// One long-lived Windows Forms thread for the tests. Under Mono the first thread that uses Windows Forms owns the
/// hidden parent window of every top-level window, and windows made on other threads wait on that thread's message
/// loop; so it is started (by the module initializer) before any test and keeps its loop running.
/// </summary>
static class UiThread
{
    static SynchronizationContext _context = null!;
    static Exception? _error;

    [ModuleInitializer]
    internal static void Start()
    {
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            _context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_context);
            Application.ThreadException += (_, e) => _error ??= e.Exception;
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    /// <summary>Runs <paramref name="body"/> on the UI thread and waits for it; an exception the message loop raised meanwhile fails it too.</summary>
    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        _context.Post(async _ =>
        {
            _error = null;
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        done.Task.GetAwaiter().GetResult();
        if (_error != null) throw new InvalidOperationException("The message loop raised: " + _error.Message, _error);
    }
}
