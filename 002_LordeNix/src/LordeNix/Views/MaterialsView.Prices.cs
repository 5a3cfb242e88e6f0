using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using LordeNix.Helpers;
using LordeNix.Theme;
using Dapper;
using HtmlAgilityPack;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;

namespace LordeNix.Views
{
    public partial class MaterialsView
    {
        // ───── Grid right-click → price adjustment context menu ─────

        private void OnGridCellRightClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // The header row has index -1, so only right-clicks on data rows open the menu.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;

            // If the clicked row isn't already part of the selection, replace the selection
            // with it — this is what makes right-click act on the right row(s) instead of
            // whatever the previous left-click left behind.
            if (!_grid.SelectedRows.Cast<DataGridViewRow>().Any(r => r.Index == e.RowIndex))
            {
                _grid.ClearSelection();
                _grid.Rows[e.RowIndex].Selected = true;
            }

            // Snapshot the targets NOW, while the selection is in its correct state.
            // The Click handlers run later, after the menu closes.
            var targets = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Where(r => r.Index >= 0 && r.Index < _rows.Count
                         && _rows[r.Index].Kind == RowKind.Item
                         && _rows[r.Index].Price > 0)
                .Select(r => _rows[r.Index])
                .ToList();

            if (targets.Count == 0) return;  // nothing priced to adjust (headers/labels/$0 items skipped)

            string subtitle = targets.Count > 1
                ? $"Adjust {targets.Count} prices"
                : targets[0].ItemCode;

            var cm = new ContextMenuStrip();
            // Flat custom renderer instead of ContextMenuStrip's default chrome.
            cm.Renderer = new DarkMenuRenderer();
            if (AppTheme.IsDark)
            {
                cm.BackColor = Color.FromArgb(22, 33, 54);
                cm.ForeColor = AppTheme.TextDark;
            }

            cm.Items.Add(new ToolStripLabel(subtitle) { ForeColor = AppTheme.TextMedium, Font = AppTheme.SmallFont });
            cm.Items.Add(new ToolStripSeparator());

            foreach (int pct in new[] { 3, 5, 10, 15, 20 })
            {
                // Each foreach iteration has its own pct, so every menu item applies its own
                // percentage when clicked after the menu closes.
                cm.Items.Add($"▲  Increase by {pct}%", null, async (s, ev) =>
                    await ApplyPriceAdjustmentAsync(targets, pct / 100m));
            }
            cm.Items.Add(new ToolStripSeparator());
            foreach (int pct in new[] { 3, 5, 10, 15, 20 })
            {
                cm.Items.Add($"▼  Decrease by {pct}%", null, async (s, ev) =>
                    await ApplyPriceAdjustmentAsync(targets, -(pct / 100m)));
            }
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("✎  Set custom %...", null, async (s, ev) =>
                await PromptCustomAdjustmentAsync(targets));

            // Setting the colors on the strip alone doesn't reach the menu items,
            // so each item gets them explicitly.
            if (AppTheme.IsDark)
            {
                foreach (ToolStripItem item in cm.Items)
                    if (item is ToolStripMenuItem mi)
                    {
                        mi.ForeColor = AppTheme.TextDark;
                        mi.BackColor = Color.FromArgb(22, 33, 54);
                    }
            }

            // Control.MousePosition is in screen coordinates; converting it opens the menu at the
            // pointer within the grid.
            cm.Show(_grid, _grid.PointToClient(Control.MousePosition));
        }

        /// <summary>
        /// pct is a fraction: 0.05 raises a price by 5%, -0.05 lowers it by 5%. At -1 or below the
        /// new price is 0 or less, which SavePriceAsync refuses, so those rows count as failed.
        /// </summary>
        private async Task ApplyPriceAdjustmentAsync(List<MatRow> targets, decimal pct)
        {
            // N0 shows whole percents only, so a custom 7.5% is applied in full but labelled
            // without its decimal.
            string pctStr = $"{(pct >= 0 ? "+" : "")}{pct * 100:N0}%";
            int shown = Math.Min(5, targets.Count);
            string previewLines = string.Join("\n",
                targets.Take(shown).Select(t =>
                {
                    // Uses the same formula as the save below, so the preview matches what gets
                    // written. Example: 12.3456 at +5% is 12.96288, rounded to 12.9629.
                    decimal newP = Math.Round(t.Price * (1 + pct), 4);
                    return $"  {t.ItemCode,-18}  {t.Price:N4}  →  {newP:N4}";
                }));
            // Only the first five rows are previewed; the rest are counted.
            if (targets.Count > shown)
                previewLines += $"\n  ... and {targets.Count - shown} more";

            if (EvtavanDialog.Show(
                    $"Apply {pctStr} adjustment to {targets.Count} item{(targets.Count == 1 ? "" : "s")}?\n\n{previewLines}",
                    "Price Adjustment " + pctStr,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            int saved = 0, failed = 0;
            // Rows are written one at a time, each on its own connection; a failed row does not
            // stop the rest.
            foreach (var t in targets)
            {
                decimal newPrice = Math.Round(t.Price * (1 + pct), 4);
                var (ok, _) = await SavePriceAsync(t, newPrice);
                if (ok) saved++; else failed++;
            }

            string msg = saved > 0
                ? $"✓ Adjusted {saved} price{(saved == 1 ? "" : "s")} by {pctStr}"
                  + (failed > 0 ? $"\n✗ {failed} failed (no UID)" : "")
                : "✗ No prices saved - items may not have a database UID.";

            EvtavanDialog.Show(msg, "Price Adjustment", MessageBoxButtons.OK,
                saved > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);

            // The list is reloaded from the database before rows, statistics and grid are rebuilt.
            // If the reload fails, _raw keeps its previous contents.
            await RefreshRawAsync();
            BuildRows();
            BuildStatsSidebar();
            _grid?.Invalidate();
        }

        private async Task PromptCustomAdjustmentAsync(List<MatRow> targets)
        {
            using var dlg = new Form
            {
                Text            = "Custom Price Adjustment",
                Size            = new Size(340, 180),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition   = FormStartPosition.CenterParent,
                MaximizeBox     = false,
                MinimizeBox     = false,
                BackColor       = AppTheme.BgCard,
            };
            var lbl = new Label
            {
                Text      = $"Enter adjustment % for {targets.Count} item{(targets.Count == 1 ? "" : "s")}:\n(positive = increase, negative = decrease, e.g.  7.5  or  -4)",
                Left      = 16, Top = 14, Width = 300, Height = 42,
                Font      = AppTheme.SmallFont,
                ForeColor = AppTheme.TextMedium,
            };
            var tb = new TextBox
            {
                Left      = 16, Top = 60, Width = 120, Height = 26,
                Font      = AppTheme.BodyFont, Text = "5",
                BackColor = AppTheme.InputBg, ForeColor = AppTheme.TextDark,
            };
            var ok = AppTheme.MakeButton("Apply", primary: true, width: 80, topRight: false, height: 28);
            ok.DialogResult = DialogResult.OK; ok.Left = 148; ok.Top = 58;
            var cancel = AppTheme.MakeButton("Cancel", primary: false, width: 80, topRight: false, height: 28);
            cancel.DialogResult = DialogResult.Cancel; cancel.Left = 236; cancel.Top = 58;
            dlg.AcceptButton = ok; dlg.CancelButton = cancel;
            dlg.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });

            // Cancel or closing the dialog changes nothing.
            if (dlg.ShowDialog() != DialogResult.OK) return;

            // A "%" sign is dropped and a comma taken as the decimal point, so "7,5%" reads as
            // 7.5. Zero and unparsable text are refused; the entered percent is divided by 100
            // below.
            if (!decimal.TryParse(tb.Text.Trim().Replace("%", "").Replace(",", "."),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out decimal pct) || pct == 0)
            {
                EvtavanDialog.Show("Invalid percentage - enter a number like 7.5 or -4.",
                    "Invalid Input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            await ApplyPriceAdjustmentAsync(targets, pct / 100m);
        }

        // Pulls the item's bulk per-1,000 (MLF / MSF / MCF / MBF) unit price out of a myFBM
        // product page's markup. Returns null if unresolved.
        private static decimal? ExtractBulkUnitPrice(string html)
        {
            // 1. Rendered "$X.XX MSF" / "$X.XX / MSF" text near a price tier label.
            foreach (string uom in new[] { "MLF", "MSF", "MCF", "MBF" })
            {
                // The first unit in the list that matches wins, so an MLF price is taken over an
                // MSF price on the same page. Thousands separators are removed: "$1,250.00 MSF"
                // gives 1250.00.
                var m = Regex.Match(html, @"\$\s*([\d,]+(?:\.\d{1,4})?)\s*[/\\]?\s*" + uom,
                    RegexOptions.IgnoreCase);
                if (m.Success && decimal.TryParse(m.Groups[1].Value.Replace(",", ""), out decimal v) && v > 0)
                    return v;

                // Some pages render just the number before the unit, with no "$".
                m = Regex.Match(html, @"([\d,]+(?:\.\d{1,4})?)\s*(?:&nbsp;)?\s*" + uom + @"\b",
                    RegexOptions.IgnoreCase);
                if (m.Success && decimal.TryParse(m.Groups[1].Value.Replace(",", ""), out v) && v > 0)
                    return v;
            }

            // 2. data-attribute form: data-price="7.00" data-uom="MSF" (either order)
            var dp = Regex.Match(html,
                @"data-price=""([\d.]+)""\s+data-uom=""(MLF|MSF|MCF|MBF)""",
                RegexOptions.IgnoreCase);
            if (!dp.Success)
                dp = Regex.Match(html,
                    @"data-uom=""(MLF|MSF|MCF|MBF)""\s+data-price=""([\d.]+)""",
                    RegexOptions.IgnoreCase);
            if (dp.Success)
            {
                // In the second pattern group 1 holds the unit letters, which contain no digit, so
                // the price is read from group 2.
                string digits = dp.Groups[1].Value.Any(char.IsDigit) ? dp.Groups[1].Value : dp.Groups[2].Value;
                if (decimal.TryParse(digits, out decimal v) && v > 0) return v;
            }

            // 3. JSON-LD <script type="application/ld+json"> with a Product/Offer unitCode of MLF/MSF
            foreach (Match sc in Regex.Matches(html,
                @"<script[^>]*type=[""']application/ld\+json[""'][^>]*>(.*?)</script>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string json = sc.Groups[1].Value;
                // Only JSON-LD blocks naming a per-thousand unit code are searched; the first
                // positive "price" in such a block is used.
                if (!Regex.IsMatch(json, @"""unitCode""\s*:\s*""(MLF|MSF|MCF|MBF)""", RegexOptions.IgnoreCase))
                    continue;
                var pm = Regex.Match(json, @"""price""\s*:\s*""?([\d.]+)""?");
                if (pm.Success && decimal.TryParse(pm.Groups[1].Value, out decimal v) && v > 0)
                    return v;
            }

            // 4. JS config blob: pricePerMLF / mlfPrice / msfPrice / pricePerMSF etc.
            var jsm = Regex.Match(html,
                @"(?:pricePerMLF|mlf_?price|msfPrice|pricePerMSF|bulkPrice|unitPrice)[""']?\s*[=:]\s*[""']?([\d.]+)",
                RegexOptions.IgnoreCase);
            // Any of these keys matches without a unit check, and only the first occurrence on the
            // page is tried.
            if (jsm.Success && decimal.TryParse(jsm.Groups[1].Value, out decimal jv) && jv > 0)
                return jv;

            // 5. Inline <script> data near a uom token (catch-all for JS string vars)
            foreach (Match sc in Regex.Matches(html, @"<script[^>]*>(.*?)</script>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                string js = sc.Groups[1].Value;
                if (!Regex.IsMatch(js, @"""uom""\s*:\s*""(MLF|MSF|MCF|MBF)""", RegexOptions.IgnoreCase))
                    continue;
                var pm = Regex.Match(js, @"""uom""\s*:\s*""(MLF|MSF|MCF|MBF)""", RegexOptions.IgnoreCase);
                // The price is searched for within 200 characters either side of the uom token.
                // Example: a token at index 150 in a 300-character script gives a window starting
                // at 0 and 300 characters long.
                int near = Math.Max(0, pm.Index - 200);
                int len  = Math.Min(400, js.Length - near);
                var pm2 = Regex.Match(js.Substring(near, len), @"""price""\s*:\s*""?([\d.]+)""?", RegexOptions.IgnoreCase);
                if (pm2.Success && decimal.TryParse(pm2.Groups[1].Value, out decimal pv2) && pv2 > 0)
                    return pv2;
            }

            // null means no step produced a positive price.
            return null;
        }

        // ───── myFBM multi-pass search + bulk scrape ─────
        // Strips the trailing 2-digit length suffix a row's ItemCode may carry (e.g.
        // "XSFNP18084-16") when that suffix is a standard length — searching myFBM with
        // that suffix typically returns a different product.
        private static string StripLengthSuffix(string code)
        {
            // Only a two-digit suffix listed in _stdLengths is removed: "-16" goes, "-30" stays.
            var lm = Regex.Match(code, @"-(\d{2})$");
            if (lm.Success && _stdLengths.Contains(lm.Groups[1].Value))
                return code.Substring(0, lm.Index);
            return code;
        }
        // Strips a trailing variant word off an item code BEFORE matching — e.g. "S6060 AR"
        // has to match a URL slug keyed on the base code alone, otherwise the " AR" token
        // skews the token-overlap score and the correct product gets dropped.
        private static string StripVariantSuffix(string code)
        {
            // Only one trailing variant word is removed: "S6060 AR" becomes "S6060".
            return Regex.Replace(code.Trim(), @"\s+(G\d{2,3}|AR|MR|XP|TYPE[\s-]?X|MOLD|LITE|PLUS|ULTRA)$", "",
                RegexOptions.IgnoreCase).Trim();
        }

        private static string NormalizeCode(string s)
        {
            // Both sides of every comparison go through this, e.g. "XSFNP18084-16" becomes
            // "sfnp18084". Only the first character is tested for x or s, so a code that begins
            // with S loses that letter too.
            s = StripLengthSuffix(s.Trim()).ToLowerInvariant();
            s = Regex.Replace(s, @"^[xs]", "");            // drop x/s size prefix
            s = Regex.Replace(s, @"[-_.\s]", "");          // drop separators
            return s;
        }

        // For partial/fuzzy matching — splits on separators, letter/number boundaries,
        // and lowercases, so "xsfnp22460p" → ["sfnp", "22460"].
        private static List<string> Tokenize(string s)
        {
            s = StripLengthSuffix(s.Trim()).ToLowerInvariant();
            s = Regex.Replace(s, @"^[xs]", "");
            var raw = Regex.Split(s, @"[-_.\s]+");
            var tokens = new List<string>();
            // Tokens shorter than two characters are dropped, which is why the trailing "p" in the
            // example above is lost.
            foreach (var r in raw)
                foreach (var t in Regex.Split(r, @"(?<=\d)(?=[a-z])|(?<=[a-z])(?=\d)"))
                    if (t.Length >= 2) tokens.Add(t);
            return tokens;
        }

        // Overlap between two token sets, weighted toward our set's coverage —
        // how much of the thing we're trying to find is present in the candidate.
        private static double TokenOverlapScore(List<string> ours, List<string> theirs)
        {
            // An empty token list on either side scores 0.
            if (ours.Count == 0 || theirs.Count == 0) return 0;
            int hits = 0;
            // A token of three characters or fewer also counts as a hit when it appears anywhere
            // in the other token. Example: ours ["sfnp","22460"] against ["sfnp","22460","16"]
            // scores 1.0; finding only "sfnp" scores 0.5.
            foreach (var o in ours)
                if (theirs.Any(t => t == o || t.StartsWith(o, StringComparison.Ordinal)
                                            || o.StartsWith(t, StringComparison.Ordinal)
                                            || (o.Length <= 3 && t.Contains(o))
                                            || (t.Length <= 3 && o.Contains(t))))
                    hits++;
            return (double)hits / Math.Max(ours.Count, 1);
        }

        // Best product of a price list for one row, scored like the myFBM code pass: the
        // normalized code equal to the SKU or MFG# (1.0), one containing the other (0.9),
        // else token overlap with SKU + MFG# + name (x 0.8). Below 0.5 is no match.
        private static (FbmProduct? best, string matchType) FindBestFbmMatch(string itemCode, string description,
            List<FbmProduct> catalog)
        {
            string ourNorm = NormalizeCode(StripVariantSuffix(itemCode));
            var ourTokens  = Tokenize(StripVariantSuffix(itemCode) + " " + description);

            FbmProduct? best = null;
            double bestScore = 0;
            string bestType  = "";
            foreach (var p in catalog)
            {
                string sku = NormalizeCode(p.Sku ?? ""), mfg = NormalizeCode(p.Mfg ?? "");
                double score;
                string type;
                // The length check keeps an empty code from matching a product that has no SKU or
                // MFG#.
                if (ourNorm.Length > 0 && (sku == ourNorm || mfg == ourNorm))
                {
                    score = 1.0; type = sku == ourNorm ? "SKU match" : "MFG# match";
                }
                else if (ourNorm.Length >= 4 && new[] { sku, mfg }.Any(c => c.Length >= 4 && (c.Contains(ourNorm) || ourNorm.Contains(c))))
                {
                    // Containment counts only when both codes have at least four characters, so a
                    // short code does not match every product that happens to contain it.
                    score = 0.9; type = "Partial code";
                }
                else
                {
                    score = TokenOverlapScore(ourTokens, Tokenize(p.Sku + " " + p.Mfg + " " + p.Name)) * 0.8;
                    type  = "Name match";
                }
                // Strictly greater, so on equal scores the earlier product in the list is kept.
                if (score > bestScore) { best = p; bestScore = score; bestType = type; }
            }
            // A name match is scaled by 0.8, so it needs a token overlap of at least 0.625 to
            // reach 0.5.
            return bestScore >= 0.5 ? (best, bestType) : (null, "");
        }

        private async Task<(decimal? price, string url)> FetchFbmSearchAsync(string itemCode, string description)
        {
            if (string.IsNullOrWhiteSpace(itemCode) && string.IsNullOrWhiteSpace(description))
                return (null, "");

            var result = await TryFbmSearch(itemCode, description, useDescription: false);
            // Price codes: a positive value is a price, -1 a login page, -2 a product page without
            // a bulk price, null nothing found. A price or -1 returns here; a -2 or null goes on
            // to the description search.
            if (result.price.HasValue && result.price.Value != -2m)
                return result;

            // Code search turned up nothing actionable — fall back to a description-only
            // search before giving up, since myFBM's catalog doesn't always carry the
            // token-for-token code a material row uses.
            if (string.IsNullOrWhiteSpace(description) || description == itemCode)
                return result;

            if (_scanLblSub != null)
            {
                _scanLblSub.Text = "No code match - trying description...";
                // DoEvents handles pending window messages so the new status text paints before
                // the request starts.
                Application.DoEvents();
            }

            var descResult = await TryFbmSearch(itemCode, description, useDescription: true);
            if (descResult.price is > 0)
                return descResult;

            // Description search also missed — keep what the code search reported,
            // unless it found nothing at all.
            return !result.price.HasValue && descResult.price.HasValue ? descResult : result;
        }

        private async Task<(decimal? price, string url)> TryFbmSearch(string itemCode, string description,
            bool useDescription)
        {
            // Trailing variant and length suffixes (e.g. " AR", " G75", "-16") are dropped
            // from the code before it is used as a search query.
            string baseCode = StripLengthSuffix(StripVariantSuffix(itemCode.Trim()));
            string query;
            if (useDescription)
            {
                var stopWords = new[] { "and", "the", "for", "with", "in", "of" };
                // Up to four words longer than two characters, stop words removed. Example: "Type
                // X Gypsum Board for Ceilings" searches "Type Gypsum Board Ceilings".
                var words = description.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length > 2 && !stopWords.Contains(w.ToLower())).Take(4);
                query = string.Join(" ", words);
            }
            else
            {
                // A base code under three characters is not used; the description is searched
                // instead.
                query = baseCode.Length >= 3 ? baseCode : description.Trim();
            }
            // Queries under two characters are never sent.
            if (query.Length < 2) return (null, "");

            var searchUrl = $"{FbmBaseUrl}/search?q={Uri.EscapeDataString(query)}";
            if (_scanLblSub != null)
            {
                _scanLblSub.Text = $"Searching: {query}";
                Application.DoEvents();
            }
            Application.DoEvents();

            try
            {
                var html = await _http.GetStringAsync(searchUrl);
                var doc  = new HtmlDocument();
                doc.LoadHtml(html);

                // Only links containing "/p/" are taken as product pages; duplicates are removed
                // so no page is fetched twice.
                var links = doc.DocumentNode.SelectNodes("//a[@href]")
                    ?.Select(a => a.GetAttributeValue("href", ""))
                    .Where(h => h.Contains("/p/") && h.Length > 4)
                    .Distinct()
                    .ToList() ?? new List<string>();

                var ourTokens    = Tokenize(StripVariantSuffix(itemCode) + " " + description);
                var ourNormCode  = NormalizeCode(StripVariantSuffix(itemCode));

                var scored = links
                    .Select(h =>
                    {
                        // The slug is the last path segment without its query string, with a
                        // leading "base_" removed.
                        var slug = h.Split('/').Last().Split('?')[0];
                        slug = Regex.Replace(slug, @"^base_", "", RegexOptions.IgnoreCase);
                        var slugNorm   = NormalizeCode(slug);
                        var slugTokens = Tokenize(slug);

                        double score;
                        if (!useDescription)
                        {
                            // Code pass: prefer a URL whose normalized slug matches or
                            // contains our normalized code; fall back to token overlap.
                            if (ourNormCode.Length > 0 && slugNorm == ourNormCode) score = 1.0;
                            else if (ourNormCode.Length > 0 && slugNorm.Length > 0 && (slugNorm.Contains(ourNormCode) || ourNormCode.Contains(slugNorm))) score = 0.9;
                            else score = TokenOverlapScore(ourTokens, slugTokens) * 0.8;
                        }
                        else
                        {
                            // Description pass only — candidates were searched by words,
                            // so weight general overlap against the description instead
                            // of demanding a code hit that isn't there.
                            var descTokens = Tokenize(description);
                            score = TokenOverlapScore(descTokens, slugTokens) * 0.7;
                        }
                        return (href: h, score);
                    })
                    .Where(x => x.score >= (useDescription ? 0.3 : 0.5))
                    .OrderByDescending(x => x.score)
                    .Take(3)
                    .ToList();

                foreach (var (href, score) in scored)
                {
                    var fullUrl = href.StartsWith("http") ? href : FbmBaseUrl + href;

                    if (_scanLblSub != null)
                    {
                        _scanLblSub.Text = $"Trying match ({score:P0})...";
                        Application.DoEvents();
                    }
                    Application.DoEvents();

                    try
                    {
                        var pageHtml = await _http.GetStringAsync(fullUrl);
                        bool looksLikeLogin = pageHtml.Contains("login", StringComparison.OrdinalIgnoreCase) &&
                                              (pageHtml.Contains("sign in", StringComparison.OrdinalIgnoreCase)
                                               || pageHtml.Contains("password", StringComparison.OrdinalIgnoreCase)
                                               || pageHtml.Contains("loginForm", StringComparison.OrdinalIgnoreCase));

                        // Prefer the bulk per-unit (MLF/MSF/MCF/MBF) price.
                        var bulkUnitPrice = ExtractBulkUnitPrice(pageHtml);
                        // The price is checked before the login test, so a page that mentions
                        // login but still shows a bulk price returns the price.
                        if (bulkUnitPrice is > 0)
                            return (bulkUnitPrice, fullUrl);

                        if (looksLikeLogin)
                            return (-1m, fullUrl);   // Found page but requires login

                        // The first candidate page that loads ends the search. Only a fetch that
                        // throws moves on to the next candidate.
                        return (-2m, fullUrl);       // Found page but couldn't extract a bulk price
                    }
                    catch { /* try next candidate */ }

                    // The 300 ms wait is reached only after a candidate's fetch threw.
                    await Task.Delay(300);
                }

                // No candidate produced a result — only now is a generic "login wall"
                // hit worth reporting as its own status.
                bool searchPageIsLogin = html.Contains("login", StringComparison.OrdinalIgnoreCase) &&
                                          html.Contains("sign in", StringComparison.OrdinalIgnoreCase);
                if (searchPageIsLogin)
                    return (-1m, searchUrl);
            }
            catch { }

            // Any failure of the search request itself, including the 20-second timeout, ends in
            // null.
            return (null, "");
        }

        // ── Gator Gypsum lookup ─────
        // Searches Gator Gypsum for the code and reads the bulk unit price off the product page
        // whose URL carries the same normalized code. -1 means the Gator login is needed.
        private async Task<decimal?> ScrapeGatorGypsumAsync(string code)
        {
            string baseCode = StripLengthSuffix(StripVariantSuffix(code.Trim()));
            if (baseCode.Length < 2) return null;
            try
            {
                var html = await _http.GetStringAsync($"{GatorBaseUrl}/search?q={Uri.EscapeDataString(baseCode)}");
                var doc  = new HtmlDocument();
                doc.LoadHtml(html);
                // Only the first product link whose slug normalizes to the same code as baseCode
                // is fetched.
                var href = doc.DocumentNode.SelectNodes("//a[@href]")
                    ?.Select(a => a.GetAttributeValue("href", ""))
                    .FirstOrDefault(h => h.Contains("/p/") && NormalizeCode(h.Split('/').Last().Split('?')[0]) == NormalizeCode(baseCode));
                // With no matching link, the login test runs on the search page itself.
                string page = html;
                if (href != null)
                {
                    page = await _http.GetStringAsync(href.StartsWith("http") ? href : GatorBaseUrl + href);
                    var price = ExtractBulkUnitPrice(page);
                    if (price is > 0) return price;
                }
                bool looksLikeLogin = page.Contains("login", StringComparison.OrdinalIgnoreCase) &&
                                      (page.Contains("sign in", StringComparison.OrdinalIgnoreCase)
                                       || page.Contains("password", StringComparison.OrdinalIgnoreCase));
                // null covers both a missing product and a product page without a bulk price.
                return looksLikeLogin ? -1m : null;
            }
            catch { return null; }
        }

        private async Task RefreshRawAsync()
        {
            try
            {
                using var conn = await _db.OpenConnectionAsync();
                _raw = await QueryRawAsync(conn);
            }
            catch { }
        }

        /// <summary>Writes one price back to the master-library material row by Uid, falling back to
        /// the MasterItem-level price column when no material row matched.</summary>
        // guardAgainstPriorPrice: rejects a price that is 5x or more, or 0.2x or less, of the current
        // price so it can be reviewed by hand.
        private async Task<(bool ok, string error)> SavePriceAsync(MatRow t, decimal price, bool guardAgainstPriorPrice = false)
        {
            // Rows without a Uid are never written.
            if (t.EstUid == null)
                return (false, "No row Uid for " + t.ItemCode + " - cannot safely write");
            // Accepted prices lie above 0 and at most 1,000,000.
            if (price <= 0 || price > 1_000_000m)
                return (false, $"Price {price:C} out of range for {t.ItemCode} - skipped");
            if (guardAgainstPriorPrice && t.Price > 0)
            {
                // Example: a current price of 10.00 and a new one of 50.00 give a ratio of 5,
                // which is refused; a new price of 2.00 gives 0.2, also refused. A current price
                // of 0 skips this check.
                decimal ratio = price / t.Price;
                if (ratio >= 5m || ratio <= 0.2m)
                    return (false, $"{t.ItemCode}: {price:C} is {ratio:0.#}× the current {t.Price:C} - needs manual review");
            }
            try
            {
                using var conn = await _db.OpenConnectionAsync();
                {
                    int rows = await conn.ExecuteAsync(
                        "UPDATE dbo.MasterItemMaterialRow SET Price=@p, EditDate=GETDATE() WHERE Uid=@uid",
                        new { p = price, uid = t.EstUid });
                    // No material row matched — write the MasterItem-level price column instead.
                    if (rows == 0)
                        rows = await conn.ExecuteAsync(
                        "UPDATE dbo.MasterItem SET MaterialPrice=@p, LastChanged=GETDATE() WHERE MaterialRowUid=@uid",
                        new { p = price, uid = t.EstUid });
                    if (rows > 0)
                    {
                        // The row in memory changes only after the database reports a written row,
                        // and Total is recomputed from Qty.
                        t.Price = price; t.Total = price * t.Qty; t.LastChanged = DateTime.Today;
                        t.NoPrice = false; t.IsStale = false;
                        return (true, "");
                    }
                    // Reached when neither table had a row for this Uid.
                    return (false, $"EstUid {t.EstUid} matched 0 rows for {t.ItemCode}");
                }
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

    }
}
