/*
 * Shows a borderless, always-on-top bar at the top centre of the primary screen's working area,
 * telling the local user which viewer ID is in control. Its button calls the supplied stop
 * delegate to end the connection. The bar appears without taking focus and as a tool window, so it
 * stays out of Alt+Tab.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RDP4me
{
    /// <summary>Lišta na hostiteľovi, kým je k nemu niekto vzdialene pripojený, s tlačidlom na ukončenie spojenia.</summary>
    sealed class SessionIndicator : Form
    {
        public SessionIndicator(string viewerId, Action stop)
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI Semibold", 10F);

            FormBorderStyle = FormBorderStyle.None;
            TopMost = true; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = MainForm.Accent;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(4);

            var stack = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Location = new Point(4, 4) };
            stack.Controls.Add(new Label {
                Text = "Tento počítač je vzdialene ovládaný z PC " + Config.FormatId(viewerId),
                ForeColor = Color.White, AutoSize = true, Margin = new Padding(10, 9, 14, 0)
            });
            var btn = new Button { Text = "Ukončiť", Size = new Size(96, 32), BackColor = Color.White,
                ForeColor = MainForm.Accent, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 2, 4, 2) };
            btn.FlatAppearance.BorderSize = 0;
            // The button is disabled before stop runs, so further clicks while the session shuts
            // down cannot call stop again.
            btn.Click += (s, e) => { btn.Enabled = false; stop(); };
            stack.Controls.Add(btn);
            Controls.Add(stack);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// The bar can appear without pulling keyboard focus away from the window the user is
        /// working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }     // nekrade fokus

        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ExStyle |= 0x80; /*TOOLWINDOW – nie v Alt+Tab*/ return cp; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            var a = Screen.PrimaryScreen.WorkingArea;
            // Done in OnLoad because the autosized Width is only known after layout. For example,
            // with a 1920-pixel-wide area and a 500-pixel bar, x = Left + 710.
            Location = new Point(a.Left + (a.Width - Width) / 2, a.Top);
        }
    }
}
