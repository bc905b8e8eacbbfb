using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace UzakDestek.Tests
{
    public class RulesTests
    {
        private static Size Decoded(string frame)
        {
            using (Image image = Image.FromStream(new MemoryStream(Convert.FromBase64String(frame)))) return image.Size;
        }

        [Fact]
        public void FrameCodecNeverWidensAndKeepsOneRow()
        {
            using (Bitmap small = new Bitmap(300, 200)) Assert.Equal(new Size(300, 200), Decoded(FrameCodec.Encode(small, 1280, 50)));
            using (Bitmap strip = new Bitmap(3000, 2)) Assert.Equal(new Size(100, 1), Decoded(FrameCodec.Encode(strip, 100, 50)));
        }

        [Fact]
        public async Task LargestFrameCrossesTheRelayAndALargerOneIsRefused()
        {
            string url;
            using (Ui.Relay(out url))
            {
                Api sharer = await Ui.SignIn(url), viewer = await Ui.SignIn(url);
                string device = (await sharer.Call<Reply>("devices/register", new { name = "PC" })).id;
                string session = (await viewer.Call<Reply>("sessions/request", new { device })).id;
                await sharer.Call<Reply>("agent/approve", new { device, session });
                string largest = new string('A', 5000000);
                await sharer.Call<Reply>("agent/frame", new { device, session, img = largest });
                Assert.Equal(largest, (await viewer.Call<Reply>("sessions/frame", new { session })).image);
                Assert.Equal("Görüntü çok büyük.", await Ui.Failure(() => sharer.Call<Reply>("agent/frame", new { device, session, img = largest + "A" })));
            }
        }
    }
}
