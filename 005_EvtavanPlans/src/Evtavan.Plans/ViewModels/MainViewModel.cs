using System.IO;
using Evtavan.Licensing.Wpf.Mvvm;
using Evtavan.Plans.Core;
using Evtavan.Plans.Models;
using Evtavan.Plans.Services;

namespace Evtavan.Plans.ViewModels;

/// <summary>The main window's document: open a drawing set, keep its dirty state, save it.</summary>
public class MainViewModel : ObservableObject
{
    private readonly AppSettings _settings;
    private SheetSet? _document;
    private bool _isDirty;

    public MainViewModel(AppSettings settings)
    {
        _settings = settings;
    }

    public SheetSet? Document
    {
        get => _document;
        private set { if (SetProperty(ref _document, value)) OnPropertyChanged(nameof(Title)); }
    }

    /// <summary>Unsaved changes since the last open or save (autosave clears it after writing).</summary>
    public bool IsDirty
    {
        get => _isDirty;
        set { if (SetProperty(ref _isDirty, value)) OnPropertyChanged(nameof(Title)); }
    }

    public string Title
    {
        get
        {
            var path = _document?.ProjectPath ?? _document?.SourcePath;
            // With no path the title is just "Evtavan Plans"; otherwise e.g. "Tower * - Evtavan
            // Plans".
            var name = path is null ? "" : Path.GetFileNameWithoutExtension(path) + (_isDirty ? " *" : "") + " - ";
            return name + "Evtavan Plans";
        }
    }

    /// <summary>Opens a <c>.versoplans</c> bundle, or a PDF with its legacy sidecar when there is one.</summary>
    public async Task<bool> OpenAsync(string path)
    {
        SheetSet doc;
        SidecarDto? data;
        // A bundle opens with ProjectPath set, so saves return to it; a plain PDF gets only
        // SourcePath and saves beside it.
        if (await MarkupPersistence.IsBundleAsync(path))
        {
            var bundle = await MarkupPersistence.TryLoadBundleAsync(path);
            if (bundle is null) return false;
            doc = new SheetSet { ProjectPath = path, ExtractedTempPdfPath = bundle.ExtractedPdfPath };
            data = bundle.Data;
        }
        else
        {
            doc = new SheetSet { SourcePath = path };
            data = await MarkupPersistence.TryLoadAsync(path);
        }

        // Bundles are counted from their extracted PDF, anything else from the opened file.
        var pageCount = await PageOps.GetPageCountAsync(doc.ExtractedTempPdfPath ?? path);
        for (int i = 0; i < pageCount; i++)
            doc.Pages.Add(new SheetPage { Index = i });
        // Stored markups are applied only after the pages exist.
        if (data is not null)
            MarkupPersistence.Apply(data, doc);

        Document = doc;
        IsDirty = false;
        _settings.AddRecentFile(path);
        _settings.TouchRecent(path, pageCount);
        return true;
    }

    /// <summary>Saves the document as a <c>.versoplans</c> bundle: to its project, or beside its PDF.</summary>
    public async Task<string?> SaveAsync()
    {
        var doc = _document;
        if (doc is null) return null;
        FlushPendingRecompute();
        // With no extracted PDF this relies on SourcePath being set.
        var pdfPath = doc.ExtractedTempPdfPath ?? doc.SourcePath!;
        var projectPath = doc.ProjectPath ?? MarkupPersistence.SuggestProjectPath(pdfPath);
        await MarkupPersistence.SaveBundleAsync(doc, projectPath, pdfPath);
        // ProjectPath is set only after the write completes, so a failed save leaves the document
        // pointing where it was.
        doc.ProjectPath = projectPath;
        IsDirty = false;
        // Raised explicitly because the ProjectPath change is not observed and IsDirty may already
        // have been false.
        OnPropertyChanged(nameof(Title));
        _settings.TouchRecent(projectPath, doc.PageCount);
        return projectPath;
    }

    /// <summary>Brings derived worksheet values up to date before a save. Nothing is deferred
    /// in this version: rows hold only what is stored.</summary>
    public void FlushPendingRecompute()
    {
    }
}
