/*
 * Runs the program through Testhilfe.Starten with command-line flags and checks exit codes,
 * printed text and written files for the check and cache-clearing modes. The window is also run
 * in-process without WebView2, with a screenshot path, so it shows the fallback report, saves a
 * PNG and closes itself. Play-time booking is driven directly through SpielzeitBuchen with chosen
 * times, and what was stored is read back through a new Spielzeit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace VelviRa.Tests
{
    /// <summary>Die Konsolenmodi und das Fenster, so wie Programm sie startet.</summary>
    public class ProgrammTests
    {
        [Fact]
        public void PruefenGibtJsonUndExitcode()
        {
            string wurzel = Testhilfe.NeueWurzel();
            string datei = Path.Combine(wurzel, "bericht.json");
            string text;
            // Exit code 0 when the required checks pass; --ausgabe must write the same text that
            // is printed.
            Assert.Equal(0, Testhilfe.Starten(out text, "--pruefen", "--json", "--ausgabe", datei, "--testwurzel", wurzel));
            Dictionary<string, object> bericht = Json.LesenObjekt(text);
            Assert.True(Json.Wahr(bericht, "pflichtOk"));
            Assert.True(Json.Wahr(bericht, "testmodus"));
            Assert.Equal(text, File.ReadAllText(datei));

            // Without FiveM.exe a required check fails: exit code 1 and a "[FEHLT]" line for
            // FiveM.
            File.Delete(Path.Combine(wurzel, "LOCALAPPDATA", "FiveM", "FiveM.exe"));
            Assert.Equal(1, Testhilfe.Starten(out text, "--pruefen", "--testwurzel", wurzel));
            Assert.Contains("[FEHLT]   FiveM", text);
        }

        /// <summary>Sperrt eine Datei gegen Löschen, auch für root (chattr).</summary>
        private static void Unveraenderlich(string datei, bool an)
        {
            // Uses chattr to set or clear the immutable flag; a non-zero exit code fails the test.
            using (Process p = Process.Start("chattr", (an ? "+i" : "-i") + " \"" + datei + "\""))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void CacheLeerenLeertDieOrdnerAusserWennFiveMLaeuft()
        {
            string wurzel = Testhilfe.NeueWurzel();
            string daten = Cache.DatenOrdner(Umgebung.Erstellen(wurzel));
            foreach (string name in Cache.Ordnernamen)
                Testhilfe.Anlegen(daten, Path.Combine(name, "unter", "datei.bin"), "12345");
            string text;
            Assert.Equal(0, Testhilfe.Starten(out text, "--cache-leeren", "--testwurzel", wurzel));
            // 15 bytes before means three folders in Cache.Ordnernamen, five bytes each.
            Assert.Contains("vorher 15 Bytes, nachher 0 Bytes", text);
            foreach (string name in Cache.Ordnernamen)
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(daten, name)));
            Assert.True(Einstellungen.Laden(Umgebung.Erstellen(wurzel)).CacheGeleert > 0);

            // A file that cannot be deleted (on Windows one that FiveM holds open): the rest is
            // cleared, the exit code says the cache is not empty.
            Testhilfe.Anlegen(daten, Path.Combine("cache", "unter", "frei.bin"), "1");
            string gesperrt = Testhilfe.Anlegen(daten, Path.Combine("cache", "gesperrt.bin"), "1");
            // The locked file cannot be deleted, while frei.bin can.
            Unveraenderlich(gesperrt, true);
            try
            {
                Assert.Equal(1, Testhilfe.Starten(out text, "--cache-leeren", "--testwurzel", wurzel));
                // The one remaining byte is the locked file; frei.bin was removed.
                Assert.Contains("nachher 1 Bytes, gesperrt 1", text);
            }
            finally
            {
                // Unlocked in finally so the root can still be removed after a failed assertion.
                Unveraenderlich(gesperrt, false);
            }

            // With FiveM in the process list, clearing is refused: exit code 1 and the file stays.
            File.AppendAllText(Path.Combine(wurzel, "prozesse.txt"), "FiveM\n");
            string bleibt = Testhilfe.Anlegen(daten, Path.Combine("cache", "datei.bin"), "1");
            Assert.Equal(1, Testhilfe.Starten(out text, "--cache-leeren", "--testwurzel", wurzel));
            Assert.Contains("FiveM läuft gerade", text);
            Assert.True(File.Exists(bleibt));
        }

        [Fact]
        public void FensterOhneWebViewZeigtDenBerichtUndSpeichertDasBild()
        {
            string wurzel = Testhilfe.NeueWurzel();
            string bild = Path.Combine(wurzel, "fenster.png");
            Hauptfenster fenster = new Hauptfenster(Optionen.Lesen(new[] { "--ohne-webview", "--testwurzel", wurzel, "--bildschirmfoto", bild }));
            // Returns once the window closes, which OnShown does after saving the screenshot.
            Application.Run(fenster);
            // The first four bytes are the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(File.ReadAllBytes(bild), 4)));
            // The fallback shows the report text without button lines.
            Assert.Equal(new Pruefer(Umgebung.Erstellen(wurzel)).AllePruefen().AlsText(false), fenster.Berichtfeld.Text);
        }

        [Fact]
        public void SpielzeitZaehltNurWennDasSpielLaeuft()
        {
            string wurzel = Testhilfe.NeueWurzel();
            // 30 seconds ahead is exactly one tick of the 30000 ms timer.
            DateTime spaeter = DateTime.Now.AddSeconds(30);
            // No game process, so nothing is booked.
            new Hauptfenster(Optionen.Lesen(new[] { "--testwurzel", wurzel })).SpielzeitBuchen(spaeter);
            Assert.Equal(0L, Heute(wurzel, spaeter));

            File.AppendAllText(Path.Combine(wurzel, "prozesse.txt"), "FiveM_b2802_GTAProcess\n");
            new Hauptfenster(Optionen.Lesen(new[] { "--testwurzel", wurzel })).SpielzeitBuchen(spaeter);
            // Close to 30 s: the last booking time is taken in the constructor, just after spaeter
            // was computed.
            Assert.InRange(Heute(wurzel, spaeter), 29L, 31L);

            // A gap of hours between two ticks is a PC asleep, not play: it counts one tick.
            new Hauptfenster(Optionen.Lesen(new[] { "--testwurzel", wurzel })).SpielzeitBuchen(DateTime.Now.AddHours(8));
            // Eight hours are capped to one 30 s tick, so the total is about 30 + 30 = 60 s.
            Assert.InRange((long)new Spielzeit(Umgebung.Erstellen(wurzel)).AlsDaten(DateTime.Now, false)["gesamt"], 59L, 61L);
        }

        private static long Heute(string wurzel, DateTime zeit)
        {
            Dictionary<string, object> woche = new Spielzeit(Umgebung.Erstellen(wurzel)).AlsDaten(zeit, false);
            // Today's seconds, read from "woche" at index "heute".
            return (long)((object[])woche["woche"])[(int)woche["heute"]];
        }
    }
}
