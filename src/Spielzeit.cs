/*
 * Records play time per calendar day and reports it as a Monday-to-Sunday week. It runs on top of
 * an abstraction over registry, processes and folders that has a real Windows implementation and a
 * test implementation driven by files under a test root. Spielzeit reads its day totals from a
 * JSON file, adds seconds in memory through Hinzufuegen, and writes them back only when Speichern
 * is called. SpielLaeuft scans running process names, and AlsDaten turns the stored totals into a
 * week view. Umgebung.Erstellen picks the test implementation whenever a non-empty test root is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace VelviRa
{
    internal sealed class Spielzeit
    {
        /// <summary>
        /// Anchored at both ends and case-insensitive, so a process name matches only when it
        /// starts with the prefix and ends with the suffix, with anything in between.
        /// </summary>
        private static readonly Regex SpielProzess = new Regex("^FiveM_.*GTAProcess$", RegexOptions.IgnoreCase);
        private readonly string _datei;
        /// <summary>
        /// Day keys are "yyyy-MM-dd" strings compared ordinally; with that fixed-width format,
        /// ordinal order is also chronological order. Values are seconds and may carry fractions
        /// while held in memory.
        /// </summary>
        private readonly SortedDictionary<string, double> _tage = new SortedDictionary<string, double>(StringComparer.Ordinal);

        public Spielzeit(Umgebung u)
        {
            _datei = System.IO.Path.Combine(Einstellungen.Ordner(u), "spielzeit.json");
            object tage;
            // Only a "tage" entry that is a string-keyed object is read; any other shape leaves
            // the totals empty.
            var w = Json.DateiLesen(_datei);
            if (w.TryGetValue("tage", out tage))
            {
                var geleistet = tage as Dictionary<string, object>;
                if (geleistet != null)
                {
                    foreach (var kv in geleistet)              // ungültige Tage (etwa 2026-13-45) überspringen
                    {
                        DateTime datum;
                        // Keys that are not exact dates in this format are dropped, so the next
                        // save no longer carries them. Values are converted with the invariant
                        // culture.
                        if (DateTime.TryParseExact(kv.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out datum))
                            _tage[kv.Key] = Convert.ToDouble(kv.Value, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Static, so it can be called without loading the file; true when any running process name
        /// fits SpielProzess.
        /// </summary>
        public static bool SpielLaeuft(Umgebung u)
        {
            return u.ProzessNamen().Any(delegate(string n) { return SpielProzess.IsMatch(n); });
        }

        /// <summary>
        /// Credits the whole span to the calendar day of zeitpunkt, so a session that crosses
        /// midnight is booked entirely on that one day. Zero or negative spans are ignored.
        /// </summary>
        public void Hinzufuegen(DateTime zeitpunkt, double sekunden)
        {
            if (sekunden <= 0)
                return;
            var tag = zeitpunkt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            double bisher;
            // A missing day leaves bisher at 0, so the first call for a day simply stores
            // sekunden; adding 90.5 and then 30 gives 120.5.
            _tage.TryGetValue(tag, out bisher);
            _tage[tag] = bisher + sekunden;
        }

        /// <summary>
        /// Writes every stored day, each rounded to whole seconds, together with a fixed
        /// explanatory text. Nothing reaches the file until this is called, so additions made after
        /// the last call are lost on exit.
        /// </summary>
        public void Speichern()
        {
            Json.DateiSchreiben(_datei, new Dictionary<string, object> {
                { "hinweis", "Spielzeit in Sekunden pro Tag, gemessen vom NorvaDex Launcher" },
                { "tage", _tage.ToDictionary(delegate(KeyValuePair<string, double> kv) { return kv.Key; },
                                             delegate(KeyValuePair<string, double> kv) { return (object)Math.Round(kv.Value); }) },
            });
        }

        // Woche Montag-Sonntag
        public Dictionary<string, object> AlsDaten(DateTime heute, bool laeuft)
        {
            // DayOfWeek counts Sunday as 0; shifting by 6 modulo 7 makes Monday 0 and Sunday 6.
            // For a Wednesday, (3 + 6) % 7 = 2, so montag lies two days back.
            int indexHeute = ((int)heute.DayOfWeek + 6) % 7;
            var montag = heute.Date.AddDays(-indexHeute);
            // Seven entries, Monday first; a day with no record counts as 0.
            var woche = new List<object>();
            double summeWoche = 0;
            for (int i = 0; i < 7; i++)
            {
                var tag = montag.AddDays(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                double wert;
                _tage.TryGetValue(tag, out wert);
                // The week sum is built from unrounded values and rounded once at the end, so it
                // can differ from the sum of the seven rounded entries. For example, 0.4 on each
                // of three days gives entries 0, 0, 0 but a week total of 1.
                summeWoche += wert;
                woche.Add((long)Math.Round(wert));
            }
            // "gesamt" covers every stored day, not just this week, and "heute" is the
            // Monday-based index of the current day.
            return new Dictionary<string, object> {
                { "woche", woche.ToArray() },
                { "heute", indexHeute },
                { "summe_woche", (long)Math.Round(summeWoche) },
                { "gesamt", (long)Math.Round(_tage.Values.Sum()) },
                { "laeuft", laeuft },
            };
        }
    }

    /// <summary>
    /// RegText is shared by both environments: it converts whatever RegWert returns to a string
    /// with the invariant culture and passes null through.
    /// </summary>
    internal abstract class Umgebung { // Registry, Prozesse, Dateipfade
        public string RegText(string ansicht, string schluessel, string wert)
        {
            var roh = RegWert(ansicht, schluessel, wert);
            return roh == null ? null : Convert.ToString(roh, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A null or empty test root gives the real environment; any other value builds a
        /// TestUmgebung rooted there.
        /// </summary>
        public static Umgebung Erstellen(string testwurzel)
        {
            return string.IsNullOrEmpty(testwurzel) ? (Umgebung)new EchteUmgebung() : new TestUmgebung(testwurzel);
        }
        public abstract string Ordner(string name);
        public abstract object RegWert(string ansicht, string schluessel, string wert);
        public abstract string[] RegUnterschluessel(string ansicht, string schluessel);
        public abstract bool ProzessLaeuft(params string[] namen);
        public abstract string[] ProzessNamen();
        public abstract string AutostartLesen();
        public abstract void AutostartSetzen(string befehl);
        public abstract bool IstTest { get; }
        public abstract bool Ist64BitWindows { get; }
    }
    /// <summary>
    /// Real Windows implementation; the autostart methods work on the current user's Run key under
    /// the value name RunWert.
    /// </summary>
    internal sealed class EchteUmgebung : Umgebung {
        private const string RunSchluessel = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string RunWert = "VelviRa";

        public override bool IstTest { get { return false; } }
        public override bool Ist64BitWindows { get { return Environment.Is64BitOperatingSystem; } }

        /// <summary>
        /// Maps a fixed set of folder names to system paths; any other name throws
        /// ArgumentException.
        /// </summary>
        public override string Ordner(string name)
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            switch (name)
            {
                case "LOCALAPPDATA": return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                case "APPDATA": return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                case "PROGRAMDATA": return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                case "PROGRAMFILES":
                    // ProgramW6432 names the 64-bit Program Files folder even in a 32-bit process,
                    // where the special folder would point at the x86 one. Where the variable is
                    // absent, the special folder is used.
                    return Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                case "PROGRAMFILESX86": return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                case "SYSTEM32":
                    // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64,
                    // so it uses the Sysnative alias to reach the native folder.
                    return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? System.IO.Path.Combine(windows, "Sysnative") : System.IO.Path.Combine(windows, "System32");
                case "SYSWOW64": return System.IO.Path.Combine(windows, "SysWOW64");
                default: throw new ArgumentException("Unbekannter Ordner: " + name);
            }
        }

        /// <summary>
        /// Opens the hive for a view name. HKCU uses the default view and HKLM32 always uses the
        /// 32-bit view. HKLM64 uses the 64-bit view on 64-bit Windows and the 32-bit view
        /// otherwise. Callers dispose the returned key.
        /// </summary>
        private static Microsoft.Win32.RegistryKey Basis(string ansicht)
        {
            switch (ansicht)
            {
                case "HKCU": return Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default);
                case "HKLM32": return Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
                case "HKLM64":
                    return Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32);
                default: throw new ArgumentException("Unbekannte Registry-Ansicht: " + ansicht);
            }
        }

        /// <summary>
        /// Any failure, including an unknown view name from Basis, comes back as null, the same as
        /// a missing key or value.
        /// </summary>
        public override object RegWert(string ansicht, string schluessel, string wert)
        {
            try
            {
                using (var schluesselOffen = Basis(ansicht))
                using (var unterschluessel = schluesselOffen.OpenSubKey(schluessel))
                    return unterschluessel == null ? null : unterschluessel.GetValue(wert);
            }
            catch { return null; }
        }

        /// <summary>
        /// Same pattern as RegWert, returning an empty array for a missing key or any exception.
        /// </summary>
        public override string[] RegUnterschluessel(string ansicht, string schluessel)
        {
            try
            {
                using (var schluesselOffen = Basis(ansicht))
                using (var unterschluessel = schluesselOffen.OpenSubKey(schluessel))
                    return unterschluessel == null ? new string[0] : unterschluessel.GetSubKeyNames();
            }
            catch { return new string[0]; }
        }

        public override string AutostartLesen()
        {
            return RegText("HKCU", RunSchluessel, RunWert);
        }

        /// <summary>
        /// Creates the Run key if needed. Null removes the value, and passing false to DeleteValue
        /// keeps a missing value from throwing. Registry errors are not caught here.
        /// </summary>
        public override void AutostartSetzen(string befehl)
        {
            using (var schluesselOffen = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunSchluessel))
            {
                if (befehl == null)
                    schluesselOffen.DeleteValue(RunWert, false);
                else
                    schluesselOffen.SetValue(RunWert, befehl, Microsoft.Win32.RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Every process object is disposed in finally, including after a failure. A process whose
        /// name cannot be read contributes an empty string instead of aborting the scan.
        /// </summary>
        public override string[] ProzessNamen()
        {
            Process[] prozesse = null;
            try
            {
                prozesse = Process.GetProcesses();
                return prozesse.Select(delegate(Process p) { try { return p.ProcessName; } catch { return ""; } }).ToArray();
            }
            catch { return new string[0]; }
            finally { if (prozesse != null) foreach (var p in prozesse) p.Dispose(); }
        }

        /// <summary>
        /// Returns true on the first name with at least one match. A name whose lookup throws is
        /// skipped, and each returned process array is disposed.
        /// </summary>
        public override bool ProzessLaeuft(params string[] namen)
        {
            foreach (var name in namen)
            {
                Process[] treffer = null;
                try { treffer = Process.GetProcessesByName(name); if (treffer.Length > 0) return true; }
                catch { continue; }
                finally { if (treffer != null) foreach (var p in treffer) p.Dispose(); }
            }
            return false;
        }
    }
    /// <summary>
    /// Test environment read from files under a root folder: registry.json supplies registry
    /// values, prozesse.txt the running processes, and autostart.txt the autostart command.
    /// </summary>
    internal sealed class TestUmgebung : Umgebung {
        private readonly string _wurzel;
        /// <summary>
        /// Keys are "view\path" strings such as "HKCU\Software\X", each mapping value names to
        /// values; lookups at both levels ignore case.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> _reg = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _prozesse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public TestUmgebung(string wurzel)
        {
            _wurzel = System.IO.Path.GetFullPath(wurzel);
            var regDatei = System.IO.Path.Combine(_wurzel, "registry.json");
            if (System.IO.File.Exists(regDatei))
            {
                // "{WURZEL}" in Werten steht für die Testwurzel
                foreach (var schluessel in Json.LesenObjekt(System.IO.File.ReadAllText(regDatei)))
                {
                    var blatt = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    var unterWerte = schluessel.Value as Dictionary<string, object>;
                    if (unterWerte != null)
                        foreach (var wert in unterWerte)
                        {
                            var text = wert.Value as string;
                            blatt[wert.Key] = text != null ? text.Replace("{WURZEL}", _wurzel) : wert.Value;
                        }
                    // Trailing backslashes are trimmed, so a key written as "HKCU\Software\X\" is
                    // stored as "HKCU\Software\X".
                    _reg[schluessel.Key.TrimEnd('\\')] = blatt;
                }
            }
            var prozDatei = System.IO.Path.Combine(_wurzel, "prozesse.txt");
            if (System.IO.File.Exists(prozDatei))
                foreach (var zeile in System.IO.File.ReadAllLines(prozDatei))
                    if (zeile.Trim().Length > 0) _prozesse.Add(zeile.Trim());
        }

        public override bool IstTest { get { return true; } }
        /// <summary>
        /// Tests always see 64-bit Windows.
        /// </summary>
        public override bool Ist64BitWindows { get { return true; } }
        /// <summary>
        /// The folder name itself becomes a subfolder of the root, so "APPDATA" maps to
        /// root\APPDATA. Unknown names do not throw here.
        /// </summary>
        public override string Ordner(string name) { return System.IO.Path.Combine(_wurzel, name); }

        public override object RegWert(string ansicht, string schluessel, string wert)
        {
            Dictionary<string, object> blatt;
            object ergebnis;
            // Looks up the exact combined key "view\path"; a missing key or value gives null.
            return _reg.TryGetValue(ansicht + "\\" + schluessel, out blatt) && blatt.TryGetValue(wert, out ergebnis) ? ergebnis : null;
        }

        public override string[] RegUnterschluessel(string ansicht, string schluessel)
        {
            // Subkeys are derived from stored key paths. With keys "HKCU\A\B" and "HKCU\A\C\D",
            // asking for view "HKCU" and key "A" builds the prefix "HKCU\A\" and yields "B" and
            // "C". A subkey appears only if some stored key lies under it.
            var praefix = ansicht + "\\" + schluessel.TrimEnd('\\') + "\\";
            return _reg.Keys.Where(delegate(string k) { return k.StartsWith(praefix, StringComparison.OrdinalIgnoreCase); })
                           .Select(delegate(string k) { return k.Substring(praefix.Length).Split('\\')[0]; })
                           .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public override bool ProzessLaeuft(params string[] namen) { return namen.Any(delegate(string n) { return _prozesse.Contains(n); }); }
        public override string[] ProzessNamen() { return _prozesse.ToArray(); }

        private string AutostartDatei { get { return System.IO.Path.Combine(_wurzel, "autostart.txt"); } }
        /// <summary>
        /// A missing file means no autostart entry; setting null deletes the file.
        /// </summary>
        public override string AutostartLesen() { return System.IO.File.Exists(AutostartDatei) ? System.IO.File.ReadAllText(AutostartDatei) : null; }
        public override void AutostartSetzen(string befehl)
        {
            if (befehl == null) { if (System.IO.File.Exists(AutostartDatei)) System.IO.File.Delete(AutostartDatei); }
            else System.IO.File.WriteAllText(AutostartDatei, befehl);
        }
    }
}
