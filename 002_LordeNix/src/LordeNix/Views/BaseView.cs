using LordeNix.Data;

namespace LordeNix.Views;

/// <summary>
/// Base of every view: a control that MainForm creates with the shared
/// <see cref="DatabaseConnection"/> and fills its content panel through
/// <see cref="LoadAsync(Panel)"/>.
/// </summary>
public class BaseView : UserControl
{
    protected readonly DatabaseConnection _db;

    public BaseView(DatabaseConnection db)
    {
        _db = db;
    }

    /// <summary>Fills <paramref name="panel"/> (the host the view lives in).</summary>
    public virtual Task LoadAsync(Panel panel) => Task.CompletedTask;
}
