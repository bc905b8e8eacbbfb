/*
 * Tests of the server console form. Each test opens ServerForm on a localhost port, fills the
 * customer, password, seat and plan controls, and presses a button. It then checks the message box
 * text and the licence list. The constructor points XDG_DATA_HOME at a fresh temporary folder, so
 * each test starts with no saved customers. The restart test depends on that folder persisting
 * between two forms in one test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace UzakDestek.Tests
{
    /// <summary>
    /// The operator console, with its state file under a temporary local application data folder.
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// One port per test instance, so a console reopened in the same test serves the same
        /// address.
        /// </summary>
        private readonly string url = "http://localhost:" + Ui.Port() + "/";

        public ServerTests()
        {
            // xUnit constructs the class for each test, so every test gets its own data folder and
            // sees no other test's customers.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        }

        /// <summary>
        /// One line per licence, taken from the form's only list box.
        /// </summary>
        private static string[] Licenses(ServerForm f) { return f.Controls.OfType<ListBox>().Single().Items.Cast<string>().ToArray(); }

        /// <summary>
        /// Fills the console's fields and presses the button; returns the message box's text.
        /// </summary>
        private static async Task<string> Submit(ServerForm f, string button, string customer, string password, int seats, string plan)
        {
            TextBox[] boxes = Ui.Boxes(f);
            // Boxes are customer, user and password; the user is always admin here.
            boxes[0].Text = customer; boxes[1].Text = "admin"; boxes[2].Text = password;
            f.Controls.OfType<NumericUpDown>().Single().Value = seats;
            f.Controls.OfType<ComboBox>().Single().Text = plan;
            await Ui.Click(f, button);
            return await Ui.Answer();
        }

        private static Task<string> Provision(ServerForm f, string customer, string password = Ui.Password, string plan = "1 ay")
        {
            return Submit(f, "Yeni müşteri oluştur", customer, password, 5, plan);
        }

        private static Task<string> Renew(ServerForm f, string customer, int seats, string plan)
        {
            // An empty password leaves the existing one unchanged, as the expected message states.
            return Submit(f, "Lisansı uzat / yenile", customer, "", seats, plan);
        }

        [Fact]
        public void ConsoleOpensRelayAndRefusesPlainHttpOffLoopback()
        {
            Ui.Run(async delegate
            {
                ServerForm server = new ServerForm(url);
                server.Show();
                Assert.Contains("Sunucu açık: " + url, Ui.Texts(server));
                // A guest sign-in against the console's relay reports the free plan.
                Assert.Equal("free", (await new Api(url).Call<Reply>("guest")).plan);
                // A plain-HTTP address other than localhost is refused by the constructor itself.
                Exception refused = Assert.ThrowsAny<Exception>(() => new ServerForm("http://example.com:" + Ui.Port() + "/"));
                Assert.Equal("Sunucu yalnız localhost HTTP veya HTTPS dinleyebilir.", refused.Message);
            });
        }

        [Fact]
        public void ProvisionListsLicenceAndErrorsChangeNothing()
        {
            Ui.Run(async delegate
            {
                ServerForm server = new ServerForm(url);
                server.Show();
                Assert.Equal("Müşteri ve lisans oluşturuldu.", await Provision(server, "Acme", plan: "6 ay"));
                string[] listed = Licenses(server);
                // The last ten characters of each line are dropped before comparing; the seat
                // count and the expiry six months ahead in UTC are checked.
                Assert.Equal(new[] { "acme · 6m · 5 hesap · " + DateTime.UtcNow.AddMonths(6).ToString("dd.MM.yyyy") }, listed.Select(l => l.Substring(0, l.Length - 10)));
                // A successful provision clears the password box, while a failure keeps it, as
                // checked below.
                Assert.Equal("", Ui.Boxes(server)[2].Text);
                Assert.Equal("Parola 12–128 karakter olmalıdır.", await Provision(server, "other", "short"));
                Assert.Equal("short", Ui.Boxes(server)[2].Text);
                Assert.Equal("Müşteri zaten var.", await Provision(server, "acme"));
                Assert.Equal("Ad 2–64 harf, rakam, nokta, tire veya alt çizgi içermeli.", await Provision(server, "a b"));
                // None of the rejected attempts changed the licence list.
                Assert.Equal(listed, Licenses(server));
            });
        }

        [Fact]
        public void RenewShowsNewExpiryAndErrors()
        {
            Ui.Run(async delegate
            {
                ServerForm server = new ServerForm(url);
                server.Show();
                await Provision(server, "acme", plan: "3 günlük demo");
                Assert.Equal("Müşteri lisansı güncellendi. Parola değişmedi.", await Renew(server, "acme", 2, "1 yıl"));
                // Renewing a demo to a year gives 12m with two seats and an expiry one year ahead
                // in UTC.
                Assert.StartsWith("acme · 12m · 2 hesap · " + DateTime.UtcNow.AddYears(1).ToString("dd.MM.yyyy"), Licenses(server).Single());
                Assert.Equal("Demo yalnız yeni müşteri oluşturulurken verilir.", await Renew(server, "acme", 2, "3 günlük demo"));
                Assert.Equal("Müşteri bulunamadı.", await Renew(server, "nobody", 2, "1 ay"));
                Api api = await Ui.SignIn(url);
                await api.Call<Reply>("users/add", new { user = "staff", password = Ui.Password });
                // Once staff is added the customer has two accounts, so a limit of one is refused.
                Assert.Equal("Sınır mevcut hesap sayısından az veya 10000'den fazla olamaz.", await Renew(server, "acme", 1, "1 ay"));
                // The refused renew left the previous limit in place.
                Assert.StartsWith("acme · 12m · 2 hesap", Licenses(server).Single());
            });
        }

        [Fact]
        public void CustomersAndLicencesSurviveRestart()
        {
            Ui.Run(async delegate
            {
                ServerForm server = new ServerForm(url);
                server.Show();
                await Provision(server, "acme");
                string[] listed = Licenses(server);
                server.Close();
                server = new ServerForm(url);
                server.Show();
                // The reopened console reads the saved state, so the list matches and the admin's
                // sign-in still reports 1m.
                Assert.Equal(listed, Licenses(server));
                Assert.Equal("1m", (await new Api(url).Call<Reply>("login", new { customer = "acme", user = "admin", password = Ui.Password })).plan);
            });
        }
    }
}
