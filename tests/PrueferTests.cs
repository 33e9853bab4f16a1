/*
 * Checks the rules of Pruefer one result at a time. Each test copies the template root, changes
 * files, registry.json or the process list under it, then builds a new Pruefer over that root,
 * runs AllePruefen and picks the result with one Id. Status, Text, Details and the action fields
 * are compared with the expected German texts. Several tests change the root again after a first
 * assertion, so later steps build on earlier edits and must call Punkt anew to see them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace VelviRa.Tests
{
    /// <summary>Die Regeln der Prüfung, auf Kopien der Testwurzel.</summary>
    public class PrueferTests
    {
        /// <summary>
        /// Registry paths used as keys of registry.json. Rockstar and VcSchluessel get their HKLM32
        /// or HKLM64 view prefix where they are used, while Ts3Eintrag already carries HKLM64.
        /// </summary>
        private const string Rockstar = @"SOFTWARE\Rockstar Games\Grand Theft Auto V";
        private const string Ts3Eintrag = @"HKLM64\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\TeamSpeak 3 Client";
        private const string VcSchluessel = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";

        /// <summary>
        /// Builds Umgebung and Pruefer afresh on every call, so edits made to the root since the
        /// last call are seen. First throws InvalidOperationException when no result has the given
        /// Id.
        /// </summary>
        private static Ergebnis Punkt(string wurzel, string id)
        {
            return new Pruefer(Umgebung.Erstellen(wurzel)).AllePruefen().Liste.First(e => e.Id == id);
        }

        /// <summary>
        /// Steam library folder inside the root's PROGRAMFILESX86 folder.
        /// </summary>
        private static string SteamApps(string wurzel)
        {
            return Path.Combine(wurzel, "PROGRAMFILESX86", "Steam", "steamapps");
        }

        [Fact]
        public void GtaUeberSteamHalbUndNurEnhanced()
        {
            // With GTA5.exe gone but its manifest left, the Steam install counts as unfinished.
            string wurzel = Testhilfe.NeueWurzel();
            File.Delete(Path.Combine(SteamApps(wurzel), "common", "Grand Theft Auto V", "GTA5.exe"));
            Ergebnis gta = Punkt(wurzel, "gta");
            Assert.Equal("fehler", gta.Status);
            Assert.Contains("nicht fertig installiert (Steam)", gta.Text);

            // One manifest goes and a second one points installdir at a folder holding only
            // GTA5_Enhanced.exe. GTA5.exe was already deleted in the first step, so only Enhanced
            // is found and the result offers the shop action.
            File.Delete(Path.Combine(SteamApps(wurzel), "appmanifest_271590.acf"));
            File.WriteAllText(Path.Combine(SteamApps(wurzel), "appmanifest_3240220.acf"), "\"AppState\" { \"installdir\" \"GTAV Enhanced\" }");
            Testhilfe.Anlegen(SteamApps(wurzel), Path.Combine("common", "GTAV Enhanced", "GTA5_Enhanced.exe"));
            gta = Punkt(wurzel, "gta");
            Assert.Contains("nur GTA V Enhanced", gta.Text);
            Assert.Equal("gta_shop", gta.AktionId);
            Assert.Equal("Legacy im Steam-Shop", gta.AktionText);
        }

        [Fact]
        public void GtaUeberEpicZaehltUnfertigeInstallationNicht()
        {
            string wurzel = Testhilfe.NeueWurzel();
            // Without the Steam manifest, the result has to come from the Epic manifest written
            // below, as the Text assertions check.
            File.Delete(Path.Combine(SteamApps(wurzel), "appmanifest_271590.acf"));
            string spiel = Path.GetDirectoryName(Testhilfe.Anlegen(wurzel, Path.Combine("Epic", "GTAV", "GTA5.exe")));
            Dictionary<string, object> manifest = new Dictionary<string, object>
            {
                { "AppName", "9d2d0eb64d5c44529cece33fe2a46482" },
                { "DisplayName", "Grand Theft Auto V" },
                { "InstallLocation", spiel },
                { "bIsIncompleteInstall", true }
            };
            // The path is written with backslashes and turned into the platform separator so it
            // also works under Mono. Anlegen returns the full file path, which is reused below to
            // rewrite the manifest.
            string item = Testhilfe.Anlegen(wurzel, @"PROGRAMDATA\Epic\EpicGamesLauncher\Data\Manifests\gta.item".Replace('\\', Path.DirectorySeparatorChar), Json.Schreiben(manifest));
            Assert.Contains("nicht fertig installiert (Epic Games)", Punkt(wurzel, "gta").Text);

            // Same manifest with only the flag flipped: the result turns ok and names Epic Games.
            manifest["bIsIncompleteInstall"] = false;
            File.WriteAllText(item, Json.Schreiben(manifest));
            Ergebnis gta = Punkt(wurzel, "gta");
            Assert.Equal("ok", gta.Status);
            Assert.StartsWith("Gefunden über Epic Games", gta.Text);
        }

        [Fact]
        public void GtaUeberRockstarRegistryUndTitelliste()
        {
            string wurzel = Testhilfe.NeueWurzel();
            File.Delete(Path.Combine(SteamApps(wurzel), "appmanifest_271590.acf"));
            string legacy = Path.GetDirectoryName(Testhilfe.Anlegen(wurzel, Path.Combine("Rockstar", "Grand Theft Auto V", "GTA5.exe")));
            // InstallFolder is set in the 32-bit registry view and points at the folder holding
            // GTA5.exe.
            Testhilfe.Registry(wurzel, @"HKLM32\" + Rockstar, new Dictionary<string, object> { { "InstallFolder", legacy } });
            string enhanced = Path.GetDirectoryName(Testhilfe.Anlegen(wurzel, Path.Combine("Rockstar", "Enhanced", "GTA5_Enhanced.exe")));
            // The title list names the Enhanced folder under "il". Json.Schreiben quotes and
            // escapes the path, so backslashes in a Windows path stay valid JSON.
            TitellisteSchreiben(Path.Combine(wurzel, "PROGRAMDATA", "Rockstar Games", "Launcher", "titles.dat"),
                "{\"tl\":[{\"ti\":\"gta5_gen9\",\"il\":" + Json.Schreiben(enhanced) + "}]}");

            Ergebnis gta = Punkt(wurzel, "gta");
            Assert.Equal("ok", gta.Status);
            Assert.StartsWith("Gefunden über Rockstar Games Launcher", gta.Text);
            Assert.Contains("Enhanced ist auch installiert (Rockstar Games Launcher). Stört nicht, FiveM nimmt Legacy.", gta.Details);
        }

        /// <summary>
        /// Writes titles.dat as an AES-encrypted file whose plaintext is 16 bytes followed by the
        /// UTF-8 JSON.
        /// </summary>
        private static void TitellisteSchreiben(string datei, string json)
        {
            // Aes.Create defaults to CBC with PKCS7 padding. A 100-byte JSON therefore gives 116
            // bytes of plaintext and 128 bytes on disk.
            byte[] klar = new byte[16].Concat(Encoding.UTF8.GetBytes(json)).ToArray();
            using (Aes aes = Aes.Create())
            {
                aes.Key = new byte[32];
                aes.IV = new byte[16];
                using (ICryptoTransform verschl = aes.CreateEncryptor())
                {
                    // CreateDirectory does nothing when the folder exists, so this works whether
                    // or not the root already has the Launcher folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(datei));
                    File.WriteAllBytes(datei, verschl.TransformFinalBlock(klar, 0, klar.Length));
                }
            }
        }

        [Fact]
        public void SteamLaeuftIstZuOderFehlt()
        {
            string wurzel = Testhilfe.NeueWurzel();
            // The untouched template root yields ok for Steam.
            Assert.Equal("ok", Punkt(wurzel, "steam").Status);

            // Overwriting prozesse.txt with just explorer leaves Steam installed but not in the
            // process list, which brings the start action.
            File.WriteAllText(Path.Combine(wurzel, "prozesse.txt"), "explorer\n");
            Pruefer pruefer = new Pruefer(Umgebung.Erstellen(wurzel));
            Ergebnis steam = pruefer.AllePruefen().Liste.First(e => e.Id == "steam");
            Assert.Equal("steam_starten", steam.AktionId);
            // SteamExe is read from the same Pruefer. Backslashes are turned into the platform
            // separator before comparing with the expected path.
            Assert.Equal(Path.Combine(wurzel, "PROGRAMFILESX86", "Steam", "steam.exe"), pruefer.SteamExe.Replace('\\', Path.DirectorySeparatorChar));

            // Without steam.exe, Steam counts as missing and the action becomes the download.
            File.Delete(Path.Combine(wurzel, "PROGRAMFILESX86", "Steam", "steam.exe"));
            steam = Punkt(wurzel, "steam");
            Assert.Equal("fehler", steam.Status);
            Assert.Equal("steam_laden", steam.AktionId);
        }

        [Fact]
        public void TeamSpeakZuAltNurNeueresUndYacaImProgrammordner()
        {
            string wurzel = Testhilfe.NeueWurzel();
            string ts3 = Path.Combine(wurzel, "PROGRAMFILES", "TeamSpeak 3 Client");
            Dictionary<string, object> eintrag = new Dictionary<string, object>
            {
                { "DisplayName", "TeamSpeak 3 Client" }, { "DisplayVersion", "3.5.6" }, { "InstallLocation", ts3 }
            };
            // Version 3.5.6 in the uninstall entry is reported as too old for YACA, as a warning
            // rather than an error.
            Testhilfe.Registry(wurzel, Ts3Eintrag, eintrag);
            Ergebnis ts = Punkt(wurzel, "teamspeak");
            Assert.Equal("warnung", ts.Status);
            Assert.Equal("TeamSpeak 3 3.5.6 ist zu alt für YACA.", ts.Text);

            // Anlegen creates config/plugins under the TS3 folder with a placeholder file and
            // returns its path. Swapping the name gives the target for moving the plugin out of
            // APPDATA, so YACA can only be found in the program folder.
            File.Move(Path.Combine(wurzel, "APPDATA", "TS3Client", "plugins", "yaca_win64.dll"), Testhilfe.Anlegen(ts3, Path.Combine("config", "plugins", "platzhalter")).Replace("platzhalter", "yaca_win64.dll"));
            Ergebnis yaca = Punkt(wurzel, "yaca");
            Assert.Equal("ok", yaca.Status);
            // Details may hold backslashes, so each one is normalized before looking for the
            // expected path.
            Assert.Contains(Path.Combine(ts3, "config", "plugins", "yaca_win64.dll"), yaca.Details.Select(d => d.Replace('\\', Path.DirectorySeparatorChar)));

            // Deleting the TS3 folder also removes the moved plugin. The new entry has version
            // 6.0.0 and no InstallLocation, so TeamSpeak fails and YACA is reported missing.
            Directory.Delete(ts3, true);
            Testhilfe.Registry(wurzel, Ts3Eintrag, new Dictionary<string, object> { { "DisplayName", "TeamSpeak" }, { "DisplayVersion", "6.0.0" } });
            ts = Punkt(wurzel, "teamspeak");
            Assert.Equal("fehler", ts.Status);
            Assert.StartsWith("Du hast nur TeamSpeak 5/6 (6.0.0).", ts.Text);
            Assert.StartsWith("YACA-Plugin fehlt. Erst TeamSpeak 3", Punkt(wurzel, "yaca").Text);
        }

        [Fact]
        public void DirectXNurIn32Bit()
        {
            string wurzel = Testhilfe.NeueWurzel();
            // Only the System32 copy is deleted, which produces the detail that just the SysWOW64
            // one is left.
            File.Delete(Path.Combine(wurzel, "SYSTEM32", "X3DAudio1_7.dll"));
            Ergebnis dx = Punkt(wurzel, "directx");
            Assert.Equal("fehler", dx.Status);
            Assert.Equal("dx_seite", dx.AktionId);
            Assert.Contains("Nur die 32-Bit-Fassung (SysWOW64) ist da, TeamSpeak 64 Bit braucht die aus System32.", dx.Details);
        }

        [Fact]
        public void VcRedistIn32BitAnsichtOderFehlend()
        {
            string wurzel = Testhilfe.NeueWurzel();
            // null removes the 64-bit key, so the runtime must be found in the 32-bit view. The
            // stored version v14.38.1 shows up as 14.38.1.
            Testhilfe.Registry(wurzel, @"HKLM64\" + VcSchluessel, null);
            Testhilfe.Registry(wurzel, @"HKLM32\" + VcSchluessel, new Dictionary<string, object> { { "Installed", "1" }, { "Version", "v14.38.1" } });
            Assert.Equal("Visual C++ 2015–2022 (x64) ist installiert (14.38.1).", Punkt(wurzel, "vcredist").Text);

            // Replacing the value set drops Version too, and Installed becomes the number 0
            // instead of the string "1". The result is an error with the download page action.
            Testhilfe.Registry(wurzel, @"HKLM32\" + VcSchluessel, new Dictionary<string, object> { { "Installed", 0 } });
            Ergebnis vc = Punkt(wurzel, "vcredist");
            Assert.Equal("fehler", vc.Status);
            Assert.Equal("vc_seite", vc.AktionId);
        }
    }
}
