/*
 * Keeps the launcher's options in an einstellungen.json file inside a VelviRa folder under the
 * APPDATA folder that Umgebung reports. Laden builds the instance and reads each key from the
 * file, and Speichern writes the three switches and the cache value back. The start-with-Windows
 * switch never enters the file: it is read from and written to the autostart entry through
 * Umgebung. Setzen changes one switch by its key and then saves.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VelviRa
{
    /// <summary>
    /// Einstellungen im eigenen Benutzerordner.
    /// </summary>
    internal sealed class Einstellungen
    {
        public bool NachVerbindenMinimieren;
        public bool TeamSpeakMitstarten;
        public bool CacheAutoLeeren;
        public long CacheGeleert;

        /// <summary>
        /// Whole seconds since 1970-01-01 in UTC, so the value does not depend on the local time
        /// zone.
        /// </summary>
        public static long JetztUnix()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }


        private readonly Umgebung _u;

        private Einstellungen(Umgebung u) { _u = u; }

        public static string Ordner(Umgebung u)
        {
            return Path.Combine(u.Ordner("APPDATA"), "VelviRa");
        }

        private string Datei
        {
            get { return Path.Combine(Ordner(_u), "einstellungen.json"); }
        }

        /// <summary>
        /// The constructor is private, so Laden is the way to get an instance. _u must be set
        /// before Datei is read, because the file path is built from it.
        /// </summary>
        public static Einstellungen Laden(Umgebung u)
        {
            Einstellungen e = new Einstellungen(u);
            Dictionary<string, object> o = Json.DateiLesen(e.Datei);
            e.NachVerbindenMinimieren = Json.Wahr(o, "nach_verbinden_minimieren");
            e.TeamSpeakMitstarten = Json.Wahr(o, "teamspeak_mitstarten");
            e.CacheAutoLeeren = Json.Wahr(o, "cache_auto_leeren");
            e.CacheGeleert = Json.Zahl(o, "cache_geleert");
            return e;
        }

        public void Speichern()
        {
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["nach_verbinden_minimieren"] = NachVerbindenMinimieren;
            o["teamspeak_mitstarten"] = TeamSpeakMitstarten;
            o["cache_auto_leeren"] = CacheAutoLeeren;
            o["cache_geleert"] = CacheGeleert;
            Json.DateiSchreiben(Datei, o);
        }

        public bool MitWindowsStarten
        {
            // True for any non-empty autostart entry, not only the exact command that
            // MitWindowsStartenSetzen writes.
            get { return !String.IsNullOrEmpty(_u.AutostartLesen()); }
        }

        public void MitWindowsStartenSetzen(bool an)
        {
            // The quotes keep a path with spaces in one piece. Turning the switch off passes null
            // instead of a command.
            _u.AutostartSetzen(an ? "\"" + System.Windows.Forms.Application.ExecutablePath + "\" --minimiert"
                                    : null);
        }

        /// <summary>Die Einstellungen als Daten. MitWindowsStarten wird nicht
        /// in der Datei gespeichert, sondern beim Autostart abgefragt.</summary>
        public Dictionary<string, object> AlsDaten()
        {
            // cache_geleert is left out here. mit_windows_starten is queried from the autostart
            // entry on every call.
            Dictionary<string, object> o = new Dictionary<string, object>();
            o["nach_verbinden_minimieren"] = NachVerbindenMinimieren;
            o["teamspeak_mitstarten"] = TeamSpeakMitstarten;
            o["mit_windows_starten"] = MitWindowsStarten;
            o["cache_auto_leeren"] = CacheAutoLeeren;
            return o;
        }

        /// <summary>Unbekannter Schluessel → false, nichts wird veraendert.</summary>
        public bool Setzen(string schluessel, bool wert)
        {
            switch (schluessel)
            {
                case "nach_verbinden_minimieren": NachVerbindenMinimieren = wert; break;
                case "teamspeak_mitstarten": TeamSpeakMitstarten = wert; break;
                case "cache_auto_leeren": CacheAutoLeeren = wert; break;
                case "mit_windows_starten":
                    MitWindowsStartenSetzen(wert);
                    return true;             //schreibt die Json-Datei nicht
                default: return false;
            }
            // Only the three file-backed keys get here, so every change is on disk at once.
            Speichern();
            return true;
        }
    }
}
