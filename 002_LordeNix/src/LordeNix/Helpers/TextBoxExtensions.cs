namespace LordeNix.Helpers;

/// <summary>
/// TextBox.PlaceholderText (WinForms on .NET Core 3.0+) for net48: a grey hint
/// label inside the box, shown while the box is empty.
/// </summary>
public static class TextBoxExtensions
{
    private const string HintName = "PlaceholderHint";

    extension(TextBox tb)
    {
        public string PlaceholderText
        {
            get => tb.Controls[HintName]?.Text ?? "";
            set
            {
                var hint = tb.Controls[HintName];
                if (hint == null)
                {
                    hint = new Label { Name = HintName, Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText,
                                       TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.IBeam };
                    hint.Click += (s, e) => tb.Focus();
                    tb.TextChanged += (s, e) => hint.Visible = tb.TextLength == 0;
                    tb.Controls.Add(hint);
                }
                hint.Text = value;
                hint.Visible = tb.TextLength == 0;
            }
        }
    }
}
