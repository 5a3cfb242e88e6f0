using System.IO;
using System.Windows.Threading;
using Evtavan.Plans.Models;
using Evtavan.Plans.ViewModels;

namespace Evtavan.Plans.Services;

/// <summary>
/// Periodically writes the open SheetSet to <c>{ProjectPath}.autosave</c> (or to
/// %TEMP%\EvtavanPlans\{name}.{hash}.versoplans.autosave when the doc has no project
/// path) so a kill / power loss / forced exit between manual saves doesn't wipe
/// the user's session. Fires every <see cref="TickInterval"/> and only acts when
/// the doc is dirty — an idle session writes nothing.
///
/// On user-initiated Save / Save As, the autosave file is removed (the manual
/// save supersedes it).
/// </summary>
public sealed class AutosaveService : IDisposable
{
    /// <summary>
    /// Every two minutes; a tick with nothing dirty writes nothing.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(2);

    private readonly MainViewModel _vm;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Null until the first autosave in this session, and reset after a user save.
    /// </summary>
    private string _lastAutosavePath;

    // Re-entry guard so a slow save can't overlap a later tick.
    private bool _saving;

    public AutosaveService(MainViewModel vm, AppSettings settings)
    {
        _vm = vm;
        _settings = settings;
        _timer = new DispatcherTimer { Interval = TickInterval };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    /// <summary>Call after a successful user-driven Save or Save As. Removes any
    /// previously-written autosave file so crash-recovery doesn't surface an
    /// already-saved doc as "unsaved". Also clears the PendingAutosavePath so
    /// the next launch starts clean.</summary>
    public void OnUserSaveCompleted()
    {
        TryDelete(_lastAutosavePath);
        _lastAutosavePath = null;
        // Settings are written only when a pending path was recorded.
        if (!string.IsNullOrEmpty(_settings.PendingAutosavePath))
        {
            TryDelete(_settings.PendingAutosavePath);
            _settings.PendingAutosavePath = "";
            _settings.Save();
        }
    }

    /// <summary>
    /// async void because it is an event handler; failures of the save are caught below so they
    /// don't reach the dispatcher.
    /// </summary>
    private async void OnTick(object sender, EventArgs e)
    {
        if (_saving) return;
        var doc = _vm.Document;
        if (doc is null) return;
        // No-change fast path.
        if (!_vm.IsDirty) return;
        var autosavePath = ResolveAutosavePath(doc);
        if (string.IsNullOrEmpty(autosavePath)) return;
        // The bundle is written from this PDF, so with none on disk the tick is skipped and the
        // document stays dirty.
        var pdfPath = doc.ExtractedTempPdfPath ?? doc.SourcePath;
        if (string.IsNullOrEmpty(pdfPath)) return;
        if (!File.Exists(pdfPath)) return;
        try
        {
            _saving = true;
            // Clear before the await so edits that land during the save
            // re-mark dirty and the next tick catches them.
            _vm.IsDirty = false;
            _vm.FlushPendingRecompute();
            await MarkupPersistence.SaveBundleAsync(doc, autosavePath, pdfPath);
            _lastAutosavePath = autosavePath;
            // Stamp the live autosave path into AppSettings so a crash leaves
            // the next launch with a definite pointer. Only writes on path change.
            if (_settings.PendingAutosavePath != autosavePath)
            {
                _settings.PendingAutosavePath = autosavePath;
                _settings.Save();
            }
        }
        catch
        {
            // Restore dirty on failure so the next tick retries.
            _vm.IsDirty = true;
        }
        finally { _saving = false; }
    }

    /// <summary>Resolve the path the autosave should be written to. Best-effort
    /// — never throws, returns "" when the temp folder can't be created.</summary>
    private static string ResolveAutosavePath(SheetSet doc)
    {
        if (!string.IsNullOrEmpty(doc.ProjectPath))
            return doc.ProjectPath + ".autosave";
        var src = doc.SourcePath ?? "untitled";
        var name = Path.GetFileNameWithoutExtension(src);
        if (string.IsNullOrEmpty(name)) name = "untitled";
        // The key is a string hash, which .NET randomises per process, so the temp name can differ
        // between launches; PendingAutosavePath records the actual file.
        var key = StringComparer.OrdinalIgnoreCase.GetHashCode(src);
        var dir = Path.Combine(Path.GetTempPath(), "EvtavanPlans");
        try { Directory.CreateDirectory(dir); } catch { return ""; }
        // The uint cast prints negative hashes as eight hex digits.
        return Path.Combine(dir, $"{name}.{(uint)key:x8}.versoplans.autosave");
    }

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
        // The autosave file is intentionally left in place on exit.
    }
}
