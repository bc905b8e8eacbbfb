/*
 * Runs a relay server for remote support with licences. Customers' licences and their salted,
 * password-hashed accounts are kept in a JSON file. Bearer tokens, sharing devices, viewer
 * sessions and rate-limit timestamps live only in memory. Each POST reaches Handle, which decodes
 * the body and calls Execute. Execute takes one lock, prunes stale state and dispatches on the URL
 * path. An agent registers a device and receives a code; a viewer opens a session with that code.
 * The agent approves the session and uploads frames, the viewer reads frames and queues input, and
 * the agent drains that input on its next poll.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Net; using System.Security.Cryptography; using System.Text; using System.Threading.Tasks;
namespace UzakDestek {
    internal sealed class Relay : IDisposable {
        /// <summary>
        /// The gate guards every dictionary and db. The clock comes from utcNow so tests can inject
        /// the time that every expiry check reads through Now.
        /// </summary>
        readonly object gate=new object(); readonly string file; readonly Func<DateTime> utcNow; DateTime Now{get{return utcNow();}} Database db; HttpListener listener;
        readonly Dictionary<string,Access> tokens=new Dictionary<string,Access>();
        readonly Dictionary<string,Device> devices=new Dictionary<string,Device>();
        readonly Dictionary<string,Session> sessions=new Dictionary<string,Session>();
        /// <summary>
        /// Each key holds the timestamps of counted attempts. The keys are "guest:"+address for
        /// guest logins, the bare address for failed logins, and "lookup:"+address for wrong
        /// connection codes.
        /// </summary>
        readonly Dictionary<string,List<DateTime>> failures=new Dictionary<string,List<DateTime>>();
        /// <summary>
        /// A missing file starts an empty database, and the file is not created until the first
        /// Save.
        /// </summary>
        public Relay(string file,Func<DateTime> utcNow=null){this.file=file;this.utcNow=utcNow??(()=>DateTime.UtcNow);db=File.Exists(file)?Json.Decode<Database>(File.ReadAllText(file)):new Database();}
        /// <summary>
        /// Parses the round-trip string that Provision and Renew write. A null licence or an
        /// unparsable date yields DateTime.MinValue, which every caller treats as already expired.
        /// </summary>
        static DateTime Expiry(License l){DateTime d;return l!=null&&DateTime.TryParse(l.expiresUtc,null,System.Globalization.DateTimeStyles.RoundtripKind,out d)?d.ToUniversalTime():DateTime.MinValue;}
        /// <summary>
        /// AddMonths clamps the day to the end of the month, so a "1m" plan started on 31 January
        /// ends on 28 or 29 February. An unknown plan throws before any state changes.
        /// </summary>
        static DateTime EndDate(DateTime start,string plan){switch(plan){case "demo":return start.AddDays(3);case "1m":return start.AddMonths(1);case "6m":return start.AddMonths(6);case "12m":return start.AddYears(1);default:throw new Exception("Geçersiz lisans planı.");}}
        License LicenseOf(Account account){return db.licenses.FirstOrDefault(l=>l.customer==account.customer);}
        /// <summary>
        /// A guest is never licensed. An account whose customer has no licence row gets MinValue
        /// from Expiry and so also counts as unlicensed.
        /// </summary>
        bool Licensed(Account account){return !account.guest&&Expiry(LicenseOf(account))>Now;}
        /// <summary>
        /// A licence is flagged as expired as soon as its expiry is at or before the current time.
        /// </summary>
        public string[] LicenseSummary(){lock(gate)return db.licenses.Select(l=>l.customer+" · "+l.plan+" · "+l.seats+" hesap · "+Expiry(l).ToString("dd.MM.yyyy HH:mm")+" UTC"+(Expiry(l)<=Now?" · SÜRESİ DOLDU":"")).ToArray();}
        /// <summary>
        /// Encodes 32 random bytes as base64 with '/' and '+' replaced and the padding stripped,
        /// giving a 43-character URL-safe string.
        /// </summary>
        static string RandomId(){byte[] b=new byte[32]; using(var r=RandomNumberGenerator.Create())r.GetBytes(b);return Convert.ToBase64String(b).Replace('/','_').Replace('+','-').TrimEnd('=');}
        /// <summary>
        /// PBKDF2 with SHA-256 and 210000 iterations turns the base64 salt and the password into a
        /// 32-byte key, returned as base64.
        /// </summary>
        static string Hash(string password,string salt){using(var k=new Rfc2898DeriveBytes(password,Convert.FromBase64String(salt),210000,HashAlgorithmName.SHA256))return Convert.ToBase64String(k.GetBytes(32));}
        /// <summary>
        /// Keeps going to the end of the shorter string without stopping early. The length
        /// difference is folded into d, so strings of different lengths never compare equal.
        /// </summary>
        static bool Equal(string a,string b){int d=a.Length^b.Length;for(int i=0;i<Math.Min(a.Length,b.Length);i++)d|=a[i]^b[i];return d==0;}
        /// <summary>
        /// The trimmed, lowercased form is both validated and returned. Callers store and compare
        /// only this form, so "Alice " and "alice" are the same name.
        /// </summary>
        static string Name(string s){s=s.Trim().ToLowerInvariant();if(s.Length<2||s.Length>64||s.Any(c=>!char.IsLetterOrDigit(c)&&c!='-'&&c!='_'&&c!='.'))throw new Exception("Ad 2–64 harf, rakam, nokta, tire veya alt çizgi içermeli.");return s;}
        /// <summary>
        /// The password length is checked before the salt is made. The user name goes through Name,
        /// but the customer is stored as the caller passes it.
        /// </summary>
        static Account NewAccount(string customer,string user,string password,bool admin){if(password.Length<12||password.Length>128)throw new Exception("Parola 12–128 karakter olmalıdır.");byte[] s=new byte[16];using(var r=RandomNumberGenerator.Create())r.GetBytes(s);var a=new Account{customer=customer,user=Name(user),salt=Convert.ToBase64String(s),admin=admin};a.hash=Hash(password,a.salt);return a;}
        /// <summary>
        /// Save writes a .tmp file and then replaces or moves it over the real file, so the old
        /// file is not overwritten in place. Provision normalises the customer, limits seats to
        /// 1–10000, rejects a duplicate customer and sets expiry to EndDate(Now, plan). If Save
        /// throws, the new account and licence rows are removed before the error is rethrown.
        /// </summary>
        void Save(){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));File.WriteAllText(file+".tmp",Json.Encode(db),Encoding.UTF8);if(File.Exists(file))File.Replace(file+".tmp",file,null);else File.Move(file+".tmp",file);}        public void Provision(string customer,string user,string password,int seats,string plan="1m"){lock(gate){customer=Name(customer);if(seats<1||seats>10000)throw new Exception("Lisans sınırı 1–10000 olmalı.");if(db.licenses.Any(l=>l.customer==customer))throw new Exception("Müşteri zaten var.");var admin=NewAccount(customer,user,password,true);db.licenses.Add(new License{customer=customer,seats=seats,plan=plan,expiresUtc=EndDate(Now,plan).ToString("O")});db.accounts.Add(admin);try{Save();}catch{db.accounts.Remove(admin);db.licenses.RemoveAll(l=>l.customer==customer);throw;}}}
        /// <summary>
        /// Unexpired paid time carries over. A paid licence with 10 days left, renewed as "1m",
        /// ends one month after its old expiry. A demo, or any expired licence, counts from now.
        /// Seats may not drop below the existing accounts, and the old values are restored if Save
        /// fails.
        /// </summary>
        public void Renew(string customer,int seats,string plan){lock(gate){customer=Name(customer);if(plan=="demo")throw new Exception("Demo yalnız yeni müşteri oluşturulurken verilir.");var l=db.licenses.FirstOrDefault(x=>x.customer==customer);if(l==null)throw new Exception("Müşteri bulunamadı.");if(seats<db.accounts.Count(a=>a.customer==customer)||seats>10000)throw new Exception("Sınır mevcut hesap sayısından az veya 10000'den fazla olamaz.");var oldPlan=l.plan;var oldUntil=l.expiresUtc;var oldSeats=l.seats;DateTime current=l.plan!="demo"&&Expiry(l)>Now?Expiry(l):Now;DateTime until=EndDate(current,plan);l.plan=plan;l.seats=seats;l.expiresUtc=until.ToString("O");try{Save();}catch{l.plan=oldPlan;l.seats=oldSeats;l.expiresUtc=oldUntil;throw;}}}
        /// <summary>
        /// Only HTTPS or loopback HTTP prefixes are accepted. Each accepted context is handled on
        /// its own task without waiting. The accept loop ends when GetContextAsync throws, as it
        /// does once the listener is stopped.
        /// </summary>
        public void Start(string prefix){Uri u=new Uri(prefix);if(u.Scheme!="https"&&(u.Scheme!="http"||!u.IsLoopback))throw new Exception("Sunucu yalnız localhost HTTP veya HTTPS dinleyebilir.");listener=new HttpListener();listener.Prefixes.Add(prefix);listener.Start();Task.Run(async delegate{while(listener.IsListening){HttpListenerContext ctx;try{ctx=await listener.GetContextAsync();}catch{break;}Task.Run(()=>Handle(ctx));}});}
        /// <summary>
        /// An unknown length (-1) or more than 5,500,000 bytes is refused before reading. A missing
        /// or non-Bearer header becomes an empty token, which the token lookup rejects. Any
        /// exception becomes a 400 response, and IOException details are replaced with a generic
        /// message. The response is closed in every case.
        /// </summary>
        void Handle(HttpListenerContext c){try{if(c.Request.HttpMethod!="POST"){c.Response.StatusCode=405;Write(c,new{message="POST gerekli."});return;}if(c.Request.ContentLength64<0||c.Request.ContentLength64>5500000)throw new Exception("İstek boyutu geçersiz.");string body;using(var r=new StreamReader(c.Request.InputStream,Encoding.UTF8))body=r.ReadToEnd();var d=Json.Decode<Dictionary<string,object>>(body);string h=c.Request.Headers["Authorization"]??"";Write(c,Execute(c.Request.Url.AbsolutePath.Trim('/'),h.StartsWith("Bearer ")?h.Substring(7):"",d,c.Request.RemoteEndPoint.Address.ToString()));}catch(Exception ex){try{c.Response.StatusCode=400;Write(c,new{message=ex is IOException?"Veri kaydedilemedi.":ex.Message});}catch{}}finally{c.Response.Close();}}
        /// <summary>
        /// Sets Content-Length from the encoded bytes and no-store, so JSON replies are not cached.
        /// </summary>
        static void Write(HttpListenerContext c,object o){byte[] b=Encoding.UTF8.GetBytes(Json.Encode(o));c.Response.ContentType="application/json; charset=utf-8";c.Response.Headers["Cache-Control"]="no-store";c.Response.ContentLength64=b.Length;c.Response.OutputStream.Write(b,0,b.Length);}
        /// <summary>
        /// Order matters: expired tokens go first, then devices whose token is gone or silent for
        /// 30 seconds, then sessions that depend on either. That lets one pass cascade. A device
        /// with a pending request is not silent: its agent waits on the local user's prompt, who
        /// may take the request's whole minute. Failure entries older than 5 minutes are dropped,
        /// which makes every rate limit a sliding 5-minute window.
        /// </summary>
        void Cleanup(){DateTime now=Now;foreach(string t in tokens.Where(x=>x.Value.expires<now).Select(x=>x.Key).ToArray())tokens.Remove(t);foreach(string d in devices.Where(x=>now-x.Value.seen>TimeSpan.FromSeconds(30)&&!sessions.Values.Any(s=>s.device==x.Key&&s.state=="pending")||!tokens.ContainsKey(x.Value.token)).Select(x=>x.Key).ToArray())devices.Remove(d);foreach(string id in sessions.Where(x=>!(devices.ContainsKey(x.Value.device)&&tokens.ContainsKey(x.Value.viewer)&&now<x.Value.deadline&&now-x.Value.seen<=TimeSpan.FromSeconds(30))||(x.Value.state=="pending"&&now-x.Value.created>TimeSpan.FromMinutes(1))).Select(x=>x.Key).ToArray())sessions.Remove(id);foreach(string key in failures.Keys.ToArray()){failures[key].RemoveAll(t=>now-t>TimeSpan.FromMinutes(5));if(failures[key].Count==0)failures.Remove(key);}}
        /// <summary>
        /// Every request runs under the gate after Cleanup, so no route sees expired tokens,
        /// devices or sessions. A guest login is limited to 30 per address in five minutes and
        /// 10000 live tokens. Its account exists only inside the token, with a unique "guest-"
        /// customer. A normal login counts only failures, 10 per address. A password over 128
        /// characters fails without hashing. The reply's plan falls back to "free" when the licence
        /// has lapsed. Every other route needs a live token.
        /// </summary>
        public object Execute(string path,string token,Dictionary<string,object> d,string remote="local-test"){lock(gate){Cleanup();Access a;if(path=="guest"){string limit="guest:"+remote;if(!failures.ContainsKey(limit))failures[limit]=new List<DateTime>();if(failures[limit].Count>=30||tokens.Count>=10000)throw new Exception("Misafir oturum sınırı. Birkaç dakika sonra tekrar deneyin.");failures[limit].Add(Now);string id=RandomId();Account g=new Account{customer="guest-"+id,user="Misafir "+id.Substring(0,5),guest=true};tokens[id]=new Access{account=g,expires=Now.AddHours(8)};return new Reply{token=id,role="guest",customer="Lisanssız",user=g.user,plan="free"};}if(path=="login"){string customer=Json.S(d,"customer").ToLowerInvariant().Trim(),user=Json.S(d,"user").ToLowerInvariant().Trim(),pass=Json.S(d,"password");string limit=remote;if(!failures.ContainsKey(limit))failures[limit]=new List<DateTime>();if(failures[limit].Count>=10)throw new Exception("Çok fazla giriş denemesi. 5 dakika bekleyin.");Account x=db.accounts.FirstOrDefault(y=>y.customer==customer&&y.user==user);if(pass.Length>128||x==null||!Equal(x.hash,Hash(pass,x.salt))){failures[limit].Add(Now);throw new Exception("Müşteri, kullanıcı veya parola yanlış.");}string tok=RandomId();tokens[tok]=new Access{account=x,expires=Now.AddHours(8)};License license=LicenseOf(x);return new Reply{token=tok,role=x.admin?"admin":"user",customer=customer,user=user,plan=Licensed(x)?license.plan:"free",expiresUtc=license.expiresUtc};}if(!tokens.TryGetValue(token,out a))throw new Exception("Oturum geçersiz. Yeniden giriş yapın.");Account me=a.account;
            // Running Cleanup again in the same call removes the devices registered under this
            // token and the sessions tied to them or viewed by it.
            if(path=="logout"){tokens.Remove(token);Cleanup();return new Reply();}
            // Single throws if the admin's customer has no licence row or has more than one.
            if(path=="users"||path=="users/add"){if(!me.admin)throw new Exception("Yalnız müşteri yöneticisi kullanıcı yönetebilir.");License l=db.licenses.Single(x=>x.customer==me.customer);
                // Adding a user needs a live licence and a free seat. The duplicate check runs on
                // the name after NewAccount has normalised it. The account is removed again if
                // Save fails, and both routes return the current user list.
                if(path=="users/add"){if(!Licensed(me))throw new Exception("Lisans süresi doldu. Yeni kullanıcı için lisansı yenileyin.");if(db.accounts.Count(x=>x.customer==me.customer)>=l.seats)throw new Exception("Lisans kullanıcı sınırına ulaşıldı.");var account=NewAccount(me.customer,Json.S(d,"user"),Json.S(d,"password"),false);if(db.accounts.Any(x=>x.customer==me.customer&&x.user==account.user))throw new Exception("Kullanıcı adı zaten var.");db.accounts.Add(account);try{Save();}catch{db.accounts.Remove(account);throw;}}string[] names=db.accounts.Where(x=>x.customer==me.customer).Select(x=>x.user+(x.admin?" (yönetici)":"")).ToArray();return new Reply{seats=l.seats,used=names.Length,users=names,plan=Licensed(me)?l.plan:"free",expiresUtc=l.expiresUtc};}
            // A token owns at most one device, and its old one is removed even when the new name
            // is then refused. The code is 8 random bytes modulo 10^10, zero-padded to 10 digits.
            // For example, 42 becomes "0000000042". It is redrawn until no live device uses it.
            if(path=="devices/register"){foreach(Device x in devices.Values.Where(x=>x.token==token).ToArray())devices.Remove(x.id);string name=Json.S(d,"name");if(name.Length<1||name.Length>100)throw new Exception("Bilgisayar adı geçersiz.");string code;do{byte[] b=new byte[8];using(var r=RandomNumberGenerator.Create())r.GetBytes(b);code=(BitConverter.ToUInt64(b,0)%10000000000UL).ToString("D10");}while(devices.Values.Any(x=>x.code==code));Device dev=new Device{id=RandomId(),name=name,owner=me,token=token,seen=Now,code=code};devices.Add(dev.id,dev);return new Reply{id=dev.id,code=dev.code};}
            // Each guest has its own customer value, so a guest lists only its own device.
            if(path=="devices")return new Reply{devices=devices.Values.Where(x=>x.owner.customer==me.customer).Select(x=>new DeviceInfo{id=x.id,name=x.name}).ToArray()};
            // A code reaches another customer's device only when either side is a guest. Wrong
            // codes count against the lookup limit. Without a code, the device id must belong to
            // the same customer. A device may have only one session, pending or active, and a new
            // session waits for the agent's approval.
            if(path=="sessions/request"){string code=Json.S(d,"code").Replace(" ","").Trim();Device target;if(code!=""){string limit="lookup:"+remote;if(!failures.ContainsKey(limit))failures[limit]=new List<DateTime>();if(failures[limit].Count>=10)throw new Exception("Çok fazla yanlış bağlantı kodu. 5 dakika bekleyin.");target=devices.Values.FirstOrDefault(x=>x.code==code);if(target==null||(!me.guest&&!target.owner.guest&&target.owner.customer!=me.customer)){failures[limit].Add(Now);throw new Exception("Bağlantı kodu bulunamadı veya erişim yok.");}}else if(!devices.TryGetValue(Json.S(d,"device"),out target)||target.owner.customer!=me.customer)throw new Exception("Bilgisayar bulunamadı.");if(target.token==token)throw new Exception("Kendi paylaşım oturumunuza bağlanamazsınız.");if(sessions.Values.Any(x=>x.device==target.id))throw new Exception("Bu bilgisayarda başka bir bağlantı veya onay isteği var.");Session s=new Session{id=RandomId(),device=target.id,viewer=token,seen=Now,created=Now};sessions.Add(s.id,s);return new Reply{id=s.id,state=s.state};}
            // Agent calls must come from the token that registered the device.
            if(path.StartsWith("agent/")){Device dev;if(!devices.TryGetValue(Json.S(d,"device"),out dev)||dev.token!=token)throw new Exception("Paylaşım kaydı kapandı. Durdurup yeniden başlatın.");
                // Updating seen keeps the device alive through Cleanup's 30-second rule. On stop,
                // the following Cleanup also drops the device's session.
                dev.seen=Now;if(path=="agent/stop"){devices.Remove(dev.id);Cleanup();return new Reply();}
                // sessions/request allows only one session per device, so FirstOrDefault finds at
                // most one.
                Session s=sessions.Values.FirstOrDefault(x=>x.device==dev.id);
                // Polling hands the queued input to the agent and empties the queue. The viewer
                // lookup relies on Cleanup having removed sessions whose viewer token is gone.
                if(path=="agent/poll"){if(s==null)return new Reply{state="idle"};InputEvent[] events=s.events.ToArray();s.events.Clear();return new Reply{id=s.id,state=s.state,requester=tokens[s.viewer].account.user,events=events};}
                // Every remaining agent call must name the current session, so a reply to an older
                // request fails.
                if(s==null||s.id!=Json.S(d,"session"))throw new Exception("Bağlantı sona erdi.");
                // A licensed viewer may stay until the licence expires, while any other viewer
                // gets 60 seconds. Cleanup ends the session once that deadline passes.
                if(path=="agent/approve"){if(s.state!="pending")throw new Exception("İstek artık beklemiyor.");Account customer=tokens[s.viewer].account;s.deadline=Licensed(customer)?Expiry(LicenseOf(customer)):Now.AddSeconds(60);s.state="active";return new Reply();}
                // The viewer's next sessions/ call then fails with "connection ended".
                if(path=="agent/reject"){sessions.Remove(s.id);return new Reply();}
                // The version rises only when the image string changes, so viewers sending the
                // same "since" receive no image.
                if(path=="agent/frame"){if(s.state!="active")throw new Exception("Yerel kullanıcı onayı gerekli.");string image=Json.S(d,"img");if(image.Length>5000000)throw new Exception("Görüntü çok büyük.");if(s.image!=image){s.image=image;s.frameVersion++;}return new Reply{frameVersion=s.frameVersion};}
            }
            // Only the viewer's own token may use the session, and each call refreshes seen for
            // the 30-second idle rule.
            if(path.StartsWith("sessions/")){Session s;if(!sessions.TryGetValue(Json.S(d,"session"),out s)||s.viewer!=token)throw new Exception("Bağlantı sona erdi veya erişim yok.");s.seen=Now;
                if(path=="sessions/close"){sessions.Remove(s.id);return new Reply();}
                // The image is left out when the client's "since" already equals the current
                // version. Remaining time is rounded up to whole seconds and clamped to int range.
                // It is 0 while pending.
                if(path=="sessions/frame")return new Reply{state=s.state,frameVersion=s.frameVersion,inputBatch=true,image=s.frameVersion==Json.N(d,"since")?null:s.image,remainingSeconds=s.state=="active"?(int)Math.Min(int.MaxValue,Math.Ceiling((s.deadline-Now).TotalSeconds)):0};
                // Input arrives either as an "events" array, re-encoded into typed events, or as
                // one event built from the flat fields. A batch may hold 1 to 16 events, and the
                // queue holds at most 100. With 95 queued, a batch of 6 is refused. Every event is
                // validated before any is queued, so a bad batch leaves the queue unchanged.
                if(path=="sessions/input"){if(s.state!="active")throw new Exception("Yerel kullanıcı onayı gerekli.");InputEvent[] batch=d.ContainsKey("events")?Json.Decode<InputEvent[]>(Json.Encode(d["events"])):new[]{new InputEvent{kind=Json.S(d,"kind"),x=Json.N(d,"x"),y=Json.N(d,"y"),key=Json.N(d,"key")}};if(batch==null||batch.Length<1||batch.Length>16)throw new Exception("Girdi paketi geçersiz.");if(s.events.Count+batch.Length>100)throw new Exception("Girdi kuyruğu dolu.");foreach(InputEvent e in batch){if(e==null||(e.kind!="click"&&e.kind!="right"&&e.kind!="key"))throw new Exception("Desteklenmeyen girdi.");if(e.x<0||e.x>10000||e.y<0||e.y>10000||e.key<0||e.key>255)throw new Exception("Girdi sınır dışında.");}foreach(InputEvent e in batch)s.events.Enqueue(e);return new Reply();}
            }
            // Unknown agent/ and sessions/ subpaths fall through to here as well.
            throw new Exception("İşlem bulunamadı.");
        }
        }
        /// <summary>
        /// Stopping the listener clears IsListening and fails the pending accept, which ends the
        /// loop started in Start.
        /// </summary>
        public void Dispose(){if(listener!=null){listener.Stop();listener.Close();}}
    }
    /// <summary>
    /// Save serialises the whole object, and the constructor reads it back.
    /// </summary>
    internal sealed class Database{public List<License> licenses=new List<License>();public List<Account> accounts=new List<Account>();}
    /// <summary>
    /// Provision allows one licence per customer. expiresUtc holds a round-trip ("O") timestamp
    /// string.
    /// </summary>
    internal sealed class License{public string customer,plan,expiresUtc;public int seats;}
    /// <summary>
    /// salt and hash are base64. Guest accounts are never added to the database and carry no hash.
    /// </summary>
    internal sealed class Account{public string customer,user,salt,hash;public bool admin,guest;}
    /// <summary>
    /// A token entry expires eight hours after guest login or normal login.
    /// </summary>
    internal sealed class Access{public Account account;public DateTime expires;}
    /// <summary>
    /// token is the bearer token of the agent that registered the device, and seen is refreshed on
    /// each agent call.
    /// </summary>
    internal sealed class Device{public string id,name,token,code;public Account owner;public DateTime seen;}
    /// <summary>
    /// A new session is pending, and its deadline stays open until agent/approve sets it.
    /// </summary>
    internal sealed class Session{public string id,device,viewer,state="pending",image;public DateTime seen,created,deadline=DateTime.MaxValue;public int frameVersion;public readonly Queue<InputEvent> events=new Queue<InputEvent>();}
}
