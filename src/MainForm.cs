/*
 * The program's main window. It shows this PC's ID and keeps a control connection to the relay on
 * a background thread (HELLO, then REQUEST lines that start a HostSession), retrying after a few
 * seconds whenever it fails. For the host side it asks for consent and shows the session indicator
 * and clipboard sync; for the viewer side it picks a partner ID from History and opens ViewerForm.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RDP4me
{
    /// <summary>Hlavné okno: ID tohto PC, registrácia na serveri a pripojenie k inému PC.</summary>
    sealed class MainForm : Form
    {
        public static readonly Color Accent = Color.FromArgb(0, 99, 177);

        private const int RetryMs = 5000;

        private readonly Label _status;
        private readonly ComboBox _partner;
        private SessionIndicator _indicator;
        private volatile ClipboardSync _sync;

        public MainForm()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);

            Text = "RDP4me – vzdialená podpora";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(22, 18, 22, 16);

            var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                                              AutoSize = true, Location = new Point(22, 18) };
            stack.Controls.Add(new Label { Text = "ID tohto počítača:", AutoSize = true, ForeColor = Color.DimGray });
            stack.Controls.Add(new Label {
                Text = Config.FormatId(Config.MachineId), Font = new Font("Segoe UI", 26F, FontStyle.Bold),
                ForeColor = Accent, AutoSize = true
            });
            _status = new Label { Text = "Pripája sa k serveru…", AutoSize = true, ForeColor = Color.Gray,
                                  MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 16) };
            stack.Controls.Add(_status);

            stack.Controls.Add(new Label { Text = "ID partnera:", AutoSize = true });
            _partner = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 320, MaxDropDownItems = 15 };
            stack.Controls.Add(_partner);

            var connect = new Button { Text = "Pripojiť", Size = new Size(110, 34), BackColor = Accent,
                ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(0, 8, 8, 0) };
            connect.FlatAppearance.BorderSize = 0;
            connect.Click += (s, e) => ConnectTo(PartnerId());
            var rename = new Button { Text = "Premenovať", Size = new Size(110, 34), Margin = new Padding(0, 8, 8, 0) };
            rename.Click += (s, e) => RenamePartner();
            var remove = new Button { Text = "Odstrániť", Size = new Size(100, 34), Margin = new Padding(0, 8, 0, 0) };
            remove.Click += (s, e) => { History.Remove(PartnerId()); RefreshHistory(); };
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            buttons.Controls.Add(connect); buttons.Controls.Add(rename); buttons.Controls.Add(remove);
            stack.Controls.Add(buttons);

            Controls.Add(stack);
            AcceptButton = connect;
            ResumeLayout(false);
            PerformLayout();
            RefreshHistory();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            var t = new Thread(RegisterLoop);
            t.IsBackground = true; t.Name = "RDP4me-relay"; t.Start();
        }

        // ---------- registrácia na serveri (strana hostiteľa) ----------
        private void RegisterLoop()
        {
            while (!IsDisposed)
            {
                try
                {
                    using (var tcp = Wire.Connect(Config.ServerHost, Config.ServerPort, 10000))
                    {
                        var s = tcp.GetStream();
                        Wire.WriteLine(s, "HELLO " + Config.MachineId + " " + Config.MachineKey);
                        string resp = Wire.ReadLine(s);
                        if (resp != "OK") throw new Exception(resp ?? "Server ukončil spojenie.");
                        SetStatus("Pripojené k serveru – čaká sa na pripojenie technika.");
                        string line;
                        while ((line = Wire.ReadLine(s)) != null)
                        {
                            string[] p = line.Split(' ');
                            if (p.Length == 3 && p[0] == "REQUEST") HostSession.Begin(p[1], p[2], this);
                        }
                    }
                    SetStatus("Spojenie so serverom sa prerušilo, nový pokus o chvíľu…");
                }
                catch (Exception ex)
                {
                    SetStatus("Server nie je dostupný (" + ex.Message + "), nový pokus o chvíľu…");
                }
                Thread.Sleep(RetryMs);
            }
        }

        private void SetStatus(string text)
        {
            try { BeginInvoke(new Action(() => _status.Text = text)); }
            catch { }
        }

        /// <summary>Volá vlákno relácie; čaká, kým používateľ povolí alebo odmietne ovládanie.</summary>
        public bool AskConsent(HostSession s)
        {
            return (bool)Invoke(new Func<bool>(() => {
                using (var f = new ConsentForm(s.ViewerId, s.VerifyCode))
                {
                    s.ConsentCancel = () => { try { f.BeginInvoke(new Action(f.Close)); } catch { } };
                    // The viewer may have left before the dialog had a window to close.
                    f.Shown += (a, b) => { if (!s.IsRunning) f.Close(); };
                    bool ok = f.ShowDialog(this) == DialogResult.Yes;
                    s.ConsentCancel = null;
                    return ok;
                }
            }));
        }

        public void OnSessionStarted(HostSession s)
        {
            BeginInvoke(new Action(() => {
                // A session that already ended before this ran gets no indicator.
                if (!s.IsRunning) return;
                _indicator = new SessionIndicator(s.ViewerId, s.Stop);
                _indicator.Show();
                _sync = new ClipboardSync(this, s.SendClipboard, false);
            }));
        }

        public void OnSessionEnded(HostSession s)
        {
            BeginInvoke(new Action(() => {
                if (_indicator != null) { _indicator.Close(); _indicator = null; }
                if (_sync != null) { _sync.Dispose(); _sync = null; }
            }));
        }

        public void OnRemoteClipboard(string text)
        {
            var sync = _sync;
            if (sync != null) sync.SetFromRemote(text);
        }

        // ---------- pripojenie k inému PC (strana technika) ----------
        /// <summary>ID z poľa partnera: zvolená položka histórie alebo číslice z napísaného textu.</summary>
        private string PartnerId()
        {
            var e = History.Items.FirstOrDefault(x => History.Describe(x.Id) == _partner.Text.Trim());
            return e != null ? e.Id : Config.NormalizeId(_partner.Text);
        }

        private void ConnectTo(string id)
        {
            if (!Config.IsValidId(id))
            {
                MessageBox.Show(this, "Zadajte platné 7-miestne ID partnera, napr. 123 4567.", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            History.Touch(id);
            RefreshHistory();
            _partner.Text = History.Describe(id);
            new ViewerForm(id).Show();
        }

        private void RenamePartner()
        {
            string id = PartnerId();
            var entry = History.Find(id);
            if (entry == null) return;
            using (var dlg = new NameDialog(id, entry.Name))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                History.Rename(id, dlg.Value);
            }
            RefreshHistory();
            _partner.Text = History.Describe(id);
        }

        private void RefreshHistory()
        {
            _partner.Items.Clear();
            foreach (var e in History.Items) _partner.Items.Add(History.Describe(e.Id));
        }
    }
}
