/*
 * Sends page messages through Bruecke.Beantworten and checks the answers together with their
 * effects on disk: the settings file, the autostart line, the cache folders and the recorded open
 * commands. Each test builds its messages as anonymous objects serialised with Json.Schreiben, so
 * they travel the same JSON path as messages from the page. Server answers come from entries
 * placed in Testserver.Dateien. Opened targets are read back as "OEFFNEN …" lines from
 * Testhilfe.TrockenZeilen, which is called once before the actions so that the later call returns
 * only their lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace VelviRa.Tests
{
    /// <summary>Die Nachrichten der Seite, durch die Brücke des Fensters.</summary>
    public class BrueckeTests
    {
        /// <summary>
        /// Set per instance; xUnit creates a new instance for each test, so each test gets its own
        /// root.
        /// </summary>
        private readonly string _wurzel = Testhilfe.NeueWurzel();
        /// <summary>
        /// Set by the minimise callback, so the tests can see whether Verbinden minimised.
        /// </summary>
        private bool _minimiert;

        private Bruecke Neu()
        {
            Umgebung u = Umgebung.Erstellen(_wurzel);
            // Settings are loaded from the root each time, so the values saved by one Bruecke are
            // visible to the next.
            return new Bruecke(u, Einstellungen.Laden(u), new Spielzeit(u), delegate { _minimiert = true; });
        }

        private static Dictionary<string, object> Senden(Bruecke bruecke, object nachricht)
        {
            // Blocks on the task, so each message is fully answered before the next assertion.
            return bruecke.Beantworten(Json.Schreiben(nachricht)).Result;
        }

        [Fact]
        public void PruefenAntwortetDenBerichtDerWurzel()
        {
            Dictionary<string, object> antwort = Senden(Neu(), new { typ = "pruefen" });
            Assert.Equal("pruefen", antwort["typ"]);
            Dictionary<string, object> bericht = (Dictionary<string, object>)antwort["bericht"];
            Assert.True((bool)bericht["pflichtOk"]);
            Assert.True((bool)bericht["testmodus"]);
            // The fresh root passes the required checks and yields eight checks in the report.
            Assert.Equal(8, ((object[])bericht["pruefungen"]).Length);
        }

        [Fact]
        public void AktionOeffnetDasZielDerId()
        {
            // An empty process list in the root, so no game process counts as running.
            File.WriteAllText(Path.Combine(_wurzel, "prozesse.txt"), "");
            Bruecke bruecke = Neu();
            Testhilfe.TrockenZeilen();
            Assert.True((bool)Senden(bruecke, new { typ = "aktion", id = "gta_shop" })["ok"]);
            // Needed before "steam_starten": without a finished check the bridge has no Steam
            // target.
            Senden(bruecke, new { typ = "pruefen" });
            Assert.True((bool)Senden(bruecke, new { typ = "aktion", id = "steam_starten" })["ok"]);
            Assert.True((bool)Senden(bruecke, new { typ = "aktion", id = "webseite" })["ok"]);
            // An unknown id opens nothing, which is why exactly three lines are expected below.
            Dictionary<string, object> unbekannt = Senden(bruecke, new { typ = "aktion", id = "format_c" });
            Assert.False((bool)unbekannt["ok"]);
            Assert.NotNull(unbekannt["fehler"]);

            string[] zeilen = Testhilfe.TrockenZeilen();
            Assert.Equal(3, zeilen.Length);
            Assert.Equal("OEFFNEN " + Ziele.GtaShop, zeilen[0]);
            // Backslashes are turned into slashes so the path compares equal to Path.Combine on
            // any platform.
            Assert.Equal("OEFFNEN " + Path.Combine(_wurzel, "PROGRAMFILESX86", "Steam", "steam.exe"), zeilen[1].Replace('\\', '/'));
            Assert.Equal("OEFFNEN " + Ziele.Webseite, zeilen[2]);
        }

        [Fact]
        public void EinstellungSchreibtDateiUndAutostart()
        {
            Bruecke bruecke = Neu();
            // The answer must hold the new value, and the file on disk must hold it too.
            Dictionary<string, object> antwort = Senden(bruecke, new { typ = "einstellung", schluessel = "teamspeak_mitstarten", wert = true });
            Assert.True((bool)((Dictionary<string, object>)antwort["werte"])["teamspeak_mitstarten"]);
            string datei = Path.Combine(_wurzel, "APPDATA", "VelviRa", "einstellungen.json");
            Assert.True(Json.Wahr(Json.DateiLesen(datei), "teamspeak_mitstarten"));

            antwort = Senden(bruecke, new { typ = "einstellung", schluessel = "mit_windows_starten", wert = true });
            Assert.True((bool)((Dictionary<string, object>)antwort["werte"])["mit_windows_starten"]);
            // The autostart line ends with the quoted program path followed by --minimiert.
            Assert.EndsWith("\" --minimiert", File.ReadAllText(Path.Combine(_wurzel, "autostart.txt")));

            string vorher = File.ReadAllText(datei);
            // An unknown key returns an error and must leave the settings file byte for byte
            // unchanged.
            Assert.NotNull(Senden(bruecke, new { typ = "einstellung", schluessel = "unbekannt", wert = true })["fehler"]);
            Assert.Equal(vorher, File.ReadAllText(datei));
        }

        [Fact]
        public void CacheLeerenLeertUndMerktDieZeit()
        {
            string daten = Cache.DatenOrdner(Umgebung.Erstellen(_wurzel));
            // A four-byte file, so "vorher" must be 4, as a long.
            string datei = Testhilfe.Anlegen(daten, Path.Combine("server-cache", "x.bin"), "1234");
            Dictionary<string, object> antwort = Senden(Neu(), new { typ = "cache_leeren" });
            Assert.False((bool)antwort["fivem_lief"]);
            Assert.Equal(4L, antwort["vorher"]);
            Assert.False(File.Exists(datei));
            // Only the contents go; the folder itself is kept.
            Assert.True(Directory.Exists(Path.GetDirectoryName(datei)));
            // Nothing is running, so the clearing time is saved and is visible through a new load.
            Assert.True(Einstellungen.Laden(Umgebung.Erstellen(_wurzel)).CacheGeleert > 0);
        }

        [Fact]
        public void SeitendateienSindUnterIhrenNamenEingebettet()
        {
            // Every file under src/Seite must come back byte-identical under its file name.
            foreach (string datei in Directory.GetFiles(Path.Combine(Testhilfe.Repo, "src", "Seite")))
                Assert.Equal(File.ReadAllBytes(datei), Hauptfenster.SeitenDatei(Path.GetFileName(datei)).Result.daten);
            Assert.Equal("text/html; charset=utf-8", Hauptfenster.SeitenDatei("index.html").Result.typ);
        }

        private string CacheDatei()
        {
            // One old file in the cache, used to see whether Verbinden cleared it.
            return Testhilfe.Anlegen(Cache.DatenOrdner(Umgebung.Erstellen(_wurzel)), Path.Combine("cache", "alt.bin"), "x");
        }

        [Fact]
        public void VerbindenLeertDenCacheStartetTeamSpeakUndMinimiert()
        {
            string datei = CacheDatei();
            Bruecke bruecke = Neu();
            // Switched on through messages, the same way the page does it.
            foreach (string schluessel in new[] { "cache_auto_leeren", "teamspeak_mitstarten", "nach_verbinden_minimieren" })
                Senden(bruecke, new { typ = "einstellung", schluessel, wert = true });
            // A stand 60 seconds ahead is later than any clearing time saved so far, so the cache
            // must be cleared.
            Testserver.Json("web/server.json", "{\"cache_stand\": " + (Einstellungen.JetztUnix() + 60) + "}");
            Testhilfe.TrockenZeilen();

            Dictionary<string, object> antwort = Senden(bruecke, new { typ = "verbinden" });
            Assert.True((bool)antwort["verbunden"]);
            Assert.True((bool)antwort["cache_geleert"]);
            Assert.False(File.Exists(datei));
            Assert.True(Einstellungen.Laden(Umgebung.Erstellen(_wurzel)).CacheGeleert > 0);
            // TeamSpeak is opened before the connect target.
            Assert.Equal(new[] { "OEFFNEN " + Ziele.TeamSpeak, "OEFFNEN " + Ziele.Verbinden }, Testhilfe.TrockenZeilen());
            Assert.True(_minimiert);
        }

        [Fact]
        public void VerbindenOhneEinstellungenVerbindetNur()
        {
            string datei = CacheDatei();
            // Same newer stand, but the settings are as loaded from a fresh root, so the cache
            // must stay.
            Testserver.Json("web/server.json", "{\"cache_stand\": " + (Einstellungen.JetztUnix() + 60) + "}");
            Bruecke bruecke = Neu();
            Testhilfe.TrockenZeilen();

            Assert.False((bool)Senden(bruecke, new { typ = "verbinden" })["cache_geleert"]);
            Assert.True(File.Exists(datei));
            Assert.Equal(new[] { "OEFFNEN " + Ziele.Verbinden }, Testhilfe.TrockenZeilen());
            Assert.False(_minimiert);
        }

        [Fact]
        public void StatusMitSpielernUndPingOderOffline()
        {
            // The server reports 17 of 64 players.
            Testserver.Json("status", "{\"clients\": 17, \"sv_maxclients\": 64}");
            // Something listening on the ping port, so the ping has a value.
            TcpListener spielserver = new TcpListener(IPAddress.Loopback, Ziele.PingPort);
            spielserver.Start();
            Dictionary<string, object> antwort;
            try
            {
                antwort = Senden(Neu(), new { typ = "status" });
            }
            finally
            {
                // Stopped in finally so a failed request does not leave the port occupied.
                spielserver.Stop();
            }
            Assert.True((bool)antwort["online"]);
            Assert.Equal(17, antwort["spieler"]);
            Assert.Equal(64, antwort["max"]);
            Assert.NotNull(antwort["ping"]);

            Tuple<byte[], string> weg;
            // Without the status entry, and with the listener stopped, the server counts as
            // offline and the ping is null.
            Testserver.Dateien.TryRemove("status", out weg);
            antwort = Senden(Neu(), new { typ = "status" });
            Assert.False((bool)antwort["online"]);
            Assert.Null(antwort["ping"]);
        }

        [Fact]
        public void GalerieGefiltertUndBilderMitInhaltstyp()
        {
            // Of the three entries, the one with "../" is not among the two pictures returned. The
            // answer's tages is expected as 1, not the 2 in the server file.
            Testserver.Json("web/galerie.json", "{\"tages\": 2, \"stand\": 5, \"bilder\": [" +
                "{\"bild\": \"../geheim.png\"}, {\"bild\": \"galerie/a.png\", \"autor\": \"Ana\"}, {\"bild\": \"galerie/b.webp\", \"autor\": \"Ben\", \"likes\": 3}]}");
            // Served with its own content type, which SeitenDatei must pass on.
            Testserver.Dateien["web/galerie/b.webp"] = Tuple.Create(new byte[] { 1, 2, 3 }, "image/webp");
            Dictionary<string, object> galerie = (Dictionary<string, object>)Senden(Neu(), new { typ = "galerie" })["galerie"];
            object[] bilder = (object[])galerie["bilder"];
            Assert.Equal(2, bilder.Length);
            Assert.Equal(1, galerie["tages"]);
            Assert.Equal("galerie/b.webp", ((Dictionary<string, object>)bilder[1])["bild"]);

            (byte[] daten, string typ) = Hauptfenster.SeitenDatei("galerie/b.webp").Result;
            Assert.Equal(new byte[] { 1, 2, 3 }, daten);
            Assert.Equal("image/webp", typ);
            // A missing picture gives null data, which RessourceLiefern turns into a 404.
            Assert.Null(Hauptfenster.SeitenDatei("galerie/fehlt.png").Result.daten);

            Tuple<byte[], string> weg;
            Testserver.Dateien.TryRemove("web/galerie.json", out weg);
            // Without galerie.json on the server the answer's "galerie" is null.
            Assert.Null(Senden(Neu(), new { typ = "galerie" })["galerie"]);
        }

        [Fact]
        public void SpielzeitAntwortetDieWoche()
        {
            // The invariant culture keeps the key in the yyyy-MM-dd form under any locale.
            string heute = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            Testhilfe.Anlegen(_wurzel, Path.Combine("APPDATA", "VelviRa", "spielzeit.json"), "{\"tage\": {\"" + heute + "\": 3600}}");
            Dictionary<string, object> spielzeit = (Dictionary<string, object>)Senden(Neu(), new { typ = "spielzeit" })["spielzeit"];
            // "heute" indexes today's slot in "woche", which must hold the 3600 seconds from the
            // file.
            Assert.Equal(3600L, ((object[])spielzeit["woche"])[(int)spielzeit["heute"]]);
            // No game process in the root, so "laeuft" is false.
            Assert.False((bool)spielzeit["laeuft"]);
        }
    }
}
