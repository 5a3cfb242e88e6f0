/*
 * Builds a sidebar of owner-drawn panels that act as section headers and query buttons, stacked
 * top to bottom by a shared y cursor that each helper advances through a ref parameter. Each
 * button stores its label as its id in Tag, and clicking it sets _activeQuery, recolours the
 * sidebar through RefreshNavActive, then runs its query through RunQuery. The remaining methods
 * run bid dumps for the selected bid, either one at a time or all together as one text.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using ClosedXML.Excel;
using Dapper;
using LordeNix;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using HtmlAgilityPack;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Evtavan.Licensing;
using System.Runtime.InteropServices;
using LordeNix.Theme;

namespace LordeNix.Views
{
    public partial class SchemaView : BaseView
    {
        /// <summary>
        /// Only panels whose Tag holds a string are touched, so section headers, which have no Tag,
        /// keep their own background. The one matching _activeQuery gets activeBg and the rest go
        /// transparent.
        /// </summary>
        private void RefreshNavActive(System.Windows.Forms.Panel nav, System.Drawing.Color activeBg)
        {
            foreach (var b in nav.Controls.OfType<System.Windows.Forms.Panel>())
            {
                if (b.Tag is string id)
                {
                    b.BackColor = id == _activeQuery ? activeBg : System.Drawing.Color.Transparent;
                    b.Invalidate();
                }
            }
        }

        /// <summary>
        /// The header is 26 pixels tall but y moves by 28, leaving a 2-pixel gap before the next
        /// control.
        /// </summary>
        private static void NavSec(System.Windows.Forms.Panel nav, System.Drawing.Color sideBg, string title, ref int y)
        {
            var lbl = new System.Windows.Forms.Panel
            {
                Left   = 0,
                Top    = y,
                Width  = nav.ClientSize.Width,
                Height = 26,
                BackColor = sideBg
            };
            lbl.Paint += (s, e) =>
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using var brush = new System.Drawing.SolidBrush(Theme.AppTheme.TextLight);
                e.Graphics.DrawString(title.ToUpper(), NavSectionFont, brush,
                    new System.Drawing.PointF(14, 9));
            };
            nav.Controls.Add(lbl);
            y += 28;
        }

        /// <summary>
        /// The label also serves as the button id, so two buttons with the same label would
        /// highlight together. Buttons are inset 4 pixels on each side, 34 pixels tall, and y moves
        /// by 38, leaving 4 pixels between them.
        /// </summary>
        private void NavBtn(System.Windows.Forms.Panel nav, System.Drawing.Color activeBg, string icon, string label,
            System.Drawing.Color accent, Func<Task<string>> action, ref int y,
            bool needsBid = false)
        {
            var id = label;
            var btn = new System.Windows.Forms.Panel
            {
                Left   = 4,
                Top    = y,
                Width  = nav.ClientSize.Width - 8,
                Height = 34,
                BackColor = id == _activeQuery ? activeBg : System.Drawing.Color.Transparent,
                Cursor = System.Windows.Forms.Cursors.Hand,
                Tag    = id
            };

            btn.Paint += (s, e) =>
            {
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                using var brush = new System.Drawing.SolidBrush(Theme.AppTheme.TextLight);
                e.Graphics.DrawString(label, NavFont, brush,
                    new System.Drawing.PointF(14, 9));
            };

            // Hover colour is set only when the button is not active, and leaving the button
            // resets it to transparent unless it is active, so the active highlight survives mouse
            // movement.
            btn.MouseEnter += (s, e) => { if (btn.BackColor != activeBg) btn.BackColor = Theme.AppTheme.SidebarHover; };
            btn.MouseLeave += (s, e) => btn.BackColor = btn.BackColor == activeBg ? btn.BackColor : System.Drawing.Color.Transparent;

            btn.Click += async (s, e) =>
            {
                // This check runs before _activeQuery changes, so a refused click keeps the
                // previous highlight.
                if (needsBid && GetSelectedBid() == null)
                {
                    _output.Text = "Select a bid first: this query runs against the bid chosen in the Bid list.";
                    SetStatus("No bid selected");
                    return;
                }

                // The highlight is moved before the query is awaited, so the chosen button shows
                // as active while the query runs.
                _activeQuery = id;
                RefreshNavActive(nav, activeBg);
                await RunQuery(label, action);

                btn.Invalidate();
                nav.Invalidate();
            };

            nav.Controls.Add(btn);
            y += 38;
        }

        private static void NavGap(System.Windows.Forms.Panel nav, ref int y)
        {
            // Only the cursor moves; no control is added.
            y += 8;
        }

        /// <summary>
        /// These wrappers read the selection when called and use it without a null check, so they
        /// suit buttons created with needsBid set, whose click handler checks the selection first.
        /// </summary>
        private Task<string> DumpSelectedBidGCDataAsync()
        {
            return DumpGCDataAsync(GetSelectedBid().Uid);
        }

        private Task<string> DumpSelectedBidRecapDataAsync()
        {
            return DumpBidRecapDataAsync(GetSelectedBid().Uid);
        }

        private Task<string> DumpSelectedBidSettingsAsync()
        {
            return DumpBidSettingsAsync(GetSelectedBid().Uid);
        }

        // ── Full diagnostic: every dump of the selected bid, one after another ──
        private async Task<string> GetFullDiagnostic(BidItem? bid)
        {
            // Each dump is awaited in turn, so the text lists GC, recap, settings, labor rates and
            // crew data in that order, each ending with a newline.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(await DumpGCDataAsync(bid.Uid));
            sb.AppendLine(await DumpBidRecapDataAsync(bid.Uid));
            sb.AppendLine(await DumpBidSettingsAsync(bid.Uid));
            sb.AppendLine(await DumpBidLaborRatesAsync(bid.Uid));
            sb.AppendLine(await DumpCrewDataAsync(bid.Uid));
            return sb.ToString();
        }
    }
}
