namespace LordeNix;

/// <summary>
/// The program's message box: the MessageBox.Show overloads the views use,
/// owned by the active window.
/// </summary>
public static class EvtavanDialog
{
    /// <summary>
    /// When set, answers in place of the user (no window is shown); tests set it
    /// to follow a view's confirm and message steps.
    /// </summary>
    public static Func<string, string, MessageBoxButtons, DialogResult>? Responder { get; set; }

    public static DialogResult Show(string text, string caption) =>
        Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);

    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        Show(text, caption, buttons, icon, MessageBoxDefaultButton.Button1);

    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
                                    MessageBoxDefaultButton defaultButton)
    {
        // Only text, caption and buttons reach the Responder; the icon and default button are not
        // passed.
        if (Responder is { } answer) return answer(text, caption, buttons);
        // Owned by the active form so the box stays in front of it; with no active form the box
        // has no owner.
        var owner = Form.ActiveForm;
        return owner is null
            ? MessageBox.Show(text, caption, buttons, icon, defaultButton)
            : MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
    }
}
