using LordeNix.Theme;

namespace LordeNix.Helpers;

/// <summary>Label that turns a spinner glyph in front of its text between <see cref="Start"/> and <see cref="Stop"/>.</summary>
public class ActivitySpinnerLabel : Label
{
    private static readonly string[] Frames = { "◐", "◓", "◑", "◒" };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 120 };
    private string _text = "";
    private int _frame;

    public ActivitySpinnerLabel()
    {
        Font      = AppTheme.SubtitleFont;
        ForeColor = AppTheme.TextMedium;
        _timer.Tick += (s, e) =>
        {
            // Start shows frame 0, so the first tick moves to frame 1. At 120 ms per frame, one
            // full turn takes 480 ms.
            _frame = (_frame + 1) % Frames.Length;
            Text = $"{Frames[_frame]}  {_text}";
        };
    }

    public void Start()
    {
        // Only a Start while stopped saves the text. A repeat Start while spinning would otherwise
        // save the spinner prefix as part of the text.
        if (!_timer.Enabled) _text = Text;
        _frame = 0;
        Text = $"{Frames[0]}  {_text}";
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
        // Restores the text saved by Start, so text assigned while spinning is replaced.
        Text = _text;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
