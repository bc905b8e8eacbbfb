/*
 * Provides the administrator window for a relay that keeps its state in a file under local
 * application data. The relay starts listening on the given prefix as soon as the form is built.
 * The input fields feed either Provision, which creates a customer with an admin login, seat limit
 * and plan, or Renew, which changes seats and plan for an existing customer code without touching
 * the password. After each successful change the licence list is reloaded from the relay, and the
 * relay is disposed when the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace UzakDestek
{
    internal class ServerForm : Form
    {
        private readonly Relay relay;
        public ServerForm(string prefix)
        {
            Style.Form(this, "Sunucu yönetimi", 700, 690);
            Style.Brand(this);

            string stateFile = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "QuaraTix", "server.json");
            relay = new Relay(stateFile);
            relay.Start(prefix);

            Style.Label(this, "Sunucu açık: " + prefix, 25, 105, 530);

            Style.Label(this, "Yeni müşteri kodu", 25, 153, 400);
            TextBox customer = Style.Box(this, 25, 182, 510, false);
            Style.Label(this, "Müşteri yöneticisinin kullanıcı adı", 25, 222, 400);
            TextBox user = Style.Box(this, 25, 251, 510, false);
            Style.Label(this, "Yönetici parolası (en az 12 karakter)", 25, 291, 370);
            TextBox password = Style.Box(this, 25, 320, 355, true);
            // The same seat limit goes to both Provision and Renew, and the control bounds it to 1
            // through 10000.
            NumericUpDown seats = new NumericUpDown { Left = 400, Top = 320, Width = 135, Minimum = 1,
                Maximum = 10000, Value = 5 };
            Controls.Add(seats);
            Style.Label(this, "Hesap sınırı", 400, 291, 140);
            Style.Label(this, "Lisans süresi", 25, 361, 400);
            ComboBox plan = new ComboBox { Left = 25, Top = 391, Width = 510, DropDownStyle = ComboBoxStyle.DropDownList };
            plan.Items.AddRange(new object[] { "3 günlük demo", "1 ay", "6 ay", "1 yıl" });
            plan.SelectedIndex = 0;
            Controls.Add(plan);
            // This array is indexed in step with the combo box items, so the item order here and
            // above must match.
            string[] plans = { "demo", "1m", "6m", "12m" };

            ListBox licenses = new ListBox { Left = 25, Top = 510, Width = 650, Height = 125,
                HorizontalScrollbar = true };
            Controls.Add(licenses);
            // Clears the list and reloads every summary line from the relay.
            Action refresh = () => { licenses.Items.Clear(); licenses.Items.AddRange(relay.LicenseSummary()); };
            refresh();

            Style.Button(this, "Yeni müşteri oluştur", 25, 442, 247).Click += (s, e) =>
            {
                try
                {
                    // On failure the error is shown and every field keeps its input; the password
                    // box is cleared only after success.
                    relay.Provision(customer.Text, user.Text, password.Text, (int)seats.Value, plans[plan.SelectedIndex]);
                    password.Clear();
                    refresh();
                    MessageBox.Show("Müşteri ve lisans oluşturuldu.", "QuaraTix");
                }
                catch (Exception ex) { Style.Error(ex); }
            };
            Style.Button(this, "Lisansı uzat / yenile", 288, 442, 247).Click += (s, e) =>
            {
                try
                {
                    relay.Renew(customer.Text, (int)seats.Value, plans[plan.SelectedIndex]);
                    refresh();
                    MessageBox.Show("Müşteri lisansı güncellendi. Parola değişmedi.", "QuaraTix");
                }
                catch (Exception ex) { Style.Error(ex); }
            };

            Style.Label(this, "Yenileme için müşteri kodu, hesap sınırı ve ücretli süre seçin.", 25, 480, 650)
                .Font = new Font("Segoe UI", 9);
            Style.Label(this, "Sunucu kapanırsa bağlantılar kesilir. Tarihler listede UTC gösterilir." ,25,650,650)
                .Font=new Font("Segoe UI",9);
            // Ties the relay's lifetime to this window.
            FormClosed += (s, e) => relay.Dispose();
        }
    }
}
