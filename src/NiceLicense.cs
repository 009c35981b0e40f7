using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

// Licenza "Nice Suite": server di licenza + file firmato HMAC + copia nel registro, data
// mai all'indietro. Durata di ogni programma: FINO A FINE MESE + 1 MESE (acquisti del 10
// e del 29/30 danno la stessa durata).
// Arrivo al limite -> finestra "scaduto" con pagina del programma, nuovo tentativo col
// server e inserimento codice. Il codice di licenza vale per UNA scelta di programma:
// NICE + prodotto + 8 caratteri + 6 di controllo.
internal static class NiceLicense {
    public const string Url = "https://licenze.example/nice-suite/license.php";
    private const string Secret = "NiceSuite.license.v1";
    private const string CodeSecret = "NiceSuite.code.v1";
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    // Giorni prima della scadenza da cui la verifica col server si fa all'avvio, in attesa
    // della risposta; prima di qui la verifica avviene in background.
    private const int ExpiringSoonDays = 5;

    public static string UrlOverride; // solo per prove da terminale
    public static string DirOverride;
    public static DateTime? TodayOverride;
    public static bool Silent; // non mostrare mai la finestra di scadenza
    private static DateTime Today { get { return TodayOverride ?? DateTime.Today; } }
    // cartella standard; solo per prove puo' variare
    private static string Dir { get { return DirOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NiceSuite"); } }
    // un file/campo per programma cosi non si sovrascrivono tra loro
    private static string FileFor(string app) { return Path.Combine(Dir, app + ".lic"); }
    private static string RegFor(string app) { return @"Software\NiceSuite\" + app; }

    /// <summary>
    /// Invariant culture and a fixed pattern, so the signed text and the file look the same on
    /// every locale; P parses exactly this form.
    /// </summary>
    private static string D(DateTime d) { return d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// Null becomes empty and fails, and surrounding spaces are trimmed before the exact-format
    /// parse.
    /// </summary>
    private static bool P(string s, out DateTime d) {
        return DateTime.TryParseExact((s ?? "").Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d);
    }
    // fine del mese di d, piu' un mese (stessa convenzione del sito)
    public static DateTime EndOfNextMonth(DateTime d) { var m = new DateTime(d.Year, d.Month, 1); m = m.AddMonths(2); return m.AddDays(-1); }
    private static string Hex(byte[] b) { var sb = new StringBuilder(); foreach (var x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }
    /// <summary>
    /// The key includes the app name, so a file copied from another program fails verification.
    /// Every stored field except sig is signed, so changing a field, its order or its date format
    /// invalidates existing files.
    /// </summary>
    private static string Sign(string app, State s) {
        // chiave per-app
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret + "|" + app))) {
            return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(D(s.Install) + "|" + D(s.Expires) + "|" + D(s.LastSeen) + "|" + s.Id + "|" + s.Code)));
        }
    }

    // ---------------------------------------------------------------- codici
    private static char ScopeOf(string app) {
        // Any other name gives '?', which NormalizeCode can never keep, so such an app accepts
        // only 'A' codes.
        switch (app) { case "design": return 'D'; case "photo": return 'P'; case "video": return 'V'; case "animator": return 'N'; case "3d": return 'T'; default: return '?'; }
    }
    private static string CodeMac(string body) {
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(CodeSecret))) {
            var m = h.ComputeHash(Encoding.UTF8.GetBytes(body));
            var sb = new StringBuilder();
            // Each of the first six hash bytes picks one alphabet character by remainder, giving a
            // six-character tag.
            for (int i = 0; i < 6; i++) sb.Append(Alphabet[m[i] % Alphabet.Length]);
            return sb.ToString();
        }
    }
    public static string NormalizeCode(string code) {
        var sb = new StringBuilder();
        // Drops dashes, spaces and other separators and ignores case, so "nice-a-..." and
        // "NICEA..." compare equal.
        foreach (var c in (code ?? "").ToUpperInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }
    public static string FormatCode(string norm) {
        // 4+1+4+4+6 = 19 characters, shown as NICE-X-XXXX-XXXX-XXXXXX; any other length comes back
        // ungrouped.
        if (norm.Length != 19) return norm;
        return norm.Substring(0, 4) + "-" + norm.Substring(4, 1) + "-" + norm.Substring(5, 4) + "-" + norm.Substring(9, 4) + "-" + norm.Substring(13);
    }
    public static bool CodeValidFor(string app, string code) {
        var n = NormalizeCode(code);
        // Layout: 0-3 "NICE", 4 scope, 5-12 body, 13-18 tag. Scope 'A' opens every program.
        if (n.Length != 19 || !n.StartsWith("NICE")) return false;
        char scope = n[4];
        if (scope != 'A' && scope != ScopeOf(app)) return false;
        foreach (var c in n.Substring(5, 8)) if (Alphabet.IndexOf(c) < 0) return false;
        // The tag covers scope and body together, so changing the scope letter needs a new tag.
        return CodeMac(n.Substring(4, 9)) == n.Substring(13);
    }
    // genera un codice
    public static string MakeCode(char scope) {
        var rnd = new byte[8];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(rnd);
        var body = new StringBuilder(); body.Append(scope);
        foreach (var b in rnd) body.Append(Alphabet[b % Alphabet.Length]);
        var afterNice = body.ToString();
        return FormatCode("NICE" + afterNice + CodeMac(afterNice));
    }

    private sealed class State {
        public DateTime Install, Expires, LastSeen;
        public string Id = "", Code = "";
        public bool Valid;
    }
    private static State Load(string app) {
        try {
            string f = FileFor(app); if (!File.Exists(f)) return null;
            var s = new State(); string sig = ""; bool ok = true;
            foreach (var raw in File.ReadAllLines(f)) {
                // Lines without '=' or with an empty key are skipped, unknown keys are ignored,
                // and a repeated key keeps its last value.
                var line = raw; int eq = line.IndexOf('='); if (eq < 1) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                // An unparseable date clears ok. A missing one keeps its default value and is
                // still checked through the signature.
                if (k == "install") ok &= P(v, out s.Install);
                else if (k == "expires") ok &= P(v, out s.Expires);
                else if (k == "lastseen") ok &= P(v, out s.LastSeen);
                else if (k == "id") s.Id = v.Trim();
                else if (k == "code") s.Code = v.Trim();
                else if (k == "sig") sig = v.Trim();
            }
            // A file that fails verification still returns a State, so Current can keep its Id and
            // install date; null means no file or a read error.
            s.Valid = ok && sig == Sign(app, s);
            return s;
        } catch { return null; }
    }
    /// <summary>
    /// Serializes writes only within this process.
    /// </summary>
    private static readonly object Gate = new object();
    private static void Save(string app, State s) {
        // scritture serializzate sullo stesso file (avvio e verifica in background possono
        // salvare insieme); nessun errore qui puo' arrivare alla UI.
        try {
            lock (Gate) {
                Directory.CreateDirectory(Dir);
                // Marked valid because it is signed just below; the flag is set even if the write
                // then fails.
                s.Valid = true;
                File.WriteAllText(FileFor(app),
                    "install=" + D(s.Install) + "\r\nexpires=" + D(s.Expires) + "\r\nlastseen=" + D(s.LastSeen) + "\r\nid=" + s.Id + "\r\ncode=" + s.Code + "\r\nsig=" + Sign(app, s) + "\r\n");
            }
        } catch { }
        // With a test folder the registry is never touched.
        if (DirOverride != null) return;
        // specchio nel registro
        try { using (var k = Registry.CurrentUser.CreateSubKey(RegFor(app))) {
            k.SetValue("Install", D(s.Install));
            // An empty code removes the mirrored value, so a revocation also clears it there; a
            // missing value is not an error.
            if (s.Code.Length > 0) k.SetValue("Code", s.Code); else k.DeleteValue("Code", false);
        } } catch { }
    }
    // se il file non c'e' recuperiamo la data di installazione dal registro,
    // altrimenti prende OGGI
    private static DateTime InstallFromRegistry(string app, DateTime fallback) {
        if (DirOverride != null) return fallback;
        try { using (var k = Registry.CurrentUser.OpenSubKey(RegFor(app))) { DateTime d;
            // A registry date later than the fallback is ignored.
            if (k != null && P(k.GetValue("Install") as string, out d) && d <= fallback) return d; } } catch { }
        return fallback;
    }
    private static string CodeFromRegistry(string app) {
        if (DirOverride != null) return "";
        try { using (var k = Registry.CurrentUser.OpenSubKey(RegFor(app))) { var c = k == null ? null : k.GetValue("Code") as string;
            // A mirrored code is reused only if it is valid for this program.
            if (!string.IsNullOrEmpty(c) && CodeValidFor(app, c)) return c; } } catch { }
        return "";
    }

    private sealed class Reply { public bool Ok, Revoked; public DateTime Expires; public string Message = ""; }
    private static Reply Fetch(string app, string id, string code, int timeoutMs) {
        try {
            // Changes the protocol setting for the whole process; failures are ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
            string ver = "0"; try { ver = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString(); } catch { }
            string url = (UrlOverride ?? Url) + "?app=" + Uri.EscapeDataString(app) + "&id=" + Uri.EscapeDataString(id) + "&v=" + Uri.EscapeDataString(ver) + (code.Length > 0 ? "&code=" + Uri.EscapeDataString(NormalizeCode(code)) : "");
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs; req.UserAgent = "NiceSuite/" + ver; req.Proxy = WebRequest.DefaultWebProxy;
            // Bypasses caches so an old reply cannot extend or revoke anything.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            string body; using (var resp = (HttpWebResponse)req.GetResponse()) using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) body = sr.ReadToEnd();
            string status = "", exp = "", msg = "";
            foreach (var raw in body.Split('\n')) { var line = raw.Trim(); int eq = line.IndexOf('='); if (eq < 1) continue;
                string k = line.Substring(0, eq).Trim(), v = line.Substring(eq + 1).Trim();
                if (k == "status") status = v; else if (k == "expires") exp = v; else if (k == "message") msg = v; }
            var r = new Reply { Message = msg };
            // Ok is set so callers save the already-passed expiry.
            if (status == "disabled") { r.Ok = true; r.Expires = Today.AddDays(-1); return r; }       // il programma non c'e' piu'
            // Uses the server's date when one is given, otherwise yesterday.
            if (status == "revoked") { r.Ok = true; r.Revoked = true; if (!P(exp, out r.Expires)) r.Expires = Today.AddDays(-1); return r; }
            DateTime d;
            // Any other status, or "ok" without a valid date, is treated like a network failure.
            if (status == "ok" && P(exp, out d)) { r.Ok = true; r.Expires = d; return r; }
        } catch { }   // rete assente: nessun blocco, si usa l'ultima data nota
        return null;
    }

    // accesso per UN programma: file firmato valido + codice valido per quel programma
    private static bool HasLicense(State st, string app) {
        return st != null && st.Valid && st.Code.Length > 0 && CodeValidFor(app, st.Code);
    }

    private static State Current(string app) {
        // No file: the install date comes from the registry, so deleting the file keeps the
        // earlier start. Installed on 10 or 29 March, both expire 30 April. A file that fails
        // verification gives a state already expired yesterday that is not saved here.
        var today = Today; var st = Load(app);
        if (st == null) { var inst = InstallFromRegistry(app, today); st = new State { Install = inst, Expires = EndOfNextMonth(inst), LastSeen = today, Id = Guid.NewGuid().ToString("N"), Code = CodeFromRegistry(app) }; Save(app, st); }
        else if (!st.Valid) { st = new State { Install = st.Install > today ? today : st.Install, Expires = today.AddDays(-1), LastSeen = today, Id = st.Id.Length > 0 ? st.Id : Guid.NewGuid().ToString("N"), Code = CodeFromRegistry(app) }; }
        return st;
    }
    // inserimento codice: versione rapida senza rete (la verifica col server la fa l'avvio
    // successivo). Il codice deve appartenere a QUESTO programma, altrimenti nessun effetto.
    public static bool Activate(string app, string code) {
        if (!CodeValidFor(app, code)) return false;
        // Only the code changes; the expiry is kept, and LastSeen never moves backwards.
        var st = Current(app); st.Code = FormatCode(NormalizeCode(code));
        st.LastSeen = Today > st.LastSeen ? Today : st.LastSeen; Save(app, st); return true;
    }

    // ---------------------------------------------------------------- finestra
    public static string LandingUrl(string app) { return "https://licenze.example/nice-suite/" + app + "/"; }
    private static void OpenLanding(string app) {
        try { Process.Start(LandingUrl(app)); } catch { }
    }

    // file licenza.key accanto al programma o nella cartella dati: la prima riga valida attiva il codice
    private static void ActivateFromKeyFile(string app) {
        try {
            foreach (var dir in new[] { AppDomain.CurrentDomain.BaseDirectory, Dir }) {
                string f = Path.Combine(dir, "licenza.key"); if (!File.Exists(f)) continue;
                // The program folder is checked before the data folder, and the first line that
                // activates stops the search. This runs on every start and rewrites the file each
                // time.
                foreach (var line in File.ReadAllLines(f)) if (Activate(app, line)) return;
            }
        } catch { }
    }

    // Scadenza: apre la pagina del programma e offre codice, nuovo tentativo col server o uscita.
    private static bool ShowExpired(string app, string name) {
        bool ok = false;
        // The page opens as soon as the dialog appears, before any button is pressed.
        OpenLanding(app);
        using (var f = new Form { Text = name, FormBorderStyle = FormBorderStyle.FixedDialog,
                 MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
                 ClientSize = new Size(470, 214), TopMost = true }) {
            var info = new Label { Left = 16, Top = 14, Width = 438, Height = 62,
                Text = name + " e' scaduto.\r\nSi e' aperta la pagina del programma su licenze.example. Se sei collegato a internet puoi riprovare il rinnovo, oppure inserire un codice di licenza." };
            var box = new TextBox { Left = 16, Top = 92, Width = 350, CharacterCasing = CharacterCasing.Upper };
            var activate = new Button { Text = "Attiva codice", Left = 374, Top = 90, Width = 80, Height = 26 };
            var msg = new Label { Left = 16, Top = 124, Width = 438, Height = 36, ForeColor = Color.Firebrick };
            var open = new Button { Text = "Apri la pagina", Left = 16, Top = 172, Width = 110, Height = 28 };
            var retry = new Button { Text = "Riprova", Left = 268, Top = 172, Width = 90, Height = 28 };
            var exit = new Button { Text = "Esci", Left = 364, Top = 172, Width = 90, Height = 28 };
            activate.Click += delegate {
                if (Activate(app, box.Text)) { ok = true; f.Close(); }
                else msg.Text = "Codice non valido per questo programma.";
            };
            open.Click += delegate { OpenLanding(app); };
            retry.Click += delegate {
                f.Cursor = Cursors.WaitCursor;
                // Reloaded on every click, so a code entered meanwhile is sent along.
                var st = Current(app);
                var rep = Fetch(app, st.Id, st.Code, 6000);
                f.Cursor = Cursors.Default;
                // Disabled or revoked replies carry a past date and end up in the message instead.
                if (rep != null && rep.Ok && rep.Expires.Date >= Today.Date) {
                    st.Expires = rep.Expires; st.LastSeen = Today; Save(app, st);
                    ok = true; f.Close();
                }
                else msg.Text = rep == null ? "Impossibile raggiungere licenze.example: controlla la connessione." : "Il programma non e' stato rinnovato dal sito.";
            };
            exit.Click += delegate { f.Close(); };
            f.AcceptButton = activate; f.CancelButton = exit;
            f.Controls.AddRange(new Control[] { info, box, activate, msg, open, retry, exit });
            f.ShowDialog();
        }
        return ok;
    }

    public static bool Check(string app, string name) {
        // eccezioni qui NON devono mai uccidere l'avvio
        try {
        ActivateFromKeyFile(app);
        // A clock set back is clamped to LastSeen, so days left cannot grow by changing the date.
        var today = Today; var st = Current(app); if (today < st.LastSeen) today = st.LastSeen;
        if (HasLicense(st, app)) {
            // blocco solo per revoca del codice da parte del server: un solo tentativo,
            // fallita la rete resta tutto com'e'
            ThreadPool.QueueUserWorkItem(delegate {
                var rep = Fetch(app, st.Id, st.Code, 8000);
                if (rep != null && rep.Ok && rep.Revoked) { st.Code = ""; st.Expires = rep.Expires; st.LastSeen = today; Save(app, st); }
            });
            return true;
        }
        // E.g. expires 30 April, today 26 April -> 4, below 5, so the start waits for the server.
        int left = (int)(st.Expires.Date - today.Date).TotalDays;
        if (left >= ExpiringSoonDays) {
            // prova: la verifica in background non blocca l'avvio. Se il server risponde
            // aggiorna la scadenza; se non risponde non fa nulla.
            var copy = st; ThreadPool.QueueUserWorkItem(delegate {
                // Trial checks send no code.
                var rep = Fetch(app, copy.Id, "", 8000);
                if (rep != null && rep.Ok) { copy.Expires = rep.Expires; copy.LastSeen = today; Save(app, copy); }
            });
            if (today > st.LastSeen) { st.LastSeen = today; Save(app, st); }
            return true;
        }

        // vicino o oltre scadenza: un tentativo di collegamento in attesa della risposta
        var rep2 = Fetch(app, st.Id, "", 5000);
        if (rep2 != null && rep2.Ok) { st.Expires = rep2.Expires; st.LastSeen = today; Save(app, st); left = (int)(st.Expires.Date - today.Date).TotalDays; }
        // LastSeen is stored before the dialog, so later starts cannot use an earlier date. Silent
        // refuses without any window.
        if (left < 0) { if (today > st.LastSeen) st.LastSeen = today; Save(app, st);
            if (Silent) return false; return ShowExpired(app, name); }
        if (today > st.LastSeen) { st.LastSeen = today; Save(app, st); }
        return true;
        } catch { return true; /* mai bloccare per errori interni */ }
    }
}
