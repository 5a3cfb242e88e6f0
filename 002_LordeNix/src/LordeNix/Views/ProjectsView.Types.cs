using System.Drawing;
using System.Windows.Forms;

namespace LordeNix.Views;

public partial class ProjectsView : BaseView
{
    /// <summary>Reads a loosely typed value as a string; null or failed casts give "".</summary>
    internal static string DynStr(dynamic v)
    {
        // The cast succeeds only when the value is already a string. A number gives "" here,
        // whereas DynText would format it.
        try { return v == null ? "" : (string)v; }
        catch { return ""; }
    }

    /// <summary>Reads a loosely typed value as a decimal; null or unconvertible values give 0.</summary>
    internal static decimal DynDec(dynamic v)
    {
        try { return v == null ? 0m : Convert.ToDecimal((object)v); }
        catch { return 0m; }
    }

    /// <summary>Formats any loosely typed value as text; null gives "".</summary>
    internal static string DynText(dynamic v)
    {
        // Any value is formatted through Convert.ToString, so numbers and Guids come back as text.
        try { return v == null ? "" : Convert.ToString(v) ?? ""; }
        catch { return ""; }
    }

    private sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            // Both settings make the custom Paint handlers draw off-screen first, avoiding flicker
            // on resize and scroll.
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }
    }

    private sealed record ProjRow(Guid Uid, string Num, string Name, string City, string State,
                                  string DueDate, Color DueColor, decimal ActiveValue, bool IsAlt, int Bids);

    private sealed class RecapRow
    {
        public RecapRowKind Kind;
        public string Code;
        public string Desc;
        public decimal L, M, E, S, O, T;
        public Guid SectionUid;

        public int H => Kind switch
        {
            RecapRowKind.Item       => 22,
            RecapRowKind.BidHeader  => 34,
            RecapRowKind.BidTotal   => 40,
            RecapRowKind.GroupLabel => 26,
            RecapRowKind.Section    => 30,
            _                       => 28,
        };

        /// <summary>
        /// Rows start expanded and visible.
        /// </summary>
        public bool Expanded = true;
        public bool Visible = true;

        public RecapRow(RecapRowKind kind, string code, string desc,
                        decimal lVal, decimal mVal, decimal eVal, decimal sVal, decimal oVal, decimal tVal)
        {
            Kind = kind;
            Code = code;
            Desc = desc;
            L = lVal;
            M = mVal;
            E = eVal;
            S = sVal;
            O = oVal;
            T = tVal;
        }
    }

    private sealed record CrewRow(Guid ClassUid, string ClassName, bool OTEnabled, decimal DailyRate,
                                  decimal BurdenPct, decimal RTRate, decimal OTRate, decimal DTRate, decimal TotalDays)
    {
        /// <summary>Eight hours at the regular-time rate when one is set, else the stored daily rate.</summary>
        public decimal ComputedDailyRate => RTRate > 0m ? RTRate * 8m : DailyRate;
    }

    private partial record GcCol(string Label, int W, bool Right, int Cat);

    /// <summary>A bid in the bid picker of a project's bids screen.</summary>
    private sealed class BidComboItem
    {
        public Guid Uid;
        public string Label = "";
        /// <summary>
        /// Combo boxes display items through ToString, so this is the picker text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Extra content the project pane adds below its columns.</summary>
    private enum DetailTaskType
    {
        ProjectMap,
        RelatedContent,
    }
}
