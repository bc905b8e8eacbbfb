/*
 * Turns a screen area or an existing bitmap into a base64 JPEG string. Capture copies the given
 * screen rectangle into a bitmap and passes it to Encode. Encode shrinks the image to at most the
 * requested width, keeps the aspect ratio, and saves it with the shared JPEG encoder at the given
 * quality.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace UzakDestek
{
    internal static class FrameCodec
    {
        /// <summary>
        /// Looked up once per process; First throws if no installed encoder reports the JPEG MIME
        /// type.
        /// </summary>
        private static readonly ImageCodecInfo Jpeg = ImageCodecInfo.GetImageEncoders()
            .First(c => c.MimeType == "image/jpeg");

        public static string Capture(Rectangle bounds, int width, long quality)
        {
            using (Bitmap full = new Bitmap(bounds.Width, bounds.Height))
            {
                using (Graphics graphics = Graphics.FromImage(full))
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                return Encode(full, width, quality);
            }
        }

        public static string Encode(Bitmap full, int width, long quality)
        {
            int w = Math.Min(width, full.Width);
            // Images are never enlarged: a 1920x1080 source at width 1280 gives 1080 * 1280 / 1920
            // = 720 rows, and Max keeps very wide images at least one row high.
            int h = Math.Max(1, (int)((double)full.Height * w / full.Width));
            using (Bitmap scaled = new Bitmap(w, h))
            using (MemoryStream memory = new MemoryStream())
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                using (Graphics graphics = Graphics.FromImage(scaled))
                {
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                    graphics.DrawImage(full, 0, 0, w, h);
                }
                parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                scaled.Save(memory, Jpeg, parameters);
                return Convert.ToBase64String(memory.ToArray());
            }
        }
    }
}
