using LordeNix.Views;

namespace LordeNix;

/// <summary>Records a caught exception in the crash log that Diagnostics shows.</summary>
public static class ErrorLogger
{
    public static void Log(Exception ex) => DiagnosticsView.RecordCrash(ex.GetType().Name, ex.Message);
}
