/*
 * Modal dialog that asks for a display name for a machine ID, prefilled with its current name.
 * Value returns the trimmed text. The dialog stores nothing itself, so the caller reads Value
 * after an OK result. Enter and Escape map to Save and Cancel. When the dialog is shown, the whole
 * text is selected, so typing replaces the old name at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RDP4me
{
    /// <summary>Dialóg na pomenovanie pripojeného počítača (uloží sa do histórie).</summary>
    sealed class NameDialog : Form
    {
        private readonly TextBox _box;
        /// <summary>
        /// Only surrounding whitespace is trimmed here, and an empty string is a possible result.
        /// Control characters are not removed by this property.
        /// </summary>
        public string Value { get { return _box.Text.Trim(); } }

        public NameDialog(string id, string current)
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 9.75F);

            Text = "Názov pripojenia";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16, 14, 16, 12);

            var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                              AutoSize = true, Location = new Point(16, 14) };
            stack.Controls.Add(new Label { Text = "Názov pre PC " + Config.FormatId(id) + ":", AutoSize = true });
            // MaxLength caps names typed in this box at 60 characters.
            _box = new TextBox { Text = current, Width = 320, MaxLength = 60, Margin = new Padding(0, 4, 0, 4) };
            stack.Controls.Add(_box);
            stack.Controls.Add(new Label {
                Text = "napr. „Jana – účtovníctvo“ alebo „Firma XY, recepcia“",
                AutoSize = true, ForeColor = Color.Gray
            });
            var ok = new Button { Text = "Uložiť", DialogResult = DialogResult.OK, Size = new Size(100, 30),
                                  Margin = new Padding(0, 10, 8, 0) };
            var cancel = new Button { Text = "Zrušiť", DialogResult = DialogResult.Cancel, Size = new Size(100, 30),
                                      Margin = new Padding(0, 10, 0, 0) };
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            stack.Controls.Add(buttons);
            Controls.Add(stack);
            // Enter triggers Save and Escape triggers Cancel, and their DialogResult values close
            // the dialog with that result.
            AcceptButton = ok; CancelButton = cancel;
            ResumeLayout(false);
            PerformLayout();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Done in OnShown because the text box can take focus only once the form is visible.
            // Selecting everything lets a new name overwrite the old one.
            _box.SelectAll();
            _box.Focus();
        }
    }
}
