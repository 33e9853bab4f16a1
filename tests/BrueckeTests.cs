using System.Collections.Generic;
using System.IO;
using Xunit;

namespace VelviRa.Tests
{
    /// <summary>Die Nachrichten der Seite, durch die Brücke des Fensters.</summary>
    public class BrueckeTests
    {
        private readonly string _wurzel = Testhilfe.NeueWurzel();
        private bool _minimiert;

        private Bruecke Neu()
        {
            Umgebung u = Umgebung.Erstellen(_wurzel);
            return new Bruecke(u, Einstellungen.Laden(u), new Spielzeit(u), delegate { _minimiert = true; });
        }

        private static Dictionary<string, object> Senden(Bruecke bruecke, object nachricht)
        {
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
            Assert.Equal(8, ((object[])bericht["pruefungen"]).Length);
        }

        [Fact]
        public void AktionOeffnetDasZielDerId()
        {
            File.WriteAllText(Path.Combine(_wurzel, "prozesse.txt"), "");
            Bruecke bruecke = Neu();
            Testhilfe.TrockenZeilen();
            Assert.True((bool)Senden(bruecke, new { typ = "aktion", id = "gta_shop" })["ok"]);
            Senden(bruecke, new { typ = "pruefen" });
            Assert.True((bool)Senden(bruecke, new { typ = "aktion", id = "steam_starten" })["ok"]);
            Assert.True((bool)Senden(bruecke, new { typ = "aktion", id = "webseite" })["ok"]);
            Dictionary<string, object> unbekannt = Senden(bruecke, new { typ = "aktion", id = "format_c" });
            Assert.False((bool)unbekannt["ok"]);
            Assert.NotNull(unbekannt["fehler"]);

            string[] zeilen = Testhilfe.TrockenZeilen();
            Assert.Equal(3, zeilen.Length);
            Assert.Equal("OEFFNEN " + Ziele.GtaShop, zeilen[0]);
            Assert.Equal("OEFFNEN " + Path.Combine(_wurzel, "PROGRAMFILESX86", "Steam", "steam.exe"), zeilen[1].Replace('\\', '/'));
            Assert.Equal("OEFFNEN " + Ziele.Webseite, zeilen[2]);
        }

        [Fact]
        public void EinstellungSchreibtDateiUndAutostart()
        {
            Bruecke bruecke = Neu();
            Dictionary<string, object> antwort = Senden(bruecke, new { typ = "einstellung", schluessel = "teamspeak_mitstarten", wert = true });
            Assert.True((bool)((Dictionary<string, object>)antwort["werte"])["teamspeak_mitstarten"]);
            string datei = Path.Combine(_wurzel, "APPDATA", "VelviRa", "einstellungen.json");
            Assert.True(Json.Wahr(Json.DateiLesen(datei), "teamspeak_mitstarten"));

            antwort = Senden(bruecke, new { typ = "einstellung", schluessel = "mit_windows_starten", wert = true });
            Assert.True((bool)((Dictionary<string, object>)antwort["werte"])["mit_windows_starten"]);
            Assert.EndsWith("\" --minimiert", File.ReadAllText(Path.Combine(_wurzel, "autostart.txt")));

            string vorher = File.ReadAllText(datei);
            Assert.NotNull(Senden(bruecke, new { typ = "einstellung", schluessel = "unbekannt", wert = true })["fehler"]);
            Assert.Equal(vorher, File.ReadAllText(datei));
        }

        [Fact]
        public void CacheLeerenLeertUndMerktDieZeit()
        {
            string daten = Cache.DatenOrdner(Umgebung.Erstellen(_wurzel));
            string datei = Testhilfe.Anlegen(daten, Path.Combine("server-cache", "x.bin"), "1234");
            Dictionary<string, object> antwort = Senden(Neu(), new { typ = "cache_leeren" });
            Assert.False((bool)antwort["fivem_lief"]);
            Assert.Equal(4L, antwort["vorher"]);
            Assert.False(File.Exists(datei));
            Assert.True(Directory.Exists(Path.GetDirectoryName(datei)));
            Assert.True(Einstellungen.Laden(Umgebung.Erstellen(_wurzel)).CacheGeleert > 0);
        }

        [Fact]
        public void SeitendateienSindUnterIhrenNamenEingebettet()
        {
            foreach (string datei in Directory.GetFiles(Path.Combine(Testhilfe.Repo, "src", "Seite")))
                Assert.Equal(File.ReadAllBytes(datei), Einbettung.Ressource(Hauptfenster.RessourcenName(Path.GetFileName(datei))));
        }
    }
}
