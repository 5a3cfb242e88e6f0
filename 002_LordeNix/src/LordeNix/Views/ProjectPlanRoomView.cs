using LordeNix.Helpers;
using LordeNix.Theme;

namespace LordeNix.Views;

/// <summary>
/// The Plan Room of one project, opened by the project pane's "Plan Room" button.
/// The RenvaLin database holds no plan documents, so the page names the project and says so.
/// </summary>
public class ProjectPlanRoomView : UserControl
{
    private readonly string _project;

    public ProjectPlanRoomView(Guid projectUid, string name, object number)
    {
        _project = $"#{number}  {name}";
    }

    public Task LoadAsync(Panel panel)
    {
        var main = new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.BgMain, Padding = new Padding(24) };
        main.Controls.Add(ViewHelper.CreateInfo("No plan room documents for this project."));
        panel.Controls.Add(ViewHelper.CreatePageHeader("Plan Room", _project, AppTheme.Green));
        ViewHelper.Add(panel, main);
        return Task.CompletedTask;
    }
}
