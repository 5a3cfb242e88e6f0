/*
 * A fixed-size licence dialog built around one LicenseService. Activate, which is also the Enter
 * key, sends the typed key to ActivateAsync and shows the service's message. A success sets
 * DialogResult to OK and closes the form. The trial button is shown only when a trial is
 * available, and starting one closes the form only when the service then reports the trial as
 * active. Buy opens the store page in the shell, or the API base URL when no store URL is set.
 */
using System.Diagnostics;
using Evtavan.Licensing;
using LordeNix.Theme;

namespace Evtavan.Licensing.WindowsForms
{
    /// <summary>
    /// Licence-key activation dialog: the Windows Forms twin of the WPF
    /// ActivationWindow. Key box → <see cref="LicenseService.ActivateAsync"/>,
    /// status message, Buy → store page; when the product has a trial it
    /// also offers to start it, and says when it has expired.
    /// </summary>
    public class ActivationForm : Form
    {
        private readonly LicenseService _license;
        private readonly TextBox _keyBox;
        private readonly Button _activateBtn;
        private readonly Button _trialBtn;
        private readonly Label _status;

        public ActivationForm(LicenseService license)
        {
            _license = license;

            Text            = "Activate " + license.Options.ProductName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition   = FormStartPosition.CenterScreen;
            MaximizeBox     = false;
            MinimizeBox     = false;
            ClientSize      = new Size(460, 250);
            BackColor       = Color.White;
            Font            = AppTheme.BodyFont;

            var title = new Label
            {
                Text = license.Options.ProductName, Font = AppTheme.SubtitleFont,
                AutoSize = true, Location = new Point(20, 16)
            };
            var prompt = new Label
            {
                Text = "Enter your license key:", AutoSize = true, Location = new Point(22, 60)
            };
            _keyBox = new TextBox { Location = new Point(24, 84), Width = 412 };

            _status = new Label
            {
                AutoSize = false, Location = new Point(22, 116), Size = new Size(416, 54),
                ForeColor = AppTheme.TextMedium
            };

            _activateBtn = AppTheme.MakeButton("Activate", primary: true, width: 100);
            _activateBtn.Location = new Point(336, 196);
            // The handler awaits ActivateAsync, so the form stays responsive while the server
            // answers.
            _activateBtn.Click += async (s, e) => await ActivateAsync();

            var buyBtn = AppTheme.MakeButton("Buy", width: 80);
            buyBtn.Location = new Point(24, 196);
            buyBtn.Click += (s, e) => OpenStore();

            // The caption is built once from TrialDays, so a 14-day trial reads "Start 14-day
            // trial".
            _trialBtn = AppTheme.MakeButton($"Start {license.Options.TrialDays}-day trial", width: 150);
            _trialBtn.Location = new Point(176, 196);
            _trialBtn.Visible = license.TrialAvailable;
            _trialBtn.Click += (s, e) => StartTrial();

            // The expiry notice is set before the form is shown and appears in red until another
            // status replaces it.
            if (license.TrialExpired)
                ShowStatus("Your free trial has expired. Enter a license key to continue.", true);

            // Enter anywhere in the form, including the key box, presses Activate.
            AcceptButton = _activateBtn;
            Controls.AddRange(new Control[] { title, prompt, _keyBox, _status, buyBtn, _trialBtn, _activateBtn });
        }

        /// <summary>The message the form shows (the library's answer).</summary>
        public string StatusMessage => _status.Text;

        internal async Task ActivateAsync()
        {
            // The button stays disabled while the request runs, so a second click or Enter cannot
            // start another activation; the finally block re-enables it even when ActivateAsync
            // throws.
            _activateBtn.Enabled = false;
            ShowStatus("Verifying with the license server...", false);
            try
            {
                var result = await _license.ActivateAsync(_keyBox.Text);
                // The service's message is shown whether or not activation succeeded, in red only
                // on failure.
                ShowStatus(result.Message, !result.Success);
                if (result.Success)
                {
                    // On a modal dialog, DialogResult = OK lets ShowDialog return OK; Close also
                    // ends a form shown modelessly.
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            finally
            {
                _activateBtn.Enabled = true;
            }
        }

        internal void StartTrial()
        {
            // StartTrial returning true is not enough; the trial must also read as active before
            // the form closes.
            if (_license.StartTrial() && _license.IsTrialActive)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                ShowStatus("The trial could not be started.", true);
                // Availability is read again, so the button hides if the failed attempt used up
                // the trial.
                _trialBtn.Visible = _license.TrialAvailable;
            }
        }

        private void OpenStore()
        {
            // A blank or whitespace StoreUrl falls back to ApiBaseUrl.
            var url = string.IsNullOrWhiteSpace(_license.Options.StoreUrl)
                ? _license.Options.ApiBaseUrl
                : _license.Options.StoreUrl;
            // UseShellExecute makes the shell open the URL in the default browser; a failure is
            // shown in the status label instead of being thrown.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { ShowStatus("Could not open the store: " + ex.Message, true); }
        }

        private void ShowStatus(string message, bool isError)
        {
            _status.Text = message;
            _status.ForeColor = isError ? AppTheme.Red : AppTheme.TextMedium;
        }
    }
}
