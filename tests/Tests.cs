/*
 * Exercises the program's parts against an in-process relay reached through the extern alias
 * relay. The tests cover Wire line framing and ID checks, the partner History, the SecureChannel
 * handshake and framing over a loopback socket pair, relay pairing and refusal, and frame skipping
 * in ScreenCapturer. The last test drives the whole MainForm flow on its own STA thread. Port's
 * initialiser starts the relay, so the relay tests and the UI test share one listener.
 */
extern alias relay;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RDP4me
{
    public class Tests
    {
        /// <summary>
        /// The relay binds Config.ServerPort rather than a free port. That is the port the UI test
        /// reaches when the program connects to its own ID, and a port already in use makes Start
        /// throw while the type initialises.
        /// </summary>
        static readonly int Port = relay::RDP4me.Relay.Start(Config.ServerPort);

        /// <summary>
        /// Builds a connected loopback pair by accepting one connection on a free port. Stopping
        /// the listener after the accept leaves both sockets open; p[0] is the connecting side and
        /// p[1] the accepted one.
        /// </summary>
        static TcpClient[] Pair()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            var a = new TcpClient(); a.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            var b = l.AcceptTcpClient(); l.Stop();
            return new[] { a, b };
        }

        [Fact]
        public void WireReadsOneLineAndChecksIds()
        {
            // ReadLine must stop exactly at the end of one line: the trailing byte 7 is still
            // there to read afterwards, and once the stream is exhausted a further ReadLine gives
            // null.
            var m = new MemoryStream();
            Wire.WriteLine(m, "OK"); m.WriteByte(7); m.Position = 0;
            Assert.Equal("OK", Wire.ReadLine(m));
            Assert.Equal(7, m.ReadByte());
            Assert.Null(Wire.ReadLine(m));
            // Per these cases, an ID is seven digits with a non-zero first digit, so a leading
            // zero, six digits or a letter fail.
            Assert.True(Wire.IsValidId("1000000"));
            Assert.False(Wire.IsValidId("0999999"));
            Assert.False(Wire.IsValidId("123456"));
            Assert.False(Wire.IsValidId("12345a7"));
        }

        [Fact]
        public void HistoryNamesAndForgetsPartners()
        {
            // NormalizeId drops the space and dash, and Describe shows the seven digits grouped as
            // 234 5678. The rename's trailing tab is trimmed, the touched partner comes first in
            // Items, and after removal Describe falls back to the generic PC label.
            string id = Config.NormalizeId("234 56-78");
            History.Touch(id);
            History.Rename(id, "Mama\t");
            Assert.Equal("Mama (234 5678)", History.Describe(id));
            Assert.Equal(id, History.Items[0].Id);
            History.Remove(id);
            Assert.Equal("PC 234 5678", History.Describe(id));
        }

        [Fact]
        public void ChannelAgreesCarriesAndRejectsTampering()
        {
            // Both constructors take part in one handshake over the pair, so the host end runs on
            // another thread while the viewer end runs here.
            var p = Pair();
            SecureChannel host = null;
            var t = new Thread(() => host = new SecureChannel(p[1], true)); t.Start();
            var viewer = new SecureChannel(p[0], false); t.Join();
            Assert.Equal(6, viewer.VerifyCode.Length);
            Assert.Equal(host.VerifyCode, viewer.VerifyCode);
            byte type;
            host.Send(5, Wire.Utf8("ahoj"));
            Assert.Equal("ahoj", Wire.Utf8(viewer.Receive(out type))); Assert.Equal(5, type);
            // A null payload arrives as an empty array, with its type kept.
            viewer.Send(6, null);
            Assert.Empty(host.Receive(out type)); Assert.Equal(6, type);
            // A frame packed by hand and written straight onto the host's socket bypasses the
            // channel, so the viewer must throw rather than return it.
            byte[] bad = Wire.Pack(w => { w.Write(65); w.Write(new byte[65]); });
            p[1].GetStream().Write(bad, 0, bad.Length);
            Assert.ThrowsAny<Exception>(() => viewer.Receive(out type));
        }

        [Fact]
        public void RelayPairsAndRefusesUnknownTarget()
        {
            // The first HELLO registers 7654321 with key k1, and a second HELLO for that ID with
            // another key is refused.
            var ctl = Wire.Connect("127.0.0.1", Port, 5000).GetStream();
            Wire.WriteLine(ctl, "HELLO 7654321 k1");
            Assert.Equal("OK", Wire.ReadLine(ctl));
            var bad = Wire.Connect("127.0.0.1", Port, 5000).GetStream();
            Wire.WriteLine(bad, "HELLO 7654321 k2");
            Assert.StartsWith("ERR", Wire.ReadLine(bad));
            var v = Wire.Connect("127.0.0.1", Port, 5000).GetStream();
            // The relay forwards REQUEST with a token and the viewer ID on the control connection.
            // Redeeming the token with ACCEPT on a fresh connection makes the relay answer OK to
            // both ends, after which a line written by the acceptor reaches the viewer.
            Wire.WriteLine(v, "CONNECT 7654321 1234567 x");
            string[] req = Wire.ReadLine(ctl).Split(' ');
            Assert.Equal(new[] { "REQUEST", "1234567" }, new[] { req[0], req[2] });
            var h = Wire.Connect("127.0.0.1", Port, 5000).GetStream();
            Wire.WriteLine(h, "ACCEPT " + req[1]);
            Assert.Equal("OK", Wire.ReadLine(h));
            Assert.Equal("OK", Wire.ReadLine(v));
            Wire.WriteLine(h, "x");
            Assert.Equal("x", Wire.ReadLine(v));
            // An ID with no control connection is refused at once, without the wait for a host.
            var u = Wire.Connect("127.0.0.1", Port, 5000).GetStream();
            Wire.WriteLine(u, "CONNECT 1111111 1234567 x");
            Assert.StartsWith("ERR ", Wire.ReadLine(u));
        }

        [Fact]
        public void CapturerSkipsUnchangedFrames()
        {
            // The first capture is a JPEG, starting with the FF D8 marker. An immediate second
            // capture gives null, and ForceFull makes the next capture return a frame again.
            using (var c = new ScreenCapturer(70))
            {
                byte[] f = c.Capture();
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, f.Take(2).ToArray());
                Assert.Null(c.Capture());
                c.ForceFull();
                Assert.NotNull(c.Capture());
            }
        }

        /// <summary>
        /// Polls Application.OpenForms through Invoke on the UI thread every 100 ms. After 300
        /// tries, about 30 seconds, it gives up with a TimeoutException naming the form type.
        /// </summary>
        static T Find<T>(MainForm m) where T : Form
        {
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                var f = (T)m.Invoke(new Func<Form>(() => Application.OpenForms.OfType<T>().FirstOrDefault()));
                if (f != null) return f;
            }
            throw new TimeoutException(typeof(T).Name);
        }

        /// <summary>
        /// Setting DialogResult on the found consent form, on the UI thread, answers it as a button
        /// would.
        /// </summary>
        static void Answer(MainForm m, DialogResult r)
        {
            var c = Find<ConsentForm>(m);
            m.Invoke(new Action(() => c.DialogResult = r));
        }

        [Fact]
        public void ViewerSeesHostAfterConsentAndDenyIsReported()
        {
            MainForm main = null;
            var ready = new ManualResetEvent(false);
            // MainForm runs its own message loop on an STA thread, as Windows Forms requires, and
            // Shown signals that the window is up.
            var ui = new Thread(() => { main = new MainForm(); main.Shown += (a, b) => ready.Set(); Application.Run(main); });
            ui.SetApartmentState(ApartmentState.STA); ui.IsBackground = true; ui.Start();
            ready.WaitOne(30000);
            // This PC connects to its own ID, so one program is both ends.
            ViewerForm v = null;
            Thread.Sleep(2000);
            main.Invoke(new Action(() => { v = new ViewerForm(Config.MachineId); v.Show(); }));
            Answer(main, DialogResult.Yes);
            // Success is read from ViewerForm's private _frame field by reflection, polled until
            // set or about 30 seconds pass. A SessionIndicator must also open on the host side.
            var frame = typeof(ViewerForm).GetField("_frame", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; frame.GetValue(v) == null && i < 300; i++) Thread.Sleep(100);
            Assert.NotNull(frame.GetValue(v));
            Find<SessionIndicator>(main);
            main.Invoke(new Action(v.Close));

            // A raw viewer connection now goes through the relay and sets up its end of the
            // channel. After a No answer, the host's refusal must arrive as an MsgError message
            // containing odmietol.
            var s = Wire.Connect("127.0.0.1", Port, 5000);
            Wire.WriteLine(s.GetStream(), "CONNECT " + Config.MachineId + " 1234567 x");
            Assert.Equal("OK", Wire.ReadLine(s.GetStream()));
            var ch = new SecureChannel(s, false);
            Answer(main, DialogResult.No);
            byte type;
            Assert.Contains("odmietol", Wire.Utf8(ch.Receive(out type)));
            Assert.Equal(HostSession.MsgError, type);
        }
    }
}
