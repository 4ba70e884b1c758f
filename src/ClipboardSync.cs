/*
 * Polls the local text clipboard every 800 ms on a Forms timer and passes changed text to the send
 * delegate. SetFromRemote writes incoming text on the UI thread. Both paths record the text in
 * _last, so text just received from the remote side is not echoed back on the next poll.
 */
using System;
using System.Windows.Forms;

namespace RDP4me
{
    /// <summary>Obojsmerná synchronizácia textovej schránky (polling každých 800 ms). Bez slučky.</summary>
    sealed class ClipboardSync : IDisposable
    {
        private readonly Control _ui;
        private readonly Action<string> _send;
        private readonly Timer _timer;
        private string _last;

        public ClipboardSync(Control ui, Action<string> send, bool sendInitial)
        {
            _ui = ui;
            _send = send;
            // If sendInitial is true, _last stays null and the first poll sends the current text.
            // Otherwise only later changes are sent.
            _last = sendInitial ? null : Read();
            _timer = new Timer { Interval = 800 };
            _timer.Tick += (s, e) => Poll();
            _timer.Start();
        }

        private void Poll()
        {
            string now = Read();
            if (now == null || now == _last) return;
            _last = now;
            // Oversized text still updates _last, so it is skipped once rather than rechecked on
            // every poll.
            if (now.Length <= 1000000) _send(now);
        }

        public void SetFromRemote(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                // Clipboard access needs an STA thread, so the write is marshalled onto ui's
                // thread.
                _ui.BeginInvoke(new Action(() => {
                    _last = text;
                    try { Clipboard.SetText(text); }
                    catch { }
                }));
            }
            catch { }
        }

        private static string Read()
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch { return null; }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
