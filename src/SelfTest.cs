/*
 * Runs an end-to-end regression suite against a Relay whose state lives in a throwaway file in the
 * chosen folder. The suite drives the relay both in-process through Execute and over local HTTP
 * through Api. Each Check or Denied either logs a PASS line or throws, so the first failure ends
 * the run, is logged with its stack trace and sets the exit code to 1. Three Relay instances open
 * the same file in turn, so each later stage sees what earlier ones persisted. The last instance
 * uses an injected clock to step through licence and free-session deadlines.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UzakDestek
{
    // Automated regression checks. Produces test-results.txt and login-preview.png in the selected folder.
    internal static class SelfTest
    {
        /// <summary>
        /// Encodes the anonymous request object to JSON and decodes it into a string-keyed
        /// dictionary, so Execute receives JSON-decoded values rather than anonymous-type members.
        /// </summary>
        private static Dictionary<string, object> Data(object value)
        {
            return Json.Decode<Dictionary<string, object>>(Json.Encode(value));
        }

        /// <summary>
        /// Calls the relay in-process with an empty token by default and an empty object when no
        /// body is given. The result is cast to Reply, so a result of any other type also throws.
        /// </summary>
        internal static Reply Call(Relay r, string path, string token = "", object value = null)
        {
            return (Reply)r.Execute(path, token, Data(value ?? new { }), "local-test");
        }

        /// <summary>
        /// Any exception type from the action counts as a denial; an action that completes normally
        /// throws a FAIL exception that aborts the whole run.
        /// </summary>
        private static void Denied(Action action, string label, List<string> log)
        {
            bool denied = false;
            try { action(); } catch { denied = true; }
            if (!denied) throw new Exception("FAIL: " + label);
            log.Add("PASS: " + label);
        }

        private static void Check(bool ok, string label, List<string> log)
        {
            if (!ok) throw new Exception("FAIL: " + label);
            log.Add("PASS: " + label);
        }

        public static void Run(string folder)
        {
            Directory.CreateDirectory(folder);
            List<string> log = new List<string>();
            // A fresh GUID name keeps each run from loading or overwriting an existing state file;
            // the finally block removes it.
            string file = Path.Combine(folder, Guid.NewGuid().ToString() + ".json");
            try
            {
                using (Relay r = new Relay(file))
                {
                    // Two tenants share the same admin name and password but have 3 and 2 seats,
                    // so isolation checks cannot pass merely because credentials differ.
                    r.Provision("alpha", "admin", "Example-Pass-123!", 3, "1m");
                    r.Provision("beta", "admin", "Example-Pass-123!", 2, "1m");
                    r.Start("http://localhost:18787/");
                    Api api = new Api("http://localhost:18787/");
                    Reply login = api.Call<Reply>("login", new { customer = "alpha", user = "admin",
                        password = "Example-Pass-123!" }).GetAwaiter().GetResult();
                    // The token from the HTTP login authorises later HTTP calls; a seat count of 3
                    // confirms the request reached alpha's data.
                    api.Token = login.token;
                    Check(api.Call<Reply>("users").GetAwaiter().GetResult().seats == 3, "HTTP login and authenticated API round-trip", log);
                    api.Call<Reply>("logout").GetAwaiter().GetResult();

                    string alphaAdmin = Call(r, "login", "", new { customer = "alpha", user = "admin",
                        password = "Example-Pass-123!" }).token;
                    string betaAdmin = Call(r, "login", "", new { customer = "beta", user = "admin",
                        password = "Example-Pass-123!" }).token;
                    Denied(() => Call(r, "login", "", new { customer = "alpha", user = "admin", password = "wrong" }),
                        "Wrong password denied", log);
                    Call(r, "users/add", alphaAdmin, new { user = "staff", password = "Example-Staff-123!" });
                    // With 3 seats, and admin plus staff already using 2, exactly one of the four
                    // parallel adds may succeed and usage must end at 3. Failed adds are swallowed
                    // and only show up in the count.
                    int successes = 0;
                    System.Threading.Tasks.Parallel.For(0, 4, i =>
                    {
                        try
                        {
                            Call(r, "users/add", alphaAdmin, new { user = "parallel" + i,
                                password = "Example-Staff-123!" });
                            // Interlocked is needed because the four bodies may run on different
                            // threads.
                            System.Threading.Interlocked.Increment(ref successes);
                        }
                        catch { }
                    });
                    Check(successes == 1 && Call(r, "users", alphaAdmin).used == 3,
                        "Concurrent account creation cannot exceed license", log);
                    string staff = Call(r, "login", "", new { customer = "alpha", user = "staff",
                        password = "Example-Staff-123!" }).token;
                    Denied(() => Call(r, "users/add", staff, new { user = "illegal",
                        password = "Example-Staff-123!" }), "Non-admin cannot create accounts", log);
                    // The device belongs to alpha through the staff token that registered it;
                    // beta's admin must neither list it nor open a session on it.
                    string deviceA = Call(r, "devices/register", staff, new { name = "PC-1" }).id;
                    Check(Call(r, "devices", betaAdmin).devices.Length == 0, "Tenant devices isolated", log);
                    Denied(() => Call(r, "sessions/request", betaAdmin, new { device = deviceA }),
                        "Cross-tenant connection denied", log);

                    // Requesting a session grants nothing yet: input, frame upload and approval by
                    // another tenant are all refused until the device side approves.
                    string session = Call(r, "sessions/request", alphaAdmin, new { device = deviceA }).id;
                    Denied(() => Call(r, "sessions/input", alphaAdmin, new { session, kind = "key", key = 65 }),
                        "Input before consent denied", log);
                    Denied(() => Call(r, "agent/frame", staff, new { device = deviceA, session, img = "test" }),
                        "Screen upload before consent denied", log);
                    Denied(() => Call(r, "agent/approve", betaAdmin, new { device = deviceA, session }),
                        "Foreign token cannot approve connection", log);
                    // Approval comes through the token that registered the device; after it, the
                    // uploaded image is readable by the requesting admin only.
                    Call(r, "agent/approve", staff, new { device = deviceA, session });
                    Call(r, "agent/frame", staff, new { device = deviceA, session, img = "test-image" });
                    Reply frame = Call(r, "sessions/frame", alphaAdmin, new { session });
                    Check(frame.image == "test-image", "Approved screen relay", log);
                    Denied(() => Call(r, "sessions/frame", betaAdmin, new { session }), "Foreign token cannot read screen", log);
                    // A click at the screen's centre (5000 on the 0-10000 scale); the check is
                    // only that one event gets queued.
                    Call(r, "sessions/input", alphaAdmin, new { session, kind = "click", x = 5000, y = 5000 });
                    // The first poll drains the one queued click, so the second poll must return
                    // an empty array.
                    Reply polled = Call(r, "agent/poll", staff, new { device = deviceA });
                    Check(polled.events.Length == 1, "Approved input relay", log);
                    Check(Call(r, "agent/poll", staff, new { device = deviceA }).events.Length == 0,
                        "Input dequeued exactly once", log);

                    Reply versioned = Call(r, "sessions/frame", alphaAdmin, new { session });
                    Check(versioned.frameVersion > 0 && versioned.inputBatch,
                        "Frame versions and batched input negotiated", log);
                    // Passing since equal to the current version asks only for changes; with none,
                    // the reply omits the image but still reports the session as active.
                    Reply unchanged = Call(r, "sessions/frame", alphaAdmin,
                        new { session, since = versioned.frameVersion });
                    Check(unchanged.image == null && unchanged.state == "active",
                        "Unchanged frame does not resend image payload", log);
                    // Re-uploading identical image text must leave the version unchanged, while
                    // different text raises it and is returned to a poll made with the old
                    // version.
                    Call(r, "agent/frame", staff, new { device = deviceA, session, img = "test-image" });
                    Check(Call(r, "sessions/frame", alphaAdmin, new { session }).frameVersion
                        == versioned.frameVersion, "Duplicate upload does not create another frame version", log);
                    Call(r, "agent/frame", staff, new { device = deviceA, session, img = "changed-image" });
                    Reply changed = Call(r, "sessions/frame", alphaAdmin,
                        new { session, since = versioned.frameVersion });
                    Check(changed.image == "changed-image" && changed.frameVersion > versioned.frameVersion,
                        "New frame delivered after a versioned poll", log);
                    // Even with a since value, another tenant still cannot read the session.
                    Denied(() => Call(r, "sessions/frame", betaAdmin, new { session, since = 1 }),
                        "Versioned frame still enforces session ownership", log);

                    // Two keys around a click check that mixed event kinds keep their submitted
                    // order through the queue.
                    InputEvent[] batch = {
                        new InputEvent { kind = "key", key = 65 },
                        new InputEvent { kind = "click", x = 2000, y = 3000 },
                        new InputEvent { kind = "key", key = 66 } };
                    Call(r, "sessions/input", alphaAdmin, new { session, events = batch });
                    InputEvent[] orderedBatch = Call(r, "agent/poll", staff, new { device = deviceA }).events;
                    Check(orderedBatch.Length == 3 && orderedBatch[0].key == 65
                        && orderedBatch[1].kind == "click" && orderedBatch[2].key == 66,
                        "Batched input preserves key and click order", log);
                    // A batch whose second event has an unknown kind is refused as a whole, and
                    // the empty poll after it shows the valid first event was not queued either.
                    Denied(() => Call(r, "sessions/input", alphaAdmin, new { session,
                        events = new[] { batch[0], new InputEvent { kind = "invalid" } } }),
                        "Invalid input batch rejected", log);
                    Check(Call(r, "agent/poll", staff, new { device = deviceA }).events.Length == 0,
                        "Invalid batch cannot apply a partial command sequence", log);
                    // Seventeen copies of one key event, against the three-event batch accepted
                    // above, must be refused as too large.
                    Denied(() => Call(r, "sessions/input", alphaAdmin, new { session,
                        events = new[] { batch[0], batch[0], batch[0], batch[0], batch[0], batch[0], batch[0],
                            batch[0], batch[0], batch[0], batch[0], batch[0], batch[0], batch[0], batch[0],
                            batch[0], batch[0] } }), "Oversized input batch rejected", log);

                    // Tokens from direct Execute calls are reused over HTTP, since both paths
                    // reach the same running relay.
                    Api alphaApi = new Api("http://localhost:18787/") { Token = alphaAdmin };
                    Api staffApi = new Api("http://localhost:18787/") { Token = staff };
                    // A synthetic 1920x1080 image of 24 striped text rows, each 45 pixels high,
                    // fills the height exactly, so the test never captures the real screen.
                    using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(1920, 1080))
                    {
                        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                        using (System.Drawing.Font font = new System.Drawing.Font("Segoe UI", 18))
                        {
                            g.Clear(System.Drawing.Color.White);
                            for (int i = 0; i < 24; i++)
                            {
                                g.FillRectangle(i % 2 == 0 ? System.Drawing.Brushes.AliceBlue
                                    : System.Drawing.Brushes.LightGray, 0, i * 45, 1920, 45);
                                g.DrawString("QuaraTix 0123456789 - synthetic desktop, row " + i,
                                    font, System.Drawing.Brushes.Navy, 20, i * 45);
                            }
                        }
                        // The same source is encoded two ways: 1600 px at quality 55 as the
                        // reference and 1280 px at quality 50 as the smaller variant, then
                        // compared by base64 length.
                        string original = FrameCodec.Encode(bitmap, 1600, 55);
                        string optimized = FrameCodec.Encode(bitmap, 1280, 50);
                        // Decoding the base64 back into an image checks that the height follows
                        // the width: 1080 * 1280 / 1920 = 720.
                        using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(optimized)))
                        using (System.Drawing.Image decoded = System.Drawing.Image.FromStream(ms))
                            Check(decoded.Width == 1280 && decoded.Height == 720,
                                "Optimized frame preserves primary-screen aspect ratio", log);
                        Check(optimized.Length < original.Length, "Synthetic desktop frame payload reduced", log);
                        // The agent uploads the smaller frame over HTTP, and the operator reads it
                        // back to learn its version for the versioned poll.
                        staffApi.Call<Reply>("agent/frame", new { device = deviceA, session, img = optimized })
                            .GetAwaiter().GetResult();
                        Reply baseFrame = alphaApi.Call<Reply>("sessions/frame", new { session }).GetAwaiter().GetResult();
                        // Timing starts before the two concurrent requests and is read when the
                        // results file is written, so it also covers the agent poll in the check
                        // below.
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        // Both requests start before either is awaited. The frame poll passes the
                        // current version, so it should return no image, while the three-event
                        // batch is queued.
                        System.Threading.Tasks.Task<Reply> emptyPoll = alphaApi.Call<Reply>("sessions/frame",
                            new { session, since = baseFrame.frameVersion });
                        System.Threading.Tasks.Task<Reply> concurrentInput = alphaApi.Call<Reply>("sessions/input",
                            new { session, events = batch });
                        System.Threading.Tasks.Task.WhenAll(emptyPoll, concurrentInput).GetAwaiter().GetResult();
                        // The agent poll must see all three batched events, showing the concurrent
                        // frame poll neither blocked nor dropped the input.
                        Check(emptyPoll.Result.image == null
                            && staffApi.Call<Reply>("agent/poll", new { device = deviceA }).GetAwaiter().GetResult().events.Length == 3,
                            "Concurrent HTTP image poll and input batch complete", log);
                        // Records both encoded sizes, the JSON byte size of a full versus an
                        // unchanged frame reply, and the elapsed localhost time.
                        File.WriteAllLines(Path.Combine(folder, "performance-results.txt"), new[] {
                            "Synthetic 1920x1080 desktop; no real desktop was captured.",
                            "1600px / quality55 base64 chars: " + original.Length,
                            "1280px / quality50 base64 chars: " + optimized.Length,
                            "Full frame JSON bytes: " + System.Text.Encoding.UTF8.GetByteCount(Json.Encode(baseFrame)),
                            "Unchanged frame JSON bytes: " + System.Text.Encoding.UTF8.GetByteCount(Json.Encode(emptyPoll.Result)),
                            "Localhost concurrent image+input and host poll elapsed ms: " + sw.ElapsedMilliseconds,
                            "Local synthetic measurements, not an Internet latency benchmark." });
                    }

                    // The same staff user logs in again, and that second token registers a second
                    // device.
                    string staff2 = Call(r, "login", "", new { customer = "alpha", user = "staff",
                        password = "Example-Staff-123!" }).token;
                    string deviceB = Call(r, "devices/register", staff2, new { name = "PC-2" }).id;
                    string session2 = Call(r, "sessions/request", alphaAdmin, new { device = deviceB }).id;
                    // Opening a second session must leave the first one readable and active.
                    Check(session != session2 && Call(r, "sessions/frame", alphaAdmin,
                        new { session }).state == "active", "One user can connect to two distinct PCs", log);
                    // A host rejection removes the pending session, so the operator can no longer
                    // read it.
                    Call(r, "agent/reject", staff2, new { device = deviceB, session = session2 });
                    Denied(() => Call(r, "sessions/frame", alphaAdmin, new { session = session2 }),
                        "Rejected session removed", log);
                    // A stop from the agent side ends the first session; logging out then makes
                    // the admin token unusable.
                    Call(r, "agent/stop", staff, new { device = deviceA });
                    Denied(() => Call(r, "sessions/frame", alphaAdmin, new { session }), "Local stop invalidates session", log);
                    Call(r, "logout", alphaAdmin);
                    Denied(() => Call(r, "users", alphaAdmin), "Logout revokes token", log);
                }
                // Reopens the same file after the first relay was disposed; the three alpha
                // accounts must have been persisted.
                using (Relay reloaded = new Relay(file))
                {
                    string token = Call(reloaded, "login", "", new { customer = "alpha", user = "admin",
                        password = "Example-Pass-123!" }).token;
                    Check(Call(reloaded, "users", token).used == 3, "Accounts and seat limits survive restart", log);
                }

                // The lambda captures the variable, not its value, so each later assignment to
                // testClock moves the relay's notion of now without recreating it.
                DateTime testClock = new DateTime(2030, 1, 31, 12, 0, 0, DateTimeKind.Utc);
                using (Relay rented = new Relay(file, () => testClock))
                {
                    // Fixed reference point; the expected deadlines below are computed from it,
                    // not from testClock.
                    DateTime now = testClock;
                    rented.Provision("trial", "admin", "Example-Pass-123!", 2, "demo");
                    rented.Provision("monthly", "admin", "Example-Pass-123!", 2, "1m");
                    rented.Provision("halfyear", "admin", "Example-Pass-123!", 2, "6m");
                    rented.Provision("yearly", "admin", "Example-Pass-123!", 2, "12m");
                    Func<string, Reply> login = c => Call(rented, "login", "", new {
                        customer = c, user = "admin", password = "Example-Pass-123!" });
                    Check(DateTime.Parse(login("trial").expiresUtc).ToUniversalTime() == now.AddDays(3),
                        "Demo lasts exactly 3 days", log);
                    // The start instant is a month end, so AddMonths clamps to the last day of the
                    // shorter next month, and the relay must produce the same result.
                    Check(DateTime.Parse(login("monthly").expiresUtc).ToUniversalTime() == now.AddMonths(1),
                        "Monthly license handles month-end correctly", log);
                    Check(DateTime.Parse(login("halfyear").expiresUtc).ToUniversalTime() == now.AddMonths(6),
                        "Six-month license expiry", log);
                    Check(DateTime.Parse(login("yearly").expiresUtc).ToUniversalTime() == now.AddYears(1),
                        "Annual license expiry", log);
                    // Renewing before expiry adds six months to the existing expiry, not to the
                    // current time.
                    rented.Renew("monthly", 2, "6m");
                    Check(DateTime.Parse(login("monthly").expiresUtc).ToUniversalTime()
                        == now.AddMonths(1).AddMonths(6), "Early paid renewal preserves remaining time", log);
                    Denied(() => rented.Renew("trial", 2, "demo"), "Cannot renew into another demo", log);

                    // Guest tokens need no account; one guest acts as operator and the other as
                    // the host that registers a device.
                    string free = Call(rented, "guest").token;
                    string otherHost = Call(rented, "guest").token;
                    Denied(() => Call(rented, "users", free), "Guest has no account administration", log);
                    Reply freeDevice = Call(rented, "devices/register", otherHost, new { name = "GUEST-PC" });
                    // A guest device gets a 10-digit code, and the operator guest's device list
                    // stays empty even though another guest registered a device.
                    Check(freeDevice.code.Length == 10 && Call(rented, "devices", free).devices.Length == 0,
                        "Guests use private 10-digit codes and cannot browse other devices", log);
                    // Guests can reach a device only by its code; the device id alone is refused.
                    Denied(() => Call(rented, "sessions/request", free, new { device = freeDevice.id }),
                        "Guest cannot connect by another guest's device ID", log);
                    string freeSession = Call(rented, "sessions/request", free, new { code = freeDevice.code }).id;
                    Denied(() => Call(rented, "sessions/input", free, new { session = freeSession, kind = "key", key = 65 }),
                        "Guest input requires local consent", log);
                    Denied(() => Call(rented, "sessions/input", free, new { session = freeSession,
                        events = new[] { new InputEvent { kind = "key", key = 65 } } }),
                        "Batched guest input also requires consent", log);
                    // Approval starts the 60-second free timer, read here while the clock is still
                    // at the start.
                    Call(rented, "agent/approve", otherHost, new { device = freeDevice.id, session = freeSession });
                    Check(Call(rented, "sessions/frame", free, new { session = freeSession })
                        .remainingSeconds == 60, "Free timer starts at approval with 60 seconds", log);
                    // Activity at 29 s and 59 s must not push the deadline back. At 59 s one
                    // second remains, and at 60 s the frame poll, batched input and host poll all
                    // treat the session as over.
                    testClock = now.AddSeconds(29);
                    Call(rented, "agent/poll", otherHost, new { device = freeDevice.id });
                    Call(rented, "sessions/frame", free, new { session = freeSession });
                    testClock = now.AddSeconds(59);
                    Call(rented, "agent/poll", otherHost, new { device = freeDevice.id });
                    Check(Call(rented, "sessions/frame", free, new { session = freeSession })
                        .remainingSeconds == 1, "Polling does not extend the free deadline", log);
                    testClock = now.AddSeconds(60);
                    Denied(() => Call(rented, "sessions/frame", free, new { session = freeSession }),
                        "Free session ends at exactly 60 seconds", log);
                    Denied(() => Call(rented, "sessions/input", free, new { session = freeSession,
                        events = new[] { new InputEvent { kind = "key", key = 65 } } }),
                        "Batched input cannot bypass 60-second deadline", log);
                    Check(Call(rented, "agent/poll", otherHost, new { device = freeDevice.id }).state == "idle",
                        "Host stops receiving an expired free session", log);

                    // One second before the demo expires, the trial operator can still connect to
                    // a guest device, and the reply reports one second left, matching the licence
                    // expiry rather than a 60-second timer.
                    testClock = now.AddDays(3).AddSeconds(-1);
                    Reply trial = login("trial");
                    string licensedHost = Call(rented, "guest").token;
                    Reply hostDevice = Call(rented, "devices/register", licensedHost, new { name = "TRIAL-PC" });
                    string paidSession = Call(rented, "sessions/request", trial.token, new { code = hostDevice.code }).id;
                    Call(rented, "agent/approve", licensedHost, new { device = hostDevice.id, session = paidSession });
                    Check(Call(rented, "sessions/frame", trial.token, new { session = paidSession })
                        .remainingSeconds == 1, "Licensed operator can connect to guest until license expiry", log);
                    // At the exact expiry instant the running session ends, and login reports the
                    // free plan, which cannot add users.
                    testClock = now.AddDays(3);
                    Denied(() => Call(rented, "sessions/frame", trial.token, new { session = paidSession }),
                        "Active session stops at demo expiry", log);
                    Check(login("trial").plan == "free", "Expired license falls back to 60-second mode", log);
                    Denied(() => Call(rented, "users/add", trial.token,
                        new { user = "late", password = "Example-Staff-123!" }),
                        "Expired license cannot create users", log);
                    // Renewing an expired demo counts the month from the current clock, not from
                    // the old expiry.
                    rented.Renew("trial", 2, "1m");
                    Check(DateTime.Parse(login("trial").expiresUtc).ToUniversalTime() == testClock.AddMonths(1),
                        "Expired demo converts to paid plan from renewal time", log);
                }
                // The Api constructor is expected to throw for a non-local plain HTTP address, so
                // no request is ever sent.
                Denied(() => new Api("http://example.com/"), "Internet HTTP rejected", log);
                // This runs before the finally block deletes the file and searches its raw text
                // for the shared password prefix.
                Check(!File.ReadAllText(file).Contains("Example-Pass"), "Passwords not persisted in plaintext", log);

                using (LoginForm form = new LoginForm())
                {
                    // The form is shown invisibly, and DoEvents lets pending messages run, so
                    // DrawToBitmap renders a laid-out form for the preview image.
                    form.ShowInTaskbar = false; form.Opacity = 0; form.Show(); System.Windows.Forms.Application.DoEvents();
                    using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                    { form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0,0,bmp.Width,bmp.Height)); bmp.Save(Path.Combine(folder,"login-preview.png")); }
                    form.Close();
                }
                // This line is reached only if no check threw; otherwise the exception text,
                // including its FAIL label, is logged instead and the exit code becomes 1.
                log.Add("ALL TESTS PASSED");
            }
            catch (Exception ex) { log.Add(ex.ToString()); Environment.ExitCode = 1; }
            finally { if(File.Exists(file)) File.Delete(file); File.WriteAllLines(Path.Combine(folder,"test-results.txt"), log); }
        }
    }
}
