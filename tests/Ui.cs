using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UzakDestek.Tests
{
    /// <summary>
    /// Drives the forms as a user would: the test body runs on the forms' own thread between
    /// their events, so it also runs while a modal dialog or message box is open.
    /// </summary>
    internal static class Ui
    {
        private static int port = 18900;

        /// <summary>
        /// Runs the body on the one thread that holds every form: Mono's forms post their
        /// continuations to the thread that first used them, so that thread lives for the whole run.
        /// </summary>
        public static void Run(Func<Task> body)
        {
            TaskCompletionSource<Task> started = new TaskCompletionSource<Task>();
            forms.Post(delegate
            {
                // Closing every form when the body ends also unwinds a modal loop it ended inside.
                started.SetResult(body().ContinueWith(delegate(Task t)
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close();
                    return t;
                }, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap());
            }, null);
            Task task = started.Task.Unwrap();
            if (Task.WhenAny(task, Task.Delay(120000)).Result != task) throw new TimeoutException("Test hung: " + body.Method);
            task.GetAwaiter().GetResult();
        }

        private static readonly SynchronizationContext forms = Start();

        private static SynchronizationContext Start()
        {
            TaskCompletionSource<SynchronizationContext> ready = new TaskCompletionSource<SynchronizationContext>();
            Thread thread = new Thread(delegate()
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ready.SetResult(SynchronizationContext.Current);
                while (true) { Application.DoEvents(); Thread.Sleep(5); }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return ready.Task.Result;
        }

        public static Task Until(Func<bool> done) { return Until(() => Task.FromResult(done())); }

        public static async Task Until(Func<Task<bool>> done)
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(20);
            while (!await done())
            {
                if (DateTime.UtcNow > limit) throw new TimeoutException("Open: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " " + Text(f))));
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Waits until the call fails, and returns the failure's message.
        /// </summary>
        public static async Task<string> Failure(Func<Task> call)
        {
            string message = null;
            await Until(async delegate
            {
                try { await call(); return false; }
                catch (Exception ex) { message = ex.Message; return true; }
            });
            return message;
        }

        public static T Open<T>() where T : Form { return Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible); }

        public static async Task<T> Wait<T>() where T : Form { await Until(() => Open<T>() != null); return Open<T>(); }

        /// <summary>
        /// Waits for a message box, presses the button that gives the answer and returns its text.
        /// </summary>
        public static async Task<string> Answer(DialogResult answer = DialogResult.OK)
        {
            Form box = null;
            await Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null);
            string text = Text(box);
            box.Controls.OfType<Button>().First(b => b.Text == answer.ToString()).PerformClick();
            await Until(() => !box.Visible);
            return text;
        }

        private static string Text(Form f)
        {
            FieldInfo message = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return message == null ? f.Text : (string)message.GetValue(f);
        }

        public static TextBox[] Boxes(Control c) { return c.Controls.OfType<TextBox>().ToArray(); }

        /// <summary>
        /// Clicks the button with this text once it is enabled, as a user would.
        /// </summary>
        public static async Task Click(Control c, string text)
        {
            Button button = c.Controls.OfType<Button>().First(b => b.Text == text);
            await Until(() => button.Enabled);
            // Posted like a real click, so a handler that opens a modal box does not block the test.
            button.BeginInvoke(new Action(button.PerformClick));
        }

        public static string Texts(Control c) { return string.Join("\n", c.Controls.OfType<Control>().Select(x => x.Text)); }

        public static int Port() { return Interlocked.Increment(ref port); }

        /// <summary>
        /// A relay on a fresh loopback port with one customer, "acme", whose admin is "admin".
        /// </summary>
        public static Relay Relay(out string url, int seats = 3, string plan = "1m")
        {
            url = "http://localhost:" + Port() + "/";
            Relay relay = new Relay(Path.GetTempFileName() + ".json");
            relay.Provision("acme", "admin", Password, seats, plan);
            relay.Start(url);
            return relay;
        }

        /// <summary>
        /// Signs in over HTTP as the login form does.
        /// </summary>
        public static async Task<Api> SignIn(string url, string path = "login")
        {
            Api api = new Api(url);
            api.Token = (await api.Call<Reply>(path, new { customer = "acme", user = "admin", password = Password })).token;
            return api;
        }

        public const string Password = "Acme-Pass-1234";
    }

    /// <summary>
    /// Captures what the input stand-in prints: standard output points at a file meanwhile.
    /// </summary>
    internal sealed class Output : IDisposable
    {
        private readonly string file = Path.GetTempFileName();
        private readonly FileStream stream;
        private readonly int saved;

        public Output()
        {
            stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            saved = dup(1);
            dup2(stream.SafeFileHandle.DangerousGetHandle().ToInt32(), 1);
        }

        public string Text
        {
            get { using (StreamReader r = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return r.ReadToEnd(); }
        }

        public void Dispose() { dup2(saved, 1); stream.Dispose(); }

        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int to);
    }
}
