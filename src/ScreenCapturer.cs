/*
 * Copies the whole virtual screen and encodes it as JPEG. The raw pixels of the last returned
 * frame are kept, so an unchanged screen gives null instead of another identical frame, until
 * ForceFull asks for the next one regardless.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RDP4me
{
    /// <summary>Snímanie obrazovky do JPEG; nezmenený obraz sa neposiela znova.</summary>
    sealed class ScreenCapturer : IDisposable
    {
        private readonly ImageCodecInfo _jpeg;
        private readonly EncoderParameters _params;
        private byte[] _lastPixels;
        private bool _force;

        public ScreenCapturer(int quality)
        {
            _jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            _params = new EncoderParameters(1);
            _params.Param[0] = new EncoderParameter(Encoder.Quality, (long)quality);
        }

        /// <summary>JPEG celej virtuálnej obrazovky, alebo null, ak sa od poslednej snímky nič nezmenilo.</summary>
        public byte[] Capture()
        {
            var vs = SystemInformation.VirtualScreen;
            using (var bmp = new Bitmap(vs.Width, vs.Height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(vs.Left, vs.Top, 0, 0, vs.Size);
                var data = bmp.LockBits(new Rectangle(Point.Empty, vs.Size), ImageLockMode.ReadOnly, bmp.PixelFormat);
                byte[] pixels = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                bmp.UnlockBits(data);
                if (!_force && _lastPixels != null && pixels.SequenceEqual(_lastPixels)) return null;
                _force = false;
                _lastPixels = pixels;
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, _jpeg, _params);
                    return ms.ToArray();
                }
            }
        }

        public void ForceFull()
        {
            _force = true;
        }

        public void Dispose()
        {
            _params.Dispose();
        }
    }
}
