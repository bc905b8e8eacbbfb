/*
 * UI tests that drive the real forms against the relay address yielded by Ui.Relay, with each test
 * body run through Ui.Run. A test opens a form, fills its controls, and presses buttons by caption
 * with Ui.Click. It then awaits the resulting message box with Ui.Answer, or polls with Ui.Until
 * until the form or relay reaches the expected state. A second Api client, signed in with
 * Ui.SignIn, plays the other computer as sharer or viewer and calls the relay's endpoints
 * directly. Login and Home build the starting form, and Raise fires protected event handlers by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace UzakDestek.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Filled through Ui.Relay's out parameter in each test. xUnit constructs the class anew
        /// for every fact, so the value is not carried between tests.
        /// </summary>
        private string url;

        /// <summary>
        /// Shows a new login form and points its only combo box at the relay; Single throws if the
        /// form ever holds a second combo box.
        /// </summary>
        private static LoginForm Login(string url)
        {
            LoginForm login = new LoginForm();
            login.Show();
            login.Controls.OfType<ComboBox>().Single().Text = url;
            return login;
        }

        /// <summary>
        /// The home form of a fresh sign-in, made as the login form makes it.
        /// </summary>
        private static async Task<HomeForm> Home(string url, string path = "login")
        {
            // Signs in with the same credentials the tests type into the login form; passing
            // "guest" selects the sign-in without an account.
            Api api = new Api(url);
            Reply info = await api.Call<Reply>(path, new { customer = "acme", user = "admin", password = Ui.Password });
            // The token is set before the form receives the api, so every call the form makes runs
            // as this signed-in user.
            api.Token = info.token;
            HomeForm home = new HomeForm(api, info);
            home.Show();
            return home;
        }

        /// <summary>
        /// Looks up the handler on the runtime type, so a form's own override is the one invoked;
        /// this simulates mouse and key input without real devices.
        /// </summary>
        private static void Raise(Control c, string method, EventArgs e)
        {
            c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        [Fact]
        public void SignInShowsAccountAndWrongPasswordKeepsField()
        {
            using (Ui.Relay(out url))
                Ui.Run(async delegate
                {
                    LoginForm login = Login(url);
                    TextBox[] boxes = Ui.Boxes(login);
                    // Ui.Boxes returns the text boxes in form order, here customer, user and
                    // password.
                    boxes[0].Text = "acme"; boxes[1].Text = "admin"; boxes[2].Text = "wrong-password";
                    await Ui.Click(login, "Giriş yap");
                    Assert.Equal("Müşteri, kullanıcı veya parola yanlış.", await Ui.Answer());
                    // A failed sign-in keeps the typed password in place so it can be corrected.
                    Assert.Equal("wrong-password", boxes[2].Text);
                    boxes[2].Text = Ui.Password;
                    await Ui.Click(login, "Giriş yap");
                    HomeForm home = await Ui.Wait<HomeForm>();
                    // The account line ends with the plan and an expiry one month from today in
                    // local time, formatted dd.MM.yyyy.
                    Assert.Contains("acme / admin · Müşteri yöneticisi\nLisans: 1m · Bitiş: " + DateTime.Now.AddMonths(1).ToString("dd.MM.yyyy"), Ui.Texts(home));
                });
        }

        [Fact]
        public void GuestGetsTheFreeMode()
        {
            using (Ui.Relay(out url))
                Ui.Run(async delegate
                {
                    await Ui.Click(Login(url), "Girişsiz devam et · 60 saniye");
                    HomeForm home = await Ui.Wait<HomeForm>();
                    // The trailing space and the leading newline of the next assertion pin the
                    // exact layout of the guest's two lines.
                    Assert.Contains("Lisanssız / Misafir ", Ui.Texts(home));
                    Assert.Contains("\nLisanssız · Her bağlantı onaydan sonra 60 saniye", Ui.Texts(home));
                });
        }

        [Fact]
        public void RefreshListsTheDevicesThatCanBeReached()
        {
            using (Ui.Relay(out url))
                Ui.Run(async delegate
                {
                    HomeForm home = await Home(url);
                    ListBox list = home.Controls.OfType<ListBox>().Single();
                    // A second client on the same account registers a device, playing another
                    // computer.
                    Api other = await Ui.SignIn(url);
                    string device = (await other.Call<Reply>("devices/register", new { name = "PC-7" })).id;
                    await Ui.Click(home, "Listeyi yenile");
                    // Until keeps checking because the list fills only after the refresh call
                    // returns.
                    await Ui.Until(() => list.Items.Count == 1 && list.Items[0].ToString() == "PC-7");
                    // Stopping that device's agent removes it, so the next refresh must empty the
                    // list.
                    await other.Call<Reply>("agent/stop", new { device });
                    await Ui.Click(home, "Listeyi yenile");
                    await Ui.Until(() => list.Items.Count == 0);
                });
        }

        [Fact]
        public void SharingAsksApprovalThenStreamsAndAppliesInput()
        {
            // Output collects a text log of the input calls the sharing side makes, read back and
            // compared below.
            using (Ui.Relay(out url))
            using (Output output = new Output())
                Ui.Run(async delegate
                {
                    HomeForm home = await Home(url);
                    await Ui.Click(home, "Bu bilgisayara bağlantı kabul et");
                    TextBox code = Ui.Boxes(home)[0];
                    // The share code appears only once registration completes, as ten digits.
                    await Ui.Until(() => code.Text.Length == 10 && code.Text.All(char.IsDigit));
                    Api viewer = await Ui.SignIn(url);
                    string device = (await viewer.Call<Reply>("devices")).devices.Single().id;
                    string session = (await viewer.Call<Reply>("sessions/request", new { device })).id;
                    // Answering the approval prompt with Yes lets the session become active.
                    Assert.Equal("admin ekranınızı görmek ve fare/klavyenizi kullanmak istiyor.\n\nBağlantıya izin veriyor musunuz?", await Ui.Answer(DialogResult.Yes));
                    string image = null;
                    // The assignment inside the check keeps the first non-null image, so the loop
                    // ends as soon as a frame has arrived.
                    await Ui.Until(async () => (image = (await viewer.Call<Reply>("sessions/frame", new { session })).image) != null);
                    // The frame is at most 1280 pixels wide, and never wider than the primary
                    // screen.
                    using (Image screen = Image.FromStream(new System.IO.MemoryStream(Convert.FromBase64String(image))))
                        Assert.Equal(Math.Min(1280, Screen.PrimaryScreen.Bounds.Width), screen.Width);
                    // Coordinates run from 0 to 10000 across the screen: x = 10000 lands on the
                    // last pixel. On a 1920-wide screen, for example, this gives SetCursorPos 1919
                    // 0.
                    await viewer.Call<Reply>("sessions/input", new { session, events = new[] { new InputEvent { kind = "right", x = 10000, y = 0 }, new InputEvent { kind = "key", key = 65 } } });
                    Rectangle bounds = Screen.PrimaryScreen.Bounds;
                    // Waits for the key release, the last expected call, before comparing the
                    // whole log.
                    await Ui.Until(() => output.Text.Contains("keybd_event 65 0 2"));
                    // The exact order is checked: a cursor move and two mouse calls for the right
                    // click, then key down and key up.
                    Assert.Equal("SetCursorPos " + (bounds.Width - 1) + " 0\nmouse_event 8 0 0 0\nmouse_event 16 0 0 0\nkeybd_event 65 0 0\nkeybd_event 65 0 2\n", output.Text);
                    Assert.StartsWith("PAYLAŞIM AÇIK · admin bağlı.", Ui.Texts(home).Split('\n').Last());

                    await viewer.Call<Reply>("sessions/close", new { session });
                    session = (await viewer.Call<Reply>("sessions/request", new { device })).id;
                    // The next request is refused with No, so the viewer's following frame call
                    // fails.
                    await Ui.Answer(DialogResult.No);
                    Assert.Equal("Bağlantı sona erdi veya erişim yok.", await Ui.Failure(() => viewer.Call<Reply>("sessions/frame", new { session })));

                    await Ui.Click(home, "Paylaşımı durdur");
                    // Stopping sharing unregisters the device; the wait ends when the viewer's
                    // account lists none and the code box is cleared.
                    await Ui.Until(async () => (await viewer.Call<Reply>("devices")).devices.Length == 0);
                    Assert.Equal("Paylaşım kapalı", code.Text);
                });
        }

        [Fact]
        public void ViewerShowsTheListedDeviceSendsInputAndClosesTheSession()
        {
            using (Ui.Relay(out url))
                Ui.Run(async delegate
                {
                    HomeForm home = await Home(url);
                    Api sharer = await Ui.SignIn(url);
                    string device = (await sharer.Call<Reply>("devices/register", new { name = "PC-9" })).id;
                    ListBox list = home.Controls.OfType<ListBox>().Single();
                    await Ui.Click(home, "Listeyi yenile");
                    await Ui.Until(() => list.Items.Count == 1);
                    list.SelectedIndex = 0;
                    await Ui.Click(home, "Bağlantı kur");
                    ViewerForm viewer = await Ui.Wait<ViewerForm>();
                    Label state = viewer.Controls.OfType<Label>().Single();
                    // The sharer polls first to learn the id of the pending session it must
                    // approve.
                    Reply request = await sharer.Call<Reply>("agent/poll", new { device });
                    Assert.Equal("pending", request.state);
                    Assert.Equal("Karşı bilgisayarın onayı bekleniyor…", state.Text);
                    await sharer.Call<Reply>("agent/approve", new { device, session = request.id });
                    using (Bitmap screen = new Bitmap(200, 100))
                        await sharer.Call<Reply>("agent/frame", new { device, session = request.id, img = FrameCodec.Encode(screen, 200, 50) });
                    PictureBox picture = viewer.Controls.OfType<PictureBox>().Single();
                    await Ui.Until(() => picture.Image != null && state.Text.StartsWith("PC-9 · Bağlı · Görüntü isteği: "));

                    // The picture is letterboxed: a click on the band above it is dropped.
                    Raise(picture, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, picture.Width / 2, 2, 0));
                    // A click in the centre maps to about 5000,5000, the middle of the range, with
                    // room for rounding.
                    Raise(picture, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, picture.Width / 2, picture.Height / 2, 0));
                    Raise(viewer, "OnKeyDown", new KeyEventArgs(Keys.A));
                    List<InputEvent> events = new List<InputEvent>();
                    // Events can arrive over several polls, so they are accumulated until both are
                    // in.
                    await Ui.Until(async () => { events.AddRange((await sharer.Call<Reply>("agent/poll", new { device })).events); return events.Count >= 2; });
                    Assert.Equal("click", events[0].kind);
                    Assert.InRange(events[0].x, 4990, 5010);
                    Assert.InRange(events[0].y, 4990, 5010);
                    Assert.Equal("key 65", events[1].kind + " " + events[1].key);

                    viewer.Close();
                    // Closing the viewer ends the session, and the sharer's poll then reports
                    // idle.
                    await Ui.Until(async () => (await sharer.Call<Reply>("agent/poll", new { device })).state == "idle");
                });
        }

        [Fact]
        public void ConnectByCodeAsksForTheCodeFirst()
        {
            using (Ui.Relay(out url))
                Ui.Run(async delegate
                {
                    // Both sides are guests, so the connection goes by code rather than by
                    // account.
                    HomeForm home = await Home(url, "guest");
                    await Ui.Click(home, "Kod ile bağlantı kur");
                    // Pressing the button with an empty code box only shows a prompt.
                    Assert.Equal("Karşı bilgisayarın kodunu girin.", await Ui.Answer());
                    Api sharer = await Ui.SignIn(url, "guest");
                    Reply shared = await sharer.Call<Reply>("devices/register", new { name = "GUEST-PC" });
                    // The code is typed with a space in the middle, and the form must still find
                    // the device.
                    Ui.Boxes(home)[1].Text = shared.code.Substring(0, 5) + " " + shared.code.Substring(5);
                    await Ui.Click(home, "Kod ile bağlantı kur");
                    ViewerForm viewer = await Ui.Wait<ViewerForm>();
                    Reply request = await sharer.Call<Reply>("agent/poll", new { device = shared.id });
                    await sharer.Call<Reply>("agent/approve", new { device = shared.id, session = request.id });
                    Label state = viewer.Controls.OfType<Label>().Single();
                    // A code connection shows the time remaining instead of the device name.
                    await Ui.Until(() => state.Text.StartsWith("Kod ile bağlantı · Bağlı · Kalan süre: "));
                });
        }

        [Fact]
        public void AdminListsAndAddsUsersWithinTheSeatLimit()
        {
            // The account is limited to two seats, so a single added user fills it.
            using (Ui.Relay(out url, seats: 2))
                Ui.Run(async delegate
                {
                    HomeForm home = await Home(url);
                    await Ui.Click(home, "Kullanıcılar / Lisans");
                    UsersForm users = await Ui.Wait<UsersForm>();
                    Label info = users.Controls.OfType<Label>().First();
                    ListBox list = users.Controls.OfType<ListBox>().Single();
                    string expiry = "1m · Bitiş: " + DateTime.Now.AddMonths(1).ToString("dd.MM.yyyy");
                    // The admin counts toward the seat total, so one of two seats is already used.
                    await Ui.Until(() => info.Text.StartsWith("Lisans: 1 / 2 kullanıcı (yönetici dahil)\n" + expiry));
                    Assert.Equal(new object[] { "admin (yönetici)" }, list.Items.Cast<object>());
                    TextBox[] boxes = Ui.Boxes(users);
                    boxes[0].Text = "staff"; boxes[1].Text = "short";
                    await Ui.Click(users, "Kullanıcı oluştur");
                    // A five-character password is rejected under the 12–128 rule and no user is
                    // added.
                    Assert.Equal("Parola 12–128 karakter olmalıdır.", await Ui.Answer());
                    boxes[1].Text = "Staff-Pass-1234";
                    await Ui.Click(users, "Kullanıcı oluştur");
                    await Ui.Until(() => list.Items.Count == 2 && info.Text.StartsWith("Lisans: 2 / 2"));
                    Assert.Equal("staff", list.Items[1]);
                    // With every seat used, the form's only button, the create button, is
                    // disabled.
                    Assert.False(users.Controls.OfType<Button>().Single().Enabled);
                    users.Close();
                });
        }

        [Fact]
        public void ClosingHomeStopsSharingLogsOutAndShowsLogin()
        {
            using (Ui.Relay(out url))
                Ui.Run(async delegate
                {
                    LoginForm login = Login(url);
                    await Ui.Click(login, "Girişsiz devam et · 60 saniye");
                    HomeForm home = await Ui.Wait<HomeForm>();
                    await Ui.Click(home, "Bu bilgisayara bağlantı kabul et");
                    TextBox code = Ui.Boxes(home)[0];
                    await Ui.Until(() => code.Text.Length == 10);
                    string shared = code.Text;
                    // Reads the private api field to keep the old token for the check below.
                    Api api = (Api)typeof(HomeForm).GetField("api", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(home);
                    home.Close();
                    // Closing the home form brings back the login form it came from.
                    await Ui.Until(() => login.Visible);
                    Api other = await Ui.SignIn(url, "guest");
                    // The old token is refused and the old share code no longer resolves, which
                    // shows that closing signed out and stopped sharing.
                    Assert.Equal("Oturum geçersiz. Yeniden giriş yapın.", await Ui.Failure(() => api.Call<Reply>("devices")));
                    Assert.Equal("Bağlantı kodu bulunamadı veya erişim yok.", await Ui.Failure(() => other.Call<Reply>("sessions/request", new { code = shared })));
                });
        }

        [Fact]
        public void SelfTestPasses()
        {
            // A fresh folder, passed the same way Program passes the second --selftest argument.
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());
            Ui.Run(delegate { SelfTest.Run(folder); return Task.FromResult(0); });
            // The self-test writes its results to test-results.txt in that folder, with the pass
            // line last.
            Assert.Equal("ALL TESTS PASSED", System.IO.File.ReadAllLines(System.IO.Path.Combine(folder, "test-results.txt")).Last());
        }
    }
}
