/*
 * Tests of frame scaling and of the relay's timing and size rules. The timing test drives a Relay
 * in process with a clock the test controls, calling endpoints through SelfTest.Call. Time
 * therefore moves only when the test advances now. The last test goes over HTTP to check the
 * largest frame string the relay accepts. Decoded reads a base64 frame back as an image to check
 * its size.
 */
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
            // A frame narrower than the limit keeps its size: 300×200 with a limit of 1280 stays
            // 300×200.
            using (Bitmap small = new Bitmap(300, 200)) Assert.Equal(new Size(300, 200), Decoded(FrameCodec.Encode(small, 1280, 50)));
            // Scaling 3000×2 down to width 100 gives a height of 2×100/3000, about 0.07, which is
            // kept at one row instead of zero.
            using (Bitmap strip = new Bitmap(3000, 2)) Assert.Equal(new Size(100, 1), Decoded(FrameCodec.Encode(strip, 100, 50)));
        }

        [Fact]
        public void SharerMayTakeTheRequestsWholeMinuteToAnswer()
        {
            DateTime now = DateTime.UtcNow;
            // The lambda captures the local now, so each reassignment below moves the relay's
            // clock.
            using (Relay relay = new Relay(Path.GetTempFileName() + ".json", () => now))
            {
                string sharer = SelfTest.Call(relay, "guest").token, viewer = SelfTest.Call(relay, "guest").token;
                Reply device = SelfTest.Call(relay, "devices/register", sharer, new { name = "PC" });
                string session = SelfTest.Call(relay, "sessions/request", viewer, new { code = device.code }).id;
                // The sharer's prompt is modal, so it sends nothing until it is answered; the viewer keeps polling.
                now = now.AddSeconds(25); SelfTest.Call(relay, "sessions/frame", viewer, new { session });
                now = now.AddSeconds(25); SelfTest.Call(relay, "sessions/frame", viewer, new { session });
                // 25 + 25 + 9 = 59 seconds after the request, still inside its minute, so approval
                // succeeds.
                now = now.AddSeconds(9); SelfTest.Call(relay, "agent/approve", sharer, new { device = device.id, session });
                Assert.Equal("active", SelfTest.Call(relay, "sessions/frame", viewer, new { session }).state);

                // An unanswered request ends after its minute, and with it the silent sharer's device.
                SelfTest.Call(relay, "sessions/close", viewer, new { session });
                session = SelfTest.Call(relay, "sessions/request", viewer, new { code = device.code }).id;
                now = now.AddSeconds(30); SelfTest.Call(relay, "sessions/frame", viewer, new { session });
                // 30 + 31 = 61 seconds, so the request has now outlived its minute.
                now = now.AddSeconds(31);
                Assert.Equal("Bağlantı sona erdi veya erişim yok.", Assert.Throws<Exception>(() => SelfTest.Call(relay, "sessions/frame", viewer, new { session })).Message);
                // The sharer has sent nothing since approving, so its device is gone as well.
                Assert.Empty(SelfTest.Call(relay, "devices", sharer).devices);
            }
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
                // A 5,000,000-character frame passes intact, and one more character is refused.
                string largest = new string('A', 5000000);
                await sharer.Call<Reply>("agent/frame", new { device, session, img = largest });
                Assert.Equal(largest, (await viewer.Call<Reply>("sessions/frame", new { session })).image);
                Assert.Equal("Görüntü çok büyük.", await Ui.Failure(() => sharer.Call<Reply>("agent/frame", new { device, session, img = largest + "A" })));
            }
        }
    }
}
