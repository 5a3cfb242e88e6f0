/*
 * Holds the ProjectsView layout tables, shared fonts and value-coercion helpers. The crew-table
 * arrays line up by column index: widths, grouped header bands and per-column labels each cover
 * the same twelve columns. The cost-category colour arrays are parallel, and each category span
 * selects its entry by index. The static helpers turn loosely typed row values into decimals,
 * strings or booleans. Null or unconvertible input gives a fallback value instead of an exception.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Dapper;
using LordeNix.Data;
using LordeNix.Theme;

namespace LordeNix.Views
{
    public partial class ProjectsView : BaseView
    {
        // ── Crew table column layout (must sum to _cFixed) ─────────
        private static readonly int[] _cW =
            { 38, 0, 80, 64, 56, 64, 56, 64, 56, 64, 68, 50 };
        /// <summary>
        /// The widths in _cW currently add up to exactly 660, even with the zero width at index 1,
        /// so changing a width means changing this total too.
        /// </summary>
        private static readonly int _cFixed = 660;

        /// <summary>
        /// The bands run without gaps over columns 0–11, in step with _cW and _crewColLabels. For
        /// example, "Regular Time" starts at 4 and spans 2, so it sits above the labels "Rate" and
        /// "Days" at indices 4 and 5. The last band has an empty label and sits above "Active".
        /// </summary>
        private static readonly (int Start, int Span, string Label, Color Bg, Color Fg,
                                 Color BodyBg, Color BodyFg)[] _crewSpans =
        {
            (0,  4, "Crew Rates",   Color.FromArgb(233, 237, 242), Color.FromArgb(63, 74, 92),
                                    Color.FromArgb(243, 245, 248), Color.FromArgb(90, 100, 116)),
            (4,  2, "Regular Time", Color.FromArgb(15,108,189), Color.White,
                                    AppTheme.GridHeader, Color.FromArgb(30, 78, 126)),
            (6,  2, "Over Time",    Color.FromArgb(15,108,189), Color.White,
                                    AppTheme.GridHeader, Color.FromArgb(30, 78, 126)),
            (8,  2, "Double Time",  Color.FromArgb(15,108,189), Color.White,
                                    AppTheme.GridHeader, Color.FromArgb(30, 78, 126)),
            (10, 1, "Total",        Color.FromArgb(210, 216, 228),  Color.FromArgb(50,60,80),
                                    Color.FromArgb(225, 228, 236), Color.FromArgb(60,70,90)),
            (11, 1, "",             Color.FromArgb(210, 216, 228),  Color.FromArgb(50,60,80),
                                    Color.FromArgb(225, 228, 236), Color.FromArgb(60,70,90)),
        };

        /// <summary>
        /// There are twelve labels, one per _cW width, matched by position. "Rate" and "Days"
        /// repeat because the bands in _crewSpans tell each pair apart.
        /// </summary>
        private static readonly string[] _crewColLabels =
        {
            "OT","Labor Class","Daily Rate","Burden",
            "Rate","Days","Rate","Days","Rate","Days","Days","Active"
        };

        // ── Cost categories row (header + project + bid) ─────────
        private static readonly Color[] _catHdr = {
            Color.FromArgb(228, 232, 238), Color.FromArgb(178, 74, 74),
            Color.FromArgb(60, 138, 78),  Color.FromArgb(181, 133, 44),
            Color.FromArgb(46, 107, 168), Color.FromArgb(120, 104, 94),
            Color.FromArgb(15, 108, 189)
        };
        /// <summary>
        /// _catHdr, _catHdr2, _catFg and _catAmt each hold seven colours in the same order. Entry 0
        /// is a neutral slate tone, and the Idx values in _catSpans pick entries 1 to 5.
        /// </summary>
        private static readonly Color[] _catHdr2 = {
            Color.FromArgb(219, 224, 232), Color.FromArgb(242, 222, 222),
            Color.FromArgb(222, 238, 223), Color.FromArgb(241, 230, 204),
            Color.FromArgb(220, 232, 245), Color.FromArgb(232, 224, 219),
            Color.FromArgb(220, 230, 240)
        };
        private static readonly Color[] _catFg    = {
            Color.FromArgb(63, 74, 92), Color.White, Color.White, Color.White, Color.White,
            Color.White, Color.White
        };
        /// <summary>
        /// The category spans below cover columns 7–17 without gaps, for example Labor 7–9 and
        /// Material 10–11. Each Idx picks that category's colours from these arrays.
        /// </summary>
        private static readonly Color[] _catAmt   = {
            Color.FromArgb(63, 74, 92), Color.FromArgb(162, 63, 63),
            Color.FromArgb(37, 107, 51), Color.FromArgb(138, 100, 19),
            Color.FromArgb(30, 78, 126),  Color.FromArgb(94, 78, 68),
            Color.FromArgb(13, 95, 165)
        };
        // Column ranges per category.
        private static readonly (int Start, int Span, int Idx, string Label)[] _catSpans = {
            (7,  3, 1, "Labor"),
            (10, 2, 2, "Material"),
            (12, 2, 3, "Equipment"),
            (14, 2, 4, "Sub"),
            (16, 2, 5, "Other"),
        };

        /// <summary>
        /// These fonts are static, so every ProjectsView instance shares the same Font objects.
        /// </summary>
        private static readonly Font _fProjNum   = new Font("Segoe UI Semibold", 28f);
        private static readonly Font _fProjName  = new Font("Segoe UI", 16f);
        private static readonly Font _fSection   = new Font("Segoe UI Semibold", 11f);
        private static readonly Font _fTblHdr    = new Font("Segoe UI Semibold", 9.5f);
        private static readonly Font _fTblCell   = new Font("Segoe UI", 9.5f);
        private static readonly Font _fTblBold   = new Font("Segoe UI Semibold", 9.5f);
        private static readonly Font _fCode      = new Font("Consolas", 8.5f);
        private static readonly Font _fMeta      = new Font("Segoe UI", 9.5f);
        private static readonly Font _fCardTitle = new Font("Segoe UI Semibold", 12f);
        private static readonly Font _fCardSub   = new Font("Segoe UI", 9f);

        internal static decimal ToDecimalOrZero(object v)
        {
            // A null input gives 0m, and so does any conversion failure. For example, both "abc"
            // and DBNull.Value give 0m because Convert.ToDecimal throws for them.
            try { return v == null ? 0m : Convert.ToDecimal(v); }
            catch { return 0m; }
        }

        internal static string ToStringOrEmpty(object v)
        {
            // Null gives "", and so does DBNull.Value, whose string form is empty. A throwing
            // conversion also falls back to "".
            try { return v == null ? "" : (Convert.ToString(v) ?? ""); }
            catch { return ""; }
        }

        internal static decimal CostToDecimal(object v)
        {
            try { return v == null ? 0m : Convert.ToDecimal(v); }
            catch { return 0m; }
        }

        internal static string CostToString(object v)
        {
            try { return v == null ? "" : (Convert.ToString(v) ?? ""); }
            catch { return ""; }
        }

        internal static int RowHeightForStyle(int style)
        {
            // Styles 1 and 2 get the taller 32-pixel row, and every other style value gets 26.
            return style == 1 || style == 2 ? 32 : 26;
        }

        internal static decimal LineToDecimal(object v)
        {
            try { return v == null ? 0m : Convert.ToDecimal(v); }
            catch { return 0m; }
        }

        internal static bool LineToBool(object v)
        {
            // A real bool is returned as it is. Otherwise Convert.ToBoolean decides: null gives
            // false, "True" parses, and "yes" throws, which falls back to false.
            try { return v is bool b ? b : Convert.ToBoolean(v); }
            catch { return false; }
        }

        internal static string LineToString(object v)
        {
            try { return v == null ? "" : (Convert.ToString(v) ?? ""); }
            catch { return ""; }
        }

        internal static bool IsReoccurringRow(dynamic r)
        {
            try
            {
                // The property lookup happens at run time, so a row without IsReoccurring throws
                // here. That case, like a value that won't convert, falls back to true, unlike
                // LineToBool's false.
                dynamic value = r.IsReoccurring;
                return value is bool b ? b : Convert.ToBoolean(value);
            }
            catch { return true; }
        }

        internal static decimal BidToDecimal(object v)
        {
            // This uses the same null-or-failure-to-0m rule as ToDecimalOrZero.
            try { return v == null ? 0m : Convert.ToDecimal(v); }
            catch { return 0m; }
        }
    }
}
