/*
 * The main window builds a view model and an autosave service over the shared App.Settings, then
 * restores its saved placement. Every open, from the command line or from the dialog, goes through
 * TryOpenAsync, which never throws, reports the outcome in the status bar, and records the file's
 * folder only on success. A user save tells autosave it has finished, and closing stores the
 * window placement and disposes autosave.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Evtavan.Plans.Services;
using Evtavan.Plans.ViewModels;
using Microsoft.Win32;

namespace Evtavan.Plans;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly AutosaveService _autosave;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel(App.Settings);
        // Autosave is given the view model, so the view model must be created first.
        _autosave = new AutosaveService(_vm, App.Settings);
        DataContext = _vm;
        // Placement is applied after InitializeComponent, once the window's content exists.
        App.Settings.ApplyTo(this);
    }

    /// <summary>Opens the files passed on the command line; the first one that opens becomes the document.</summary>
    public async Task OpenStartupPathsAsync(string[] paths)
    {
        // Stops at the first path that opens; if every path fails, the status bar keeps the last
        // failure.
        foreach (var path in paths)
            if (await TryOpenAsync(path)) return;
    }

    private async Task<bool> TryOpenAsync(string path)
    {
        try
        {
            // A false result and an exception both leave the current document alone and return
            // false; only the message differs.
            if (!await _vm.OpenAsync(path))
            {
                StatusText.Text = $"Could not open {Path.GetFileName(path)}.";
                return false;
            }
            // For a path with no directory part, GetDirectoryName gives null and an empty folder
            // is recorded.
            App.Settings.AddRecentFolder(Path.GetDirectoryName(path) ?? "");
            // Document is taken as set once OpenAsync has returned true.
            StatusText.Text = $"{_vm.Document!.PageCount} sheets, {_vm.Document.Markups.Count} markups";
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not open {Path.GetFileName(path)}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// async void fits a command handler; TryOpenAsync catches its own exceptions, so none escape
    /// here.
    /// </summary>
    private async void OnOpen(object sender, ExecutedRoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Plans and PDFs (*.versoplans;*.pdf)|*.versoplans;*.pdf" };
        if (dlg.ShowDialog(this) == true)
            await TryOpenAsync(dlg.FileName);
    }

    private async void OnSave(object sender, ExecutedRoutedEventArgs e)
    {
        try
        {
            // A null result means nothing was written; the method returns without a status message
            // or an autosave notice.
            var saved = await _vm.SaveAsync();
            if (saved is null) return;
            // Autosave is told only after a save that actually wrote a file.
            _autosave.OnUserSaveCompleted();
            StatusText.Text = $"Saved {Path.GetFileName(saved)}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Placement is captured and autosave disposed before the base method raises the Closing
        // event.
        App.Settings.CaptureFrom(this);
        _autosave.Dispose();
        base.OnClosing(e);
    }
}
