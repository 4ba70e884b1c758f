/*
 * The viewer's window for one remote PC. A background thread asks the relay for a session with
 * CONNECT, opens the SecureChannel and then receives the host's messages: the screen size, JPEG
 * frames (each answered with Ack so the host gets its credit back), clipboard text, an error text
 * and Bye. Mouse input over the picture is mapped to remote pixels, keys come from a KeyboardHook
 * that is active while this window is, and clipboard changes go through a ClipboardSync.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace RDP4me
{
    /// <summary>Okno technika s obrazovkou vzdialeného PC.</summary>
    sealed class ViewerForm : Form
    {
        private readonly string _target;
        private volatile SecureChannel _ch;
        private KeyboardHook _hook;
        private ClipboardSync _sync;
        private Image _frame;
        private Size _remote;
        private string _message = "Pripája sa…";
        private volatile bool _closing;

        public ViewerForm(string targetId)
        {
            _target = targetId;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 11F);
            Text = "RDP4me – " + History.Describe(targetId);
            ClientSize = new Size(1024, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.Black; ForeColor = Color.White;
            DoubleBuffered = true;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            var t = new Thread(Run);
            t.IsBackground = true; t.Name = "RDP4me-viewer"; t.Start();
        }

        private void Run()
        {
            string error = null;
            try
            {
                var tcp = Wire.Connect(Config.ServerHost, Config.ServerPort, 10000);
                var s = tcp.GetStream();
                Wire.WriteLine(s, "CONNECT " + _target + " " + Config.MachineId + " " + Config.MachineKey);
                string resp = Wire.ReadLine(s);
                if (resp != "OK")
                {
                    tcp.Close();
                    throw new Exception(resp != null && resp.StartsWith("ERR ") ? resp.Substring(4) : "Server spojenie ukončil.");
                }
                var ch = new SecureChannel(tcp, false);
                _ch = ch;
                Ui(() => {
                    Text = "RDP4me – " + History.Describe(_target) + " – kód overenia " + ch.VerifyCode;
                    _message = "Kód overenia: " + ch.VerifyCode + "\r\nČaká sa na súhlas používateľa vzdialeného PC…";
                    _hook = new KeyboardHook(() => ActiveForm == this, (vk, scan, ext, up) =>
                        Send(HostSession.MsgKey, Wire.Pack(w => { w.Write(vk); w.Write(scan); w.Write(ext); w.Write(up); })));
                    _sync = new ClipboardSync(this, text => Send(HostSession.MsgClipboard, Wire.Utf8(text)), true);
                    Invalidate();
                });
                while (true)
                {
                    byte type;
                    byte[] d = ch.Receive(out type);
                    if (type == HostSession.MsgBye) break;
                    if (type == HostSession.MsgInfo && d.Length >= 8)
                        _remote = new Size(BitConverter.ToInt32(d, 0), BitConverter.ToInt32(d, 4));
                    else if (type == HostSession.MsgFrame)
                    {
                        var img = Image.FromStream(new MemoryStream(d));
                        Ui(() => { var old = _frame; _frame = img; if (old != null) old.Dispose(); Invalidate(); });
                        ch.Send(HostSession.MsgAck, null);
                    }
                    else if (type == HostSession.MsgClipboard && _sync != null) _sync.SetFromRemote(Wire.Utf8(d));
                    else if (type == HostSession.MsgError) error = Wire.Utf8(d);
                }
            }
            catch (EndOfStreamException) { }
            catch (Exception ex) { if (error == null) error = ex.Message; }
            if (_closing) return;
            Ui(() => {
                if (error != null) MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            });
        }

        private void Ui(Action a)
        {
            try { BeginInvoke(a); } catch { }
        }

        private void Send(byte type, byte[] payload)
        {
            var ch = _ch;
            try { if (ch != null) ch.Send(type, payload); } catch { }
        }

        /// <summary>Obdĺžnik, do ktorého sa zmenšená snímka vykreslí so zachovaným pomerom strán.</summary>
        private Rectangle Picture()
        {
            if (_frame == null) return Rectangle.Empty;
            var c = ClientSize;
            double k = Math.Min((double)c.Width / _frame.Width, (double)c.Height / _frame.Height);
            int w = (int)(_frame.Width * k), h = (int)(_frame.Height * k);
            return new Rectangle((c.Width - w) / 2, (c.Height - h) / 2, w, h);
        }

        /// <summary>Bod v okne → pixel vzdialenej obrazovky.</summary>
        private Point Remote(Point p)
        {
            var r = Picture();
            if (r.Width == 0 || r.Height == 0 || _remote.IsEmpty) return Point.Empty;
            int x = Math.Max(0, Math.Min(_remote.Width - 1, (p.X - r.X) * _remote.Width / r.Width));
            int y = Math.Max(0, Math.Min(_remote.Height - 1, (p.Y - r.Y) * _remote.Height / r.Height));
            return new Point(x, y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_frame != null) e.Graphics.DrawImage(_frame, Picture());
            else TextRenderer.DrawText(e.Graphics, _message, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var p = Remote(e.Location);
            Send(HostSession.MsgMouseMove, Wire.Pack(w => { w.Write(p.X); w.Write(p.Y); }));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            SendButton(e, true);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            SendButton(e, false);
        }

        private void SendButton(MouseEventArgs e, bool down)
        {
            byte b;
            if (e.Button == MouseButtons.Left) b = Injector.ButtonLeft;
            else if (e.Button == MouseButtons.Right) b = Injector.ButtonRight;
            else if (e.Button == MouseButtons.Middle) b = Injector.ButtonMiddle;
            else return;
            var p = Remote(e.Location);
            Send(HostSession.MsgMouseButton, Wire.Pack(w => { w.Write(b); w.Write(down); w.Write(p.X); w.Write(p.Y); }));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Send(HostSession.MsgMouseWheel, Wire.Pack(w => { w.Write(e.Delta); w.Write(false); }));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            _closing = true;
            Send(HostSession.MsgBye, null);
            if (_hook != null) _hook.Dispose();
            if (_sync != null) _sync.Dispose();
            var ch = _ch;
            if (ch != null) { ch.Shutdown(); ch.Close(); }
        }
    }
}
