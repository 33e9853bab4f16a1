/*
 * Answers the launcher page's JSON messages: Beantworten reads the "typ" field, hands the message
 * to one private handler and stamps the same type onto the returned dictionary so the page can
 * match answer to request. Slow work (the checks and cache clearing) runs on the thread pool via
 * Task.Run. The handlers share state through two objects. _pruefer is only set by a finished
 * "pruefen", and the Steam target of "aktion" depends on it. The settings' CacheGeleert time is
 * written when the cache is cleared and is read by Verbinden to decide whether to clear again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VelviRa
{
    /// <summary>
    /// Die Programmseite der Schnittstelle zur Launcher-Seite: nimmt deren
    /// Nachrichten ({typ: …}) als JSON und gibt die Antwort als Daten zurück.
    /// </summary>
    internal sealed class Bruecke
    {
        /// <summary>
        /// The same environment goes to the checker, the cache clearing and the running-game test,
        /// so all of them look at the same root.
        /// </summary>
        private readonly Umgebung _umgebung;
        private readonly Einstellungen _einstellungen;
        private readonly Spielzeit _spielzeit;
        /// <summary>
        /// Called only after a successful connect with the minimise setting on; the bridge itself
        /// knows no window.
        /// </summary>
        private readonly Action _minimieren;
        /// <summary>Der Prüfer der letzten Prüfung, für SteamExe.</summary>
        private Pruefer _pruefer;

        public Bruecke(Umgebung umgebung, Einstellungen einstellungen, Spielzeit spielzeit, Action minimieren)
        {
            _umgebung = umgebung;
            _einstellungen = einstellungen;
            _spielzeit = spielzeit;
            _minimieren = minimieren;
        }

        /// <summary>Beantwortet eine Nachricht der Seite; die Antwort trägt denselben Typ.</summary>
        public async Task<Dictionary<string, object>> Beantworten(string nachricht)
        {
            Dictionary<string, object> n = Json.LesenObjekt(nachricht);
            string typ = Json.Text(n, "typ");
            Dictionary<string, object> antwort;
            // Each branch builds a fresh dictionary; none of them sets "typ", which is added after
            // the switch.
            switch (typ)
            {
                case "pruefen":
                    antwort = await Pruefen();
                    break;
                case "aktion":
                    // An id without a target is not an exception but an answer with ok false.
                    antwort = Aktion(Json.Text(n, "id"));
                    break;
                case "einstellungen":
                    // A null error means the page just gets the current values.
                    antwort = EinstellungenDaten(null);
                    break;
                case "einstellung":
                    // An unknown key changes nothing and is refused.
                    antwort = EinstellungenDaten(_einstellungen.Setzen(Json.Text(n, "schluessel"), Json.Wahr(n, "wert"))
                        ? null : "Diese Einstellung gibt es nicht.");
                    break;
                case "cache_leeren":
                    antwort = CacheDaten(await CacheLeeren());
                    break;
                case "verbinden":
                    antwort = await Verbinden();
                    break;
                case "status":
                    antwort = await Status();
                    break;
                case "galerie":
                    // Null tells the page that the gallery is not reachable.
                    antwort = new Dictionary<string, object> { { "galerie", await Webdaten.GalerieHolen() } };
                    break;
                case "spielzeit":
                    // The running flag is read fresh from the environment on each request, not
                    // cached.
                    antwort = new Dictionary<string, object> { { "spielzeit", _spielzeit.AlsDaten(DateTime.Now, Spielzeit.SpielLaeuft(_umgebung)) } };
                    break;
                default:
                    // Unknown types still get an answer, with "fehler" set and the unknown type
                    // echoed back.
                    antwort = new Dictionary<string, object> { { "fehler", "Unbekannte Nachricht." } };
                    break;
            }
            // Added after the switch so every answer, including the error for an unknown message,
            // carries the request's type.
            antwort["typ"] = typ;
            return antwort;
        }

        private async Task<Dictionary<string, object>> Pruefen()
        {
            // A new checker per request, so no results from an earlier check are reused.
            Pruefer pruefer = new Pruefer(_umgebung);
            // The checks read disks and the registry, so they run off the UI thread.
            Pruefbericht bericht = await Task.Run(() => pruefer.AllePruefen());
            // Stored only after AllePruefen returned; if it throws, the await rethrows first and
            // the previous checker stays.
            _pruefer = pruefer;
            return new Dictionary<string, object> { { "bericht", bericht.AlsDaten() } };
        }

        /// <summary>Die Adresse zu einem Knopf der Prüfung oder einem Link der Seite, sonst null.</summary>
        private string Ziel(string id)
        {
            // Maps a page id to what Aktionen.Oeffnen receives; "steam_starten" has no target
            // until a check has run and found Steam.
            switch (id)
            {
                case "gta_shop": return Ziele.GtaShop;
                case "steam_starten": return _pruefer != null ? _pruefer.SteamExe : null;
                case "steam_laden": return Ziele.SteamLaden;
                case "fivem_seite": return Ziele.FiveM;
                case "ts3_seite": return Ziele.Ts3;
                case "yaca_seite": return Ziele.Yaca;
                case "dx_seite": return Ziele.DxSeite;
                case "vc_seite": return Ziele.VcSeite;
                case "discord_beitreten": return Ziele.Discord;
                case "webseite": return Ziele.Webseite;
                case "shop": return Ziele.Shop;
                case "teamspeak": return Ziele.TeamSpeak;
                case "gta_pruefen": return Ziele.GtaPruefen;
                default: return null;
            }
        }

        private Dictionary<string, object> Aktion(string id)
        {
            string ziel = Ziel(id);
            string fehler = null;
            // Example: id "format_c" gives no target, so nothing is opened and fehler reads "Dafür
            // gibt es kein Ziel (format_c).".
            if (ziel == null) fehler = "Dafür gibt es kein Ziel (" + id + ").";
            else if (!Aktionen.Oeffnen(ziel)) fehler = "Konnte nicht geöffnet werden: " + ziel;
            // "fehler" is always present, null on success, so the page can read it without
            // checking for the key.
            return new Dictionary<string, object> { { "id", id }, { "ok", fehler == null }, { "fehler", fehler } };
        }

        private Dictionary<string, object> EinstellungenDaten(string fehler)
        {
            // Used both for reading and after a change, so the page always gets the full current
            // values.
            return new Dictionary<string, object>
            {
                { "werte", _einstellungen.AlsDaten() },
                { "version", Programm.Version },
                { "fehler", fehler }
            };
        }

        private async Task<Cache.Ergebnis> CacheLeeren()
        {
            // Clearing walks the cache folders on disk, so it runs off the calling thread.
            Cache.Ergebnis erg = await Task.Run(() => Cache.Leeren(_umgebung));
            // As in Konsole.CacheLeeren: the time is only noted when FiveM did not run.
            if (!erg.FiveMLief)
            {
                // This Unix time is what Verbinden compares against the server's cache stand.
                _einstellungen.CacheGeleert = Einstellungen.JetztUnix();
                _einstellungen.Speichern();
            }
            return erg;
        }

        private static Dictionary<string, object> CacheDaten(Cache.Ergebnis erg)
        {
            return new Dictionary<string, object>
            {
                { "fivem_lief", erg.FiveMLief },
                { "vorher", erg.Vorher },
                { "nachher", erg.Nachher },
                { "uebersprungen", erg.Uebersprungen }
            };
        }

        /// <summary>Leert bei Bedarf den Cache, startet TeamSpeak mit und verbindet mit dem Server.</summary>
        private async Task<Dictionary<string, object>> Verbinden()
        {
            // Stays false when auto clearing is off, the server gives no stand, the stand is not
            // newer, or FiveM was running.
            bool geleert = false;
            if (_einstellungen.CacheAutoLeeren)
            {
                // The server names the time of its last content change; a cache older than that
                // is cleared before connecting.
                long? stand = await Webdaten.CacheStandHolen();
                // Example: CacheGeleert 1000 and a server stand of 1060 clear the cache; a missing
                // stand never does.
                if (stand.HasValue && stand.Value > _einstellungen.CacheGeleert)
                    geleert = !(await CacheLeeren()).FiveMLief;
            }
            // Started before FiveM; its result is not checked and does not affect "verbunden".
            if (_einstellungen.TeamSpeakMitstarten) Aktionen.Oeffnen(Ziele.TeamSpeak);
            bool verbunden = Aktionen.Oeffnen(Ziele.Verbinden);
            // A failed start leaves the window as it is, so the error stays visible.
            if (verbunden && _einstellungen.NachVerbindenMinimieren) _minimieren();
            return new Dictionary<string, object>
            {
                { "verbunden", verbunden },
                { "cache_geleert", geleert },
                { "fehler", verbunden ? null : "FiveM ließ sich nicht starten. Ist FiveM installiert?" }
            };
        }

        private static async Task<Dictionary<string, object>> Status()
        {
            // Both requests are started before either is awaited, so they run at the same time.
            Task<Aktionen.ServerStatus> status = Aktionen.StatusHolen();
            Task<int?> ping = Webdaten.PingMessen();
            // Result is only read after WhenAll, so it does not block.
            await Task.WhenAll(status, ping);
            return new Dictionary<string, object>
            {
                { "online", status.Result.Online },
                { "spieler", status.Result.Spieler },
                { "max", status.Result.Max },
                { "ping", ping.Result }
            };
        }
    }
}
