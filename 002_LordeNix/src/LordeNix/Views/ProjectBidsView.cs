using LordeNix.Data;

namespace LordeNix.Views;

/// <summary>
/// The bids of one project, opened by the project pane's "View Bids" button:
/// project header, bid picker and the General Conditions, Bid Recap and Crew tabs.
/// </summary>
public class ProjectBidsView : ProjectsView
{
    private readonly Guid _projectUid;

    /// <param name="name">Project name and <paramref name="number"/> as the pane shows them; the screen reads them again with the bids.</param>
    public ProjectBidsView(DatabaseConnection db, Guid projectUid, string name, object number) : base(db)
    {
        _projectUid = projectUid;
    }

    public override Task LoadAsync(Panel panel) => ShowBidDetail(panel, _projectUid);
}
