/*
 * Holds the application's shared palette, fonts and theme-dependent colors, and offers helpers
 * that build or restyle WinForms controls from them. The static constructor runs ApplyLight, so
 * the theme-aware properties are filled before any member is read. ApplyLight, ApplyDark or
 * Apply(bool) later overwrite all of those properties and set IsDark. MakeButton, StyleGrid and
 * StyleComboBox copy the current values into a control when they are called, so a control styled
 * before a theme switch keeps its old colors until it is styled again. The dark-only paths share
 * the SetWindowTheme import, and the rounded-shape helpers share the same four-arc path
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace LordeNix.Theme
{
    /// <summary>
    /// Shared UI theme — palette and small helpers so every view looks consistent.
    /// Colors are mutable so ApplyLight()/ApplyDark() can swap the whole app at once.
    /// </summary>
    public static class AppTheme
    {
        // ── Palette (static — same look regardless of theme) ──
        public static readonly Color Blue      = Color.FromArgb(15, 108, 189);
        /// <summary>
        /// In MakeButton this is the hover fill of primary buttons, while Blue is their resting
        /// fill and border; Blue is also assigned to BorderFocus, BorderAccent, SelectedAccent and
        /// BluePale in both themes.
        /// </summary>
        public static readonly Color BlueDark  = Color.FromArgb(11, 84, 148);
        public static readonly Color Green     = Color.FromArgb(16, 124, 16);
        /// <summary>
        /// Fill and border of danger buttons; their hover fill is a separate darker literal written
        /// directly in MakeButton.
        /// </summary>
        public static readonly Color Red       = Color.FromArgb(209, 52, 56);
        /// <summary>
        /// Both themes assign this to Gold, so Gold never differs between light and dark.
        /// </summary>
        public static readonly Color Yellow    = Color.FromArgb(234, 179, 8);
        public static readonly Color Orange    = Color.FromArgb(202, 80, 16);
        public static readonly Color Purple    = Color.FromArgb(168, 85, 247);
        public static readonly Color Teal      = Color.FromArgb(20, 184, 166);
        public static readonly Color Indigo    = Color.FromArgb(99, 102, 241);
        /// <summary>
        /// GreenLight and RedLight are the badge backgrounds for the won and lost statuses in
        /// StatusBadge; like every color in this block, they do not change with the theme.
        /// </summary>
        public static readonly Color GreenLight = Color.FromArgb(220, 252, 231);
        public static readonly Color RedLight   = Color.FromArgb(254, 226, 226);

        /// <summary>
        /// Static field initializers run in textual order, so this array can use Blue through
        /// Purple only because they are declared above it; two entries are inline values with no
        /// named field. It holds ten colors, at indexes 0 to 9.
        /// </summary>
        public static readonly Color[] ChartColors =
            { Blue, Green, Yellow, Orange, Teal, Red, Color.FromArgb(236, 72, 153), Indigo, Purple, Color.FromArgb(14, 165, 233) };

        // ── Theme-aware tokens (update via ApplyLight/ApplyDark) ──
        public static bool IsDark { get; private set; }

        // Sidebar
        public static Color Sidebar       { get; private set; }
        public static Color SidebarText   { get; private set; }
        /// <summary>
        /// In light mode, hover and active share one grey, so only the dark theme tells them apart.
        /// </summary>
        public static Color SidebarHover  { get; private set; }
        public static Color SidebarActive { get; private set; }

        // Backgrounds
        public static Color BgMain  { get; private set; }
        /// <summary>
        /// BgCard is the fill for outline buttons and for grid cells and backgrounds in StyleGrid;
        /// the CardBg alias further down reads it on each access.
        /// </summary>
        public static Color BgCard  { get; private set; }
        public static Color CardBorder { get; private set; }

        // Text
        public static Color TextDark   { get; private set; }
        public static Color TextMedium { get; private set; }
        public static Color TextLight  { get; private set; }

        // Grid
        public static Color GridHeader  { get; private set; }
        /// <summary>
        /// GridAltRow is painted on alternating grid rows; in dark mode it has the same value as
        /// InputBg, RowAlt and the unselected item fill drawn by StyleComboBox.
        /// </summary>
        public static Color GridAltRow  { get; private set; }
        public static Color GridBorder  { get; private set; }

        // Bars
        public static Color BarTrack { get; private set; }

        // Tonal backgrounds (inset areas, sunken panels, input fields)
        public static Color BgInset   { get; private set; }
        public static Color BgSunken  { get; private set; }
        public static Color InputBg   { get; private set; }
        public static Color InputBorder { get; private set; }

        // Hover/active
        public static Color HoverBg { get; private set; }
        public static Color AccentSubtle { get; private set; }

        // ── Fonts (Segoe UI / Segoe UI Semibold / Segoe UI Bold) ──
        public static readonly Font TitleFont     = new Font("Segoe UI Semibold", 20, FontStyle.Regular);
        public static readonly Font SubtitleFont  = new Font("Segoe UI Semibold", 13, FontStyle.Regular);
        public static readonly Font BodyFont      = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        public static readonly Font SmallFont     = new Font("Segoe UI", 8.5f, FontStyle.Regular);
        public static readonly Font StatValueFont = new Font("Segoe UI Semibold", 26, FontStyle.Regular);
        public static readonly Font StatLabelFont = new Font("Segoe UI Semibold", 8, FontStyle.Regular);
        public static readonly Font StatSubFont   = new Font("Segoe UI", 8, FontStyle.Regular);
        public static readonly Font NavFont       = new Font("Segoe UI", 10.5f, FontStyle.Regular);
        public static readonly Font BrandFont     = new Font("Segoe UI Bold", 16, FontStyle.Regular);
        public static readonly Font BrandSubFont  = new Font("Segoe UI Semibold", 8, FontStyle.Regular);
        public static readonly Font GridHeaderFont = new Font("Segoe UI Semibold", 8.5f, FontStyle.Regular);
        public static readonly Font GridFont      = new Font("Segoe UI", 9, FontStyle.Regular);
        /// <summary>
        /// Built from GridFont, so it has to stay declared after GridFont: static initializers run
        /// top to bottom, and GridFont would still be null here if the two were swapped.
        /// </summary>
        public static readonly Font GridBoldFont  = new Font(GridFont, FontStyle.Bold);
        public static readonly Font ChartLabelFont= new Font("Segoe UI", 8.5f, FontStyle.Regular);
        public static readonly Font ChartValueFont= new Font("Segoe UI Semibold", 9, FontStyle.Regular);
        public static readonly Font BadgeFont     = new Font("Segoe UI Semibold", 7.5f, FontStyle.Regular);
        public static readonly Font PillLabelFont = new Font("Segoe UI", 10.5f, FontStyle.Regular);
        public static readonly Font PillValueFont = new Font("Segoe UI Semibold", 11.5f, FontStyle.Regular);
        public static readonly Font ButtonFont    = new Font("Segoe UI Semibold", 9, FontStyle.Regular);

        // ── Project Explorer tokens ──
        public static Color BorderLight    { get; private set; }
        public static Color BorderMedium   { get; private set; }
        public static Color BorderFaint    { get; private set; }
        public static Color BorderFocus    { get; private set; }
        public static Color BorderAccent   { get; private set; }
        public static Color SelectedBg     { get; private set; }
        public static Color SelectedAccent { get; private set; }
        public static Color RowAlt         { get; private set; }
        public static Color TextSubtle     { get; private set; }
        public static Color TextSoft       { get; private set; }
        public static Color TextGhost      { get; private set; }
        public static Color BluePale       { get; private set; }
        public static Color Gold           { get; private set; }
        public static Color ToolbarBg      { get; private set; }
        public const int BtnRefDelay = 100;   // ms a refresh button waits before it repaints
        /// <summary>
        /// These aliases hold the very same Font objects as the fields they copy, because Font is a
        /// reference type. They work only because they are declared after those fields; for
        /// example, FontSmallBold is GridHeaderFont, Segoe UI Semibold 8.5.
        /// </summary>
        public static readonly Font FontBody        = BodyFont;
        public static readonly Font FontSmall       = SmallFont;
        public static readonly Font FontSmallBold   = GridHeaderFont;
        public static readonly Font FontBtnSm       = ButtonFont;
        public static readonly Font FontSubheading  = SubtitleFont;
        public static readonly Font FontMicroSpaced = BadgeFont;
        // A new font each time: callers may dispose it
        public static Font FontMicroLabelSpaced => new Font(BadgeFont, BadgeFont.Style);

        // ── Initialise with light theme ──
        static AppTheme() => ApplyLight();

        /// <summary>
        /// Writes every theme-aware property to its light value and clears IsDark.
        /// </summary>
        public static void ApplyLight()
        {
            IsDark = false;
            // Sidebar — light background
            Sidebar        = Color.White;
            SidebarText    = Color.FromArgb(96, 94, 92);   // grey-600
            SidebarHover   = Color.FromArgb(243, 242, 241); // grey-100
            SidebarActive  = Color.FromArgb(243, 242, 241); // grey-100

            // Backgrounds
            BgMain    = Color.FromArgb(250, 250, 250);
            BgCard    = Color.White;
            CardBorder  = Color.FromArgb(225, 223, 221);  // grey-300

            // Text
            TextDark   = Color.FromArgb(50, 49, 48);    // grey-900
            TextMedium = Color.FromArgb(96, 94, 92);    // grey-600
            TextLight  = Color.FromArgb(161, 159, 157);  // grey-500

            // Grid
            GridHeader  = Color.FromArgb(250, 250, 250);  // grey-50
            GridAltRow  = Color.FromArgb(250, 250, 250);  // grey-50
            GridBorder  = Color.FromArgb(243, 242, 241);  // grey-100

            // Bars
            BarTrack = Color.FromArgb(243, 242, 241);  // grey-100

            // Inset & sunken
            BgInset    = Color.FromArgb(250, 250, 250);
            BgSunken   = Color.White;
            InputBg    = Color.White;
            InputBorder= Color.FromArgb(225, 223, 221);
            HoverBg    = Color.FromArgb(243, 244, 246);
            AccentSubtle = Color.FromArgb(235, 243, 252);

            // Project Explorer
            BorderLight    = Color.FromArgb(225, 223, 221);  // = CardBorder
            BorderMedium   = Color.FromArgb(225, 223, 221);  // = InputBorder
            BorderFaint    = Color.FromArgb(243, 242, 241);  // = GridBorder
            BorderFocus    = Blue;
            BorderAccent   = Blue;
            SelectedBg     = Color.FromArgb(235, 243, 252);  // = AccentSubtle
            SelectedAccent = Blue;
            RowAlt         = Color.FromArgb(250, 250, 250);  // = GridAltRow
            TextSubtle     = Color.FromArgb(161, 159, 157);  // = TextLight
            TextSoft       = Color.FromArgb(96, 94, 92);     // = TextMedium
            TextGhost      = Color.FromArgb(161, 159, 157);  // = TextLight
            BluePale       = Blue;
            Gold           = Yellow;
            ToolbarBg      = Color.FromArgb(250, 250, 250);  // = BgInset
        }

        /// <summary>
        /// Dark counterpart of ApplyLight: it sets IsDark and writes the same set of properties, so
        /// a switch in either direction leaves no token from the other theme behind. The fonts and
        /// the fixed palette are not touched.
        /// </summary>
        public static void ApplyDark()
        {
            IsDark = true;
            Sidebar        = Color.FromArgb(15, 23, 42);     // #0f172a — dark sidebar nav
            SidebarText    = Color.FromArgb(148, 163, 184);   // slate-400
            SidebarHover   = Color.FromArgb(30, 41, 59);      // slate-800
            SidebarActive  = Color.FromArgb(51, 65, 85);      // slate-700

            // Backgrounds
            BgMain    = Color.FromArgb(15, 23, 42);      // #0f172a — dark body bg
            BgCard    = Color.FromArgb(30, 41, 59);      // #1e293b — card/panel bg
            CardBorder  = Color.FromArgb(51, 65, 85);      // #334155 — border

            // Text
            TextDark   = Color.FromArgb(233, 238, 245);   // #e9eef5
            TextMedium = Color.FromArgb(176, 190, 210);   // #b0bed2
            TextLight  = Color.FromArgb(139, 154, 178);   // #8b9ab2

            // Grid — bolder alternating rows & header for dark mode readability
            GridHeader  = Color.FromArgb(17, 24, 39);      // #111827 — dark header
            GridAltRow  = Color.FromArgb(22, 33, 54);      // #162136 — alternating row tint
            GridBorder  = Color.FromArgb(51, 65, 85);      // #334155

            // Bars
            BarTrack = Color.FromArgb(51, 65, 85);

            // Inset & sunken
            BgInset    = Color.FromArgb(18, 28, 52);       // slightly lighter navy for inset sections
            BgSunken   = Color.FromArgb(14, 24, 46);       // navy sunken
            InputBg    = Color.FromArgb(22, 33, 54);       // slightly different from card for input depth
            InputBorder= Color.FromArgb(35, 55, 95);       // #23375F
            HoverBg    = Color.FromArgb(28, 40, 66);
            AccentSubtle= Color.FromArgb(20, 40, 78);      // navy accent subtle

            // Project Explorer
            BorderLight    = Color.FromArgb(51, 65, 85);     // = CardBorder
            BorderMedium   = Color.FromArgb(35, 55, 95);     // = InputBorder
            BorderFaint    = Color.FromArgb(51, 65, 85);     // = GridBorder
            BorderFocus    = Blue;
            BorderAccent   = Blue;
            SelectedBg     = Color.FromArgb(20, 40, 78);     // = AccentSubtle
            SelectedAccent = Blue;
            RowAlt         = Color.FromArgb(22, 33, 54);     // = GridAltRow
            TextSubtle     = Color.FromArgb(139, 154, 178);  // = TextLight
            TextSoft       = Color.FromArgb(176, 190, 210);  // = TextMedium
            TextGhost      = Color.FromArgb(139, 154, 178);  // = TextLight
            BluePale       = Blue;
            Gold           = Yellow;
            ToolbarBg      = Color.FromArgb(18, 28, 52);     // = BgInset
        }

        // ── Legacy alias properties (preserved so existing code keeps working) ──
        public static Color CardBg                              => BgCard;
        /// <summary>
        /// These aliases are computed on every read, so unlike the Font aliases above they follow
        /// whichever theme is active; Border maps to GridBorder, not CardBorder.
        /// </summary>
        public static Color Background                         => BgMain;
        public static Color TextPrimary                        => TextDark;
        public static Color Border                             => GridBorder;
        public static Font TableFont                           => GridFont;

        /// <summary>
        /// true runs ApplyDark and false runs ApplyLight; only token values change, so controls
        /// that were already styled keep their colors until they are styled again.
        /// </summary>
        public static void Apply(bool dark) { if (dark) ApplyDark(); else ApplyLight(); }

        /// <summary>Flat primary or outline button.</summary>
        public static Button MakeButton(string text, bool primary = false, int width = 0,
                                        bool danger = false, int height = 30, bool rounded = false)
        {
            // Builds a flat button from the current theme. For example, MakeButton("Save",
            // primary: true) yields an auto-sized, 30-pixel-high button filled with Blue, with
            // white text and BlueDark on hover. A height of zero or less falls back to 30, and a
            // width of zero or less turns on AutoSize instead of a fixed width.
            var b = new Button
            {
                Text = text,
                Height = height > 0 ? height : 30,
                AutoSize = width <= 0,
                FlatStyle = FlatStyle.Flat,
                Font = ButtonFont,
                Cursor = Cursors.Hand,
                Margin = new Padding(8, 0, 0, 0),
                TabStop = false
            };
            // Width is set only when it is positive, and AutoSize is then off, so width 120 gives
            // a fixed 120-pixel button.
            if (width > 0) b.Width = width;
            b.FlatAppearance.BorderSize = 1;

            // danger is tested first, so danger wins when both danger and primary are true.
            if (danger)
            {
                b.BackColor = Red; b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = Red;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(178, 40, 44);
            }
            else if (primary)
            {
                b.BackColor = Blue; b.ForeColor = Color.White;
                b.FlatAppearance.BorderColor = Blue;
                b.FlatAppearance.MouseOverBackColor = BlueDark;
            }
            else
            {
                // The outline style reads BgCard, TextDark, CardBorder and HoverBg at this moment,
                // so its look depends on the theme that is active when the button is created.
                b.BackColor = BgCard; b.ForeColor = TextDark;
                b.FlatAppearance.BorderColor = CardBorder;
                b.FlatAppearance.MouseOverBackColor = HoverBg;
            }
            // Rounded buttons drop the flat border and are clipped to a region with 6-pixel
            // corners; the region is rebuilt from ClientRectangle on each Resize, so it follows
            // the button's current size.
            if (rounded)
            {
                b.FlatAppearance.BorderSize = 0;
                b.Resize += (s, e) => b.Region = RoundedRegion(b.ClientRectangle, 6);
            }
            return b;
        }

        /// <summary>Styles a DataGridView with a clean, flat, read-only look.</summary>
        public static void StyleGrid(DataGridView dgv)
        {
            // Restyles an existing grid for display only: no row header column, no adding,
            // deleting or resizing of rows or columns, single full-row selection, columns filling
            // the width, and only a vertical scrollbar. Header visual styles are turned off first,
            // so the header colors set below are used instead of the system look.
            dgv.EnableHeadersVisualStyles = false;
            dgv.BorderStyle = BorderStyle.None;
            dgv.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            dgv.GridColor = GridBorder;
            dgv.BackgroundColor = BgCard;

            dgv.DefaultCellStyle.BackColor = BgCard;
            dgv.DefaultCellStyle.ForeColor = TextDark;
            // Selection colors equal the normal colors, here and for alternating rows, so a
            // selected row looks the same as an unselected one.
            dgv.DefaultCellStyle.SelectionBackColor = BgCard;
            dgv.DefaultCellStyle.SelectionForeColor = TextDark;
            dgv.DefaultCellStyle.Font = GridFont;
            dgv.DefaultCellStyle.Padding = new Padding(6, 3, 6, 3);

            dgv.AlternatingRowsDefaultCellStyle.BackColor = GridAltRow;
            dgv.AlternatingRowsDefaultCellStyle.SelectionBackColor = GridAltRow;
            dgv.AlternatingRowsDefaultCellStyle.SelectionForeColor = TextDark;

            dgv.ColumnHeadersDefaultCellStyle.BackColor = GridHeader;
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = TextMedium;
            dgv.ColumnHeadersDefaultCellStyle.Font = GridHeaderFont;
            dgv.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 4, 6, 4);
            dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = GridHeader;
            dgv.ColumnHeadersDefaultCellStyle.SelectionForeColor = TextMedium;
            dgv.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            // The header is fixed at 36 pixels with resizing disabled; the 32-pixel row template
            // sets the height of rows added after this call.
            dgv.ColumnHeadersHeight = 36;
            dgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dgv.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;

            dgv.RowHeadersVisible = false;
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToDeleteRows = false;
            dgv.AllowUserToResizeRows = false;
            dgv.AllowUserToResizeColumns = false;
            dgv.ReadOnly = true;
            dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dgv.MultiSelect = false;
            dgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dgv.RowTemplate.Height = 32;
            dgv.ScrollBars = ScrollBars.Vertical;
            dgv.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;

            // Ensure no row is highlighted on load
            dgv.DataBindingComplete += (s, e) => dgv.ClearSelection();

            // In dark mode the native dark window theme is applied to the grid. The HandleCreated
            // hook covers a handle created later or recreated, and the direct call covers a handle
            // that already exists; failures of the native call are swallowed in both places.
            if (IsDark)
            {
                dgv.HandleCreated += (s, e) =>
                {
                    try { SetWindowTheme(dgv.Handle, "DarkMode_Explorer", null); } catch { }
                };
                if (dgv.IsHandleCreated)
                {
                    try { SetWindowTheme(dgv.Handle, "DarkMode_Explorer", null); } catch { }
                }
            }
        }

        /// <summary>
        /// Win32 SetWindowTheme from uxtheme; its integer return value is discarded by each call in
        /// this class.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SetWindowTheme(nint hwnd, string pszSubAppName, string pszSubIdList);

        /// <summary>Styles a ComboBox to match the active theme (flat style, owner-drawn items in dark mode).</summary>
        public static void StyleComboBox(ComboBox cb)
        {
            // Colors and flat style are applied in both themes; light mode stops here and keeps
            // the system drawing of items.
            cb.BackColor = InputBg;
            cb.ForeColor = TextDark;
            cb.FlatStyle = FlatStyle.Flat;

            if (!IsDark) return;

            // In dark mode, draw the items ourselves.
            cb.DrawMode = DrawMode.OwnerDrawFixed;
            // The handler paints every item itself, background first and then text, using
            // hardcoded dark fills rather than theme tokens; selected items get a lighter navy and
            // white text.
            cb.DrawItem += (s, e) =>
            {
                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                var bg = selected ? Color.FromArgb(38, 58, 96) : Color.FromArgb(22, 33, 54);
                var fg = selected ? Color.White : TextDark;
                using var bst = new SolidBrush(bg);
                e.Graphics.FillRectangle(bst, e.Bounds);
                // A negative index falls back to SelectedIndex; if nothing is selected, or the
                // index lies outside Items, only the background is painted.
                int idx = e.Index >= 0 ? e.Index : cb.SelectedIndex;
                if (idx < 0 || idx >= cb.Items.Count) return;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                var text = cb.Items[idx]?.ToString() ?? "";
                // A null Font falls back to GridFont. The top offset centres the line: bounds 20
                // high and a font 15 high give (20 - 15) / 2 = 2.5, so the text starts 2.5 pixels
                // down, and a font taller than the bounds is clamped to an offset of 0.
                var font = cb.Font ?? GridFont;
                // Centre the text vertically in the item bounds.
                float textTop = e.Bounds.Y + System.Math.Max(0, (e.Bounds.Height - font.Height) / 2f);
                using var fbst = new SolidBrush(fg);
                e.Graphics.DrawString(text, font, fbst, e.Bounds.X + 4, textTop);
            };
        }

        /// <summary>
        /// Recursively styles base WinForms controls (Label, TextBox, CheckBox, Panel)
        /// that still use the system default colors, so they match the active theme.
        /// Pass the form's root control.
        /// </summary>
        public static void ApplyBaseTheme(Control root)
        {
            // Walks only the descendants of root, depth first, and never root itself. A control is
            // recolored only while it still has the system default color, so colors set elsewhere
            // survive, and a control already given a theme color is left alone by later calls.
            foreach (Control child in root.Controls)
            {
                switch (child)
                {
                    // The first matching case wins, and subclasses match too; for example, a
                    // FlowLayoutPanel counts as a Panel. TextBox checks foreground and background
                    // separately, so one can change without the other.
                    case Label lbl when lbl.ForeColor == SystemColors.ControlText:
                        lbl.ForeColor = TextDark;
                        break;
                    case TextBox txt:
                        if (txt.ForeColor == SystemColors.WindowText)
                          txt.ForeColor = TextDark;
                        if (txt.BackColor == SystemColors.Window)
                          txt.BackColor = InputBg;
                        break;
                    case CheckBox chk when chk.ForeColor == SystemColors.ControlText:
                        chk.ForeColor = TextDark;
                        break;
                    case Panel pnl when pnl.BackColor == SystemColors.Control:
                        pnl.BackColor = BgMain;
                        break;
                }
                // Recurse into children (Panels, GroupBoxes, etc.)
                if (child.HasChildren)
                    ApplyBaseTheme(child);
            }
        }

        /// <summary>
        /// Applies dark themed scrollbars to all controls that host native scrollbars
        /// (Panels with AutoScroll, ListViews, TreeViews, ListBoxes, RichTextBoxes).
        /// Uses uxtheme SetWindowTheme with the undocumented "DarkMode_Explorer" theme.
        /// No-op in light mode.
        /// </summary>
        public static void ApplyDarkScrollbars(Control root)
        {
            // Returns at once in light mode; unlike ApplyBaseTheme, the walk below includes root
            // itself.
            if (!IsDark) return;
            ApplyDarkScrollbarRecursive(root);
        }

        private static void ApplyDarkScrollbarRecursive(Control ctrl)
        {
            // Only scroll-hosting controls are themed: panels with AutoScroll on (subclasses
            // included) and list view, tree view, list box and rich text controls. Any other
            // control is skipped, but its children are still visited.
            if ((ctrl is Panel { AutoScroll: true })
                || ctrl is ListView
                || ctrl is TreeView
                || ctrl is ListBox
                || ctrl is System.Windows.Forms.RichTextBox)
            {
                // With a live handle the theme is applied now; otherwise a HandleCreated hook
                // applies it once the window exists, and again if the handle is recreated.
                // Exceptions from the native call are discarded either way.
                if (ctrl.IsHandleCreated)
                {
                    try { SetWindowTheme(ctrl.Handle, "DarkMode_Explorer", null); }
                    catch { /* ignore — not available on all Windows versions */ }
                }
                else
                {
                    // Handle might be created later — apply when it is.
                    ctrl.HandleCreated += (s, e) =>
                    {
                        try { SetWindowTheme(ctrl.Handle, "DarkMode_Explorer", null); }
                        catch { }
                    };
                }
            }

            // Recurse into children
            foreach (Control child in ctrl.Controls)
                ApplyDarkScrollbarRecursive(child);
        }

        /// <summary>Fills a rounded rectangle path.</summary>
        public static void FillRoundedRectangle(this Graphics g, Brush b, int x, int y, int w, int h, int r)
        {
            // An extension method on Graphics. Empty or negative sizes draw nothing, and the
            // radius is clamped to half the smaller side: w 40, h 10 and r 8 give min(8, min(20,
            // 5)) = 5, a pill shape.
            if (w < 1 || h < 1) return;
            r = Math.Min(r, Math.Min(w / 2, h / 2));
            // When the clamp leaves less than 1, for example h = 1 so that h / 2 = 0, a plain
            // rectangle is filled instead.
            if (r < 1) { g.FillRectangle(b, x, y, w, h); return; }
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            // Four quarter arcs of diameter 2r go clockwise from the top-left corner, starting at
            // 180 degrees; the path joins consecutive arcs with straight lines, and CloseFigure
            // adds the last edge.
            path.AddArc(x, y, r * 2, r * 2, 180, 90);
            path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
            path.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
            path.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
            path.CloseFigure();
            g.FillPath(b, path);
        }

        /// <summary>
        /// Builds a clip region with the same four-arc shape from a Rectangle's edges; MakeButton
        /// calls it with the button's client rectangle and a radius of 6, giving 12-pixel arcs in
        /// each corner.
        /// </summary>
        private static Region RoundedRegion(Rectangle r, int radius)
        {
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90);
            path.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90);
            path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseFigure();
            return new Region(path);
        }

        /// <summary>Draws a rounded rectangle outline (border).</summary>
        public static void DrawRoundedRectangle(this Graphics g, Pen pen, int x, int y, int w, int h, int r)
        {
            // Outline twin of FillRoundedRectangle, with the same guard, clamp and arc order; a
            // radius under 1 after clamping draws a plain rectangle with the pen.
            if (w < 1 || h < 1) return;
            r = Math.Min(r, Math.Min(w / 2, h / 2));
            if (r < 1) { g.DrawRectangle(pen, x, y, w, h); return; }
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(x, y, r * 2, r * 2, 180, 90);
            path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
            path.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
            path.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
            path.CloseFigure();
            g.DrawPath(pen, path);
        }

        // ── Materials tokens ──
        /// <summary>MakeButton that can keep to its container's top-right corner (topRight) as it resizes.</summary>
        public static Button MakeButton(string text, bool primary, int width, int height, bool topRight)
        {
            // Delegates to the main MakeButton with danger off and rounded left at its default, so
            // this overload never makes a danger or rounded button.
            var b = MakeButton(text, primary, width, false, height);
            // Anchoring to top and right keeps the button's distance to its container's top and
            // right edges fixed when the container resizes.
            if (topRight) b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            return b;
        }

        /// <summary>Status badge colors (background, foreground) keyed by status name.</summary>
        public static readonly Dictionary<string, (Color Bg, Color Fg)> StatusBadge =
            new(StringComparer.OrdinalIgnoreCase)
        {
            ["Won"]         = (GreenLight, Color.FromArgb(22, 101, 52)),
            ["Awarded"]     = (GreenLight, Color.FromArgb(22, 101, 52)),
            ["Lost"]        = (RedLight, Color.FromArgb(153, 27, 27)),
            ["In-Progress"] = (Color.FromArgb(219, 234, 254), Color.FromArgb(30, 64, 175)),
            ["In Progress"] = (Color.FromArgb(219, 234, 254), Color.FromArgb(30, 64, 175)),
            ["Pending"]     = (Color.FromArgb(254, 249, 195), Color.FromArgb(133, 77, 14)),
            ["Estimating"]  = (Color.FromArgb(255, 237, 213), Color.FromArgb(154, 52, 18)),
            ["Budget"]      = (Color.FromArgb(241, 245, 249), Color.FromArgb(71, 85, 105)),
            ["Not Started"] = (Color.FromArgb(241, 245, 249), Color.FromArgb(71, 85, 105)),
            ["Contract Copy"]= (Color.FromArgb(204, 251, 241), Color.FromArgb(17, 94, 89)),
            ["On Table"]     = (Color.FromArgb(237, 233, 254), Color.FromArgb(91, 33, 182)),
        };

        // ── Labor tokens ──
        public static Color SurfaceHover => HoverBg;

        /// <summary>Outline button that runs <paramref name="onClick"/> when clicked.</summary>
        public static Button MakeButton(string text, EventHandler onClick)
        {
            // Same as MakeButton(text): an auto-sized, 30-pixel outline button in the current
            // theme colors; the handler is added once, so each click runs it once.
            var b = MakeButton(text);
            b.Click += onClick;
            return b;
        }
    }
}
