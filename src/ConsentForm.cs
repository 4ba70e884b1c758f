/*
 * Builds the host-side dialog that names the requesting viewer ID, shows the verification code to
 * compare and counts down. Allow and Deny set DialogResult to Yes and No. A one-second timer
 * decrements the remaining seconds and forces No at zero, so an unanswered request ends as a
 * refusal. The timer starts only in OnShown, so the 60 seconds run from the moment the dialog is
 * visible, and Dispose releases it with the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RDP4me
{
    /// <summary>Okno na strane hostiteľa: žiadosť o vzdialené ovládanie, kód overenia a automatické odmietnutie po 60 s.</summary>
    sealed class ConsentForm : Form
    {
        private const int TimeoutSeconds = 60;

        private readonly Label _countdown;
        private readonly Timer _timer = new Timer { Interval = 1000 };
        /// <summary>
        /// Starts at the full timeout and drops by one on each tick.
        /// </summary>
        private int _left = TimeoutSeconds;

        public ConsentForm(string viewerId, string verifyCode)
        {
            SuspendLayout();
            // Dialog sizes are designed at 96 DPI and scaled up on higher-DPI screens.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);

            Text = "RDP4me – žiadosť o vzdialené ovládanie";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true; ShowInTaskbar = true;
            BackColor = Color.White;
            // With GrowAndShrink the form takes its size from the autosized stack instead of a
            // fixed size.
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(22, 18, 22, 16);

            var stack = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, Location = new Point(22, 18)
            };

            stack.Controls.Add(new Label {
                Text = "Technik z PC " + Config.FormatId(viewerId) + " žiada o úplné ovládanie tohto počítača.",
                Font = new Font("Segoe UI Semibold", 12.5F), ForeColor = MainForm.Accent,
                AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 10)
            });

            stack.Controls.Add(new Label {
                Text = "Po povolení uvidí vašu obrazovku a bude ovládať myš, klávesnicu aj schránku. " +
                       "Povoľte to iba osobe, ktorej dôverujete.\r\n\r\n" +
                       "Pripojenie môžete kedykoľvek ukončiť tlačidlom „Ukončiť“ v hornej časti obrazovky.",
                AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 12)
            });

            stack.Controls.Add(new Label { Text = "Kód overenia (technik musí vidieť rovnaký):", AutoSize = true, ForeColor = Color.DimGray });
            stack.Controls.Add(new Label {
                Text = verifyCode, Font = new Font("Segoe UI", 20F, FontStyle.Bold),
                AutoSize = true, Margin = new Padding(0, 0, 0, 8)
            });

            _countdown = new Label { AutoSize = true, ForeColor = Color.Gray, Margin = new Padding(0, 0, 0, 12) };
            stack.Controls.Add(_countdown);

            var allow = new Button { Text = "Povoliť", DialogResult = DialogResult.Yes, Size = new Size(130, 38),
                BackColor = Color.FromArgb(46, 139, 87), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10F), Margin = new Padding(0, 0, 10, 0) };
            allow.FlatAppearance.BorderSize = 0;
            var deny = new Button { Text = "Odmietnuť", DialogResult = DialogResult.No, Size = new Size(130, 38),
                FlatStyle = FlatStyle.System };
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            buttons.Controls.Add(allow); buttons.Controls.Add(deny);
            stack.Controls.Add(buttons);

            Controls.Add(stack);
            // Escape maps to the deny button.
            CancelButton = deny;
            ActiveControl = deny;              // Enter nevolí „Povoliť“ omylom
            ResumeLayout(false);
            PerformLayout();

            // Called once here so the label reads 60 seconds before the first tick arrives a
            // second later.
            UpdateCountdown();
            _timer.Tick += (s, e) => {
                _left--;
                UpdateCountdown();
                // After 60 ticks _left is 0. Setting DialogResult then closes the dialog as a
                // refusal.
                if (_left <= 0) DialogResult = DialogResult.No;     // nikto neodpovie = odmietnutie
            };
        }

        private void UpdateCountdown()
        {
            _countdown.Text = "Žiadosť bude automaticky odmietnutá o " + _left + " s.";
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Pulls the dialog to the front and signals it with sound and a flashing window. A
            // failure to play the sound is ignored.
            Activate(); BringToFront();
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            Native.FlashWindow(Handle, true);
            // Starting here rather than in the constructor means time spent before the dialog
            // appears does not shorten the countdown.
            _timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to no container, so it has to be disposed explicitly here.
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
