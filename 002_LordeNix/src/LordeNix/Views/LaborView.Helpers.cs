/*
 * Feeds plain rate values into the region-rate saver, and paints and sizes an item group's header
 * and table using the same 14-pixel side inset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using LordeNix.Data;
using LordeNix.Theme;
using ClosedXML.Excel;
using HtmlAgilityPack;
using Microsoft.Identity.Client;

namespace LordeNix.Views
{
    public partial class LaborView : BaseView
    {
        private async void SaveRates(string region, LaborClass cls, Dictionary<string, double> inputs)
        {
            // Wraps a value in a new text box for the saver to read; a key missing from inputs
            // shows as "0".
            TextBox Box(string key) => new() { Text = inputs.GetValueOrDefault(key).ToString() };
            // Throws if no region has this name; each rate item gets three boxes keyed by its name
            // plus _Reg, _OT and _DT.
            await SaveRegionRatesAsync(_regions.First(r => r.Name == region),
                _rateItems.ToDictionary(item => item, item => (Box($"{item}_Reg"), Box($"{item}_OT"), Box($"{item}_DT"))), cls);
        }

        private static void PaintItemGroup(Graphics g, Panel group, string item, Color accent, Color border)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Accent at alpha 40 in dark theme, 28 in light, keeps the header tint faint.
            using var background = new SolidBrush(Color.FromArgb(AppTheme.IsDark ? 40 : 28, accent));
            AppTheme.FillRoundedRectangle(g, background, 14, 10, group.Width - 28, 22, 4);
            using var bar = new SolidBrush(accent);
            AppTheme.FillRoundedRectangle(g, bar, 14, 10, 4, 22, 2);
            using var font = new Font(AppTheme.SmallFont.FontFamily, 7.5f, FontStyle.Bold);
            using var text = new SolidBrush(accent);
            g.DrawString(item.ToUpper(), font, text, new PointF(22f, 14f));
            using var pen = new Pen(border, 1f);
            // Separator on the group's last pixel row.
            g.DrawLine(pen, 14, group.Height - 1, group.Width - 14, group.Height - 1);
        }

        private static void FitItemTable(Panel group, TableLayoutPanel tbl)
        {
            // Minus 28 matches the header's 14-pixel inset per side.
            tbl.Width = group.Width - 28;
        }
    }
}
