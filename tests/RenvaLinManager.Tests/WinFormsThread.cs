using System.Reflection;
using Xunit.Sdk;

// Every test starts with Mono's form message target on its own thread (see WinFormsThread).
[assembly: RenvaLinManager.Tests.WinFormsThread]

namespace RenvaLinManager.Tests;

/// <summary>
/// Mono posts the awaits of every WindowsFormsSynchronizationContext to one process-wide control, made on the thread
/// that first created a control; xunit runs tests on different threads, so a later test pumping its own message loop
/// would never see them. Before each test (and from a test class constructor that drives forms), that control is made
/// again on the current thread. On .NET Framework (one context per thread) there is no such control and nothing changes.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class WinFormsThreadAttribute : BeforeAfterTestAttribute
{
    static readonly FieldInfo? InvokeControl =
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);

    public override void Before(MethodInfo methodUnderTest) => OnThisThread();

    public static void OnThisThread()
    {
        // Null where the runtime has no such field, as on .NET Framework.
        if (InvokeControl == null) return;
        var context = SynchronizationContext.Current;   // creating a control installs a WinForms context: keep the runner's
        var control = new Control();
        // Creating the handle ties the control to this thread, so messages posted to it reach this
        // thread's loop.
        control.CreateControl();
        SynchronizationContext.SetSynchronizationContext(context);
        // The field is static, so the target is null; later awaits of any WinForms context now
        // post to this control.
        InvokeControl.SetValue(null, control);
    }
}
