/*
 * Runs one host-side connection. A background thread connects to the relay, redeems the token with
 * ACCEPT, wraps the socket in a SecureChannel and claims a process-wide busy flag, so a second
 * concurrent session gets an error instead. Start then launches the receive thread and blocks on
 * the consent dialog. After approval it sends the virtual screen size and runs the capture loop on
 * the same thread. Input is ignored until _accepted is set, and acknowledgements return capture
 * credits. When the receive loop ends for any reason, it stops capture, closes the channel,
 * cancels pending consent and frees the busy flag.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace RDP4me
{
    /// <summary>
    /// Jedno spojenie na hostiteľovi: zdieľanie obrazovky + prijímanie myši/klávesnice/schránky.
    ///
    /// Obrazovka sa posiela s kreditovým riadením: bez potvrdenia od prehliadača sú na ceste
    /// najviac dve snímky. Ďalšia sa pošle až po potvrdení, takže pomalá linka nezahltí spojenie
    /// a vstup z myši a klávesnice sa spracúva bez oneskorenia.
    /// </summary>
    sealed class HostSession
    {
        /// <summary>
        /// One-byte message types read from and written to the channel.
        /// </summary>
        public const byte MsgInfo = 1, MsgError = 2, MsgFrame = 10, MsgAck = 11, MsgClipboard = 20,
                           MsgMouseMove = 30, MsgMouseButton = 31, MsgMouseWheel = 32, MsgKey = 40, MsgBye = 99;

        /// <summary>
        /// A value of 0 means free and 1 means a session holds the host. The flag is static, so it
        /// is shared by every instance. It is claimed in Run and released in ReaderLoop's finally.
        /// </summary>
        private static int _busy;

        private readonly SecureChannel _ch;
        private readonly MainForm _ui;
        /// <summary>
        /// Volatile because it is set on the session thread and read on the receive thread.
        /// </summary>
        private volatile bool _accepted;

        public readonly string ViewerId;                 // ID technika (ten, kto chce ovládať)
        /// <summary>
        /// Invoked by the receive thread when the connection ends, so a consent dialog still
        /// waiting can be closed.
        /// </summary>
        public volatile Action ConsentCancel;
        public string VerifyCode { get { return _ch.VerifyCode; } }
        public bool IsRunning { get { return _running; } }

        // najviac 2 snímky na ceste bez potvrdenia
        private readonly SemaphoreSlim _credits = new SemaphoreSlim(2, 2);
        private volatile bool _running = true;

        private HostSession(SecureChannel ch, string viewerId, MainForm ui)
        {
            _ch = ch;
            ViewerId = viewerId;
            _ui = ui;
        }

        /// <summary>Prijme token od servera (vo vlastnom vlákne, aby UI nezamrzlo) a začne reláciu.</summary>
        public static void Begin(string token, string viewerId, MainForm ui)
        {
            var t = new Thread(delegate() { Run(token, viewerId, ui); });
            t.IsBackground = true; t.Name = "RDP4me-host"; t.Start();
        }

        private static void Run(string token, string viewerId, MainForm ui)
        {
            TcpClient tcp = null;
            SecureChannel ch = null;
            try
            {
                tcp = Wire.Connect(Config.ServerHost, Config.ServerPort, 10000);
                // The 30-second timeout covers only the handshake. It is set back to 0, meaning no
                // timeout, once the channel exists, so an idle session is not dropped.
                tcp.ReceiveTimeout = 30000;
                var s = tcp.GetStream();
                Wire.WriteLine(s, "ACCEPT " + token);
                string resp = Wire.ReadLine(s);
                // Any reply other than OK ends the attempt without a session.
                if (resp != "OK") { tcp.Close(); return; }

                ch = new SecureChannel(tcp, true);
                tcp.ReceiveTimeout = 0;

                // The flag is set to 1 only if it was 0, in one atomic step. When it was already
                // 1, the busy flag is left untouched here, since the running session owns it.
                if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                {
                    ch.Send(MsgError, Wire.Utf8("Počítač je práve ovládaný v inej relácii."));
                    ch.Shutdown();
                    ch.Close();
                    return;
                }
                new HostSession(ch, viewerId, ui).Start();
            }
            catch
            {
                // Only one object is closed: the channel once it exists, otherwise the raw client.
                if (ch != null) ch.Close(); else if (tcp != null) tcp.Close();
            }
        }

        private void Start()
        {
            // The receiver starts before consent is asked, so a Bye or disconnect from the viewer
            // during the dialog ends the session and fires ConsentCancel.
            var rx = new Thread(ReaderLoop);
            rx.IsBackground = true; rx.Name = "RDP4me-host-recv"; rx.Start();

            bool ok = _ui.AskConsent(this);                 // čaká na rozhodnutie používateľa (alebo odmietne po 60 s)
            // If _running is false, the receive loop has already ended and cleaned up.
            if (!_running) return;
            if (!ok)
            {
                _ch.Send(MsgError, Wire.Utf8("Používateľ vzdialeného PC pripojenie odmietol."));
                _ch.Shutdown();
                return;
            }

            var vs = SystemInformation.VirtualScreen;
            // Set before Info is sent, so input that the viewer sends after learning the screen
            // size is not dropped.
            _accepted = true;
            // The payload holds the virtual screen's width and then its height.
            _ch.Send(MsgInfo, Wire.Pack(w => { w.Write(vs.Width); w.Write(vs.Height); }));
            _ui.OnSessionStarted(this);
            CaptureLoop();
        }

        public void Stop()
        {
            // Only ends the connection. The cleanup happens in ReaderLoop's finally once receiving
            // fails or Bye arrives.
            _ch.Send(MsgBye, null);
            _ch.Shutdown();
        }

        public void SendClipboard(string text)
        {
            _ch.Send(MsgClipboard, Wire.Utf8(text));
        }

        // ---------- prijímanie (myš, klávesnica, spätná väzba) ----------
        private void ReaderLoop()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] d = _ch.Receive(out type);
                    if (type == MsgBye) break;
                    // Before acceptance, every message except Bye is discarded.
                    if (!_accepted) continue;
                    Handle(type, d);
                }
            }
            catch { }
            finally
            {
                _running = false;
                _ch.Close();
                ConsentCancel?.Invoke();
                // The ended callback fires only for sessions that reached acceptance.
                if (_accepted) _ui.OnSessionEnded(this);
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        private void Handle(byte t, byte[] d)
        {
            try
            {
                switch (t)
                {
                    case MsgAck:
                        // An Ack beyond the maximum of 2 throws SemaphoreFullException, which is
                        // ignored, so credits never exceed 2.
                        try { _credits.Release(); } catch (SemaphoreFullException) { }
                        break;
                    case MsgMouseMove:
                        // The layouts are: move is two ints; button is two bytes then two ints;
                        // wheel is an int then a flag byte; key is two ints then two flag bytes.
                        // Shorter payloads are ignored.
                        if (d.Length >= 8) Injector.MoveTo(ReadInt(d, 0), ReadInt(d, 4));
                        break;
                    case MsgMouseButton:
                        if (d.Length >= 10) Injector.Button(d[0], d[1] != 0, ReadInt(d, 2), ReadInt(d, 6));
                        break;
                    case MsgMouseWheel:
                        if (d.Length >= 5) Injector.Wheel(ReadInt(d, 0), d[4] != 0);
                        break;
                    case MsgKey:
                        if (d.Length >= 10) Injector.Key(ReadInt(d, 0), ReadInt(d, 4), d[8] != 0, d[9] != 0);
                        break;
                    case MsgClipboard:
                        _ui.OnRemoteClipboard(Wire.Utf8(d));
                        break;
                }
            }
            catch { }
        }

        // ---------- vysielanie obrazovky (kreditové riadenie) ----------
        private void CaptureLoop()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            using (var cap = new ScreenCapturer(70))
            {
                while (_running)
                {
                    // The 300 ms timeout makes the loop recheck _running when Acks stop arriving,
                    // instead of blocking forever.
                    if (!_credits.Wait(300)) continue;              // viewer zatiaľ nestíha
                    // Kredit spotrebuje len snímka, ktorá sa naozaj odošle; kým Capture
                    // nevráti nový obraz, skúša sa znova približne každých 40 ms.
                    byte[] snap = null;
                    while (_running)
                    {
                        long before = clock.ElapsedMilliseconds;
                        try { snap = cap.Capture(); }
                        catch
                        {
                            // pri chybe snímania vynúť nabudúce plnú snímku
                            cap.ForceFull();
                            // Waits half a second before retrying. The credit taken above is still
                            // held.
                            Thread.Sleep(500); continue;
                        }
                        if (snap != null) break;
                        // If a capture takes 15 ms, the loop sleeps 25 ms, so attempts come about
                        // every 40 ms. A capture of 40 ms or more gets no sleep.
                        int pause = 40 - (int)(clock.ElapsedMilliseconds - before);
                        if (pause > 0) Thread.Sleep(pause);
                    }
                    if (!_running) return;
                    _ch.Send(MsgFrame, snap);
                    // The short pause limits the frame rate even when credits are available.
                    Thread.Sleep(15);
                }
            }
        }

        /// <summary>
        /// Reads four bytes at off as an int in the machine's byte order.
        /// </summary>
        private static int ReadInt(byte[] d, int off) { return BitConverter.ToInt32(d, off); }
    }
}
