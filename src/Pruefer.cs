/*
 * Checks a Windows PC for the software needed to play on a FiveM server: GTA V Legacy, Steam,
 * FiveM, TeamSpeak 3 with the YACA plugin, the DirectX and Visual C++ runtimes, and Discord.
 * AllePruefen runs the checks in a fixed order, each wrapped by Sicher, and collects one Ergebnis
 * per check in a Pruefbericht. The GTA check gathers Fund records from Steam manifests, Epic
 * manifests, Rockstar registry values and titles.dat, and the FiveM ini, then merges them by
 * normalised path. The TeamSpeak and YACA checks share one Ts3Info, so the TeamSpeak search has to
 * run first. All registry, folder and process lookups go through Umgebung.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VelviRa
{
    // Prüft, was gebraucht wird, um NorvaDex zu spielen:
    // GTA V (Legacy, nicht Enhanced), TeamSpeak 3, YACA, DirectX, Laufzeiten, Steam, FiveM.
    // Probiert pro Prüfung mehrere Wege durch. Nichts wird installiert oder verändert.
    internal sealed class Pruefer
    {
        // Steam-Appids:    271590 = GTA V Legacy (gta5.exe),   3240220 = GTA V Enhanced (GTA5_Enhanced.exe).
        // Epic-Item-Ids:   '9d2d0eb64d5c44529cece33fe2a46482' = Legacy,  '8769e24080ea413b8ebca3f1b8c50951' = Enhanced.
        // Rockstar-Titel:  gta5 = Legacy,  gta5_gen9 = Enhanced.
        private const string EpicLegacy = "9d2d0eb64d5c44529cece33fe2a46482";
        private const string EpicEnhanced = "8769e24080ea413b8ebca3f1b8c50951";
        /// <summary>
        /// Windows file lookups ignore case, so these spellings also match a file named gta5.exe.
        /// </summary>
        private const string ExeLegacy = "GTA5.exe";
        private const string ExeEnhanced = "GTA5_Enhanced.exe";

        /// <summary>
        /// Supplies every registry value, special folder, process state and the test flag that the
        /// checks read.
        /// </summary>
        private readonly Umgebung _u;

        public Pruefer(Umgebung u) { _u = u; }

        // ------------------------------------------------------------------ Prüfung

        // Pfad zur steam.exe, wird bei der Steam-Prüfung gesetzt (sonst null).
        public string SteamExe { get; private set; }

        /// <summary>
        /// Results are added in the order gta, steam, fivem, teamspeak, yaca, directx, vcredist,
        /// discord. The Steam check sets SteamExe as a side effect, so that property only has a
        /// value after this call.
        /// </summary>
        public Pruefbericht AllePruefen()
        {
            var bericht = new Pruefbericht
            {
                Testmodus = _u.IstTest,
                Liste =
                {
                    Sicher("gta", "GTA V Legacy", Gta),
                    Sicher("steam", "Steam läuft", Steam),
                    Sicher("fivem", "FiveM", FiveM)
                }
            };

            // TeamSpeak und YACA teilen sich das Suchergebnis.
            var ts = new Ts3Info();
            // The TeamSpeak check fills ts.Ordner through Ts3Suchen and Yaca reads it, so Yaca
            // must be added after TeamSpeak. If the TeamSpeak check throws, Yaca may get an empty
            // folder list and then only searches the APPDATA plugin folder.
            bericht.Liste.Add(Sicher("teamspeak", "TeamSpeak 3", () => TeamSpeak(ts)));
            bericht.Liste.Add(Sicher("yaca", "YACA-Plugin", () => Yaca(ts)));

            bericht.Liste.Add(Sicher("directx", "DirectX-Laufzeit", DirectX));
            bericht.Liste.Add(Sicher("vcredist", "Visual C++ 2015–2022", VcRedist));
            bericht.Liste.Add(Sicher("discord", "Discord", Discord));
            return bericht;
        }

        /// <summary>
        /// Runs one check and stamps the fixed id onto its result. A title set by the check is
        /// kept; otherwise the given title is used. Any exception, including one from a registry or
        /// file access, becomes a "fehler" result carrying the exception message. This way one
        /// failing check never stops the others.
        /// </summary>
        private static Ergebnis Sicher(string id, string titel, Func<Ergebnis> pruefung)
        {
            try
            {
                var e = pruefung();
                e.Id = id;
                if (e.Titel == null) e.Titel = titel;
                return e;
            }
            catch (Exception ex)
            {
                return new Ergebnis
                {
                    Id = id, Titel = titel, Status = "fehler",
                    Text = "Prüfung ist abgebrochen: " + ex.Message,
                    Loesung = "Klick auf „Erneut prüfen“. Bleibt es rot, melde dich im Support."
                };
            }
        }

        // ------------------------------------------------------------------ GTA V Legacy

        private Ergebnis Gta()
        {
            // All four sources append to the same list. One folder can appear several times under
            // different sources; Gruppieren merges those below.
            var funde = new List<Fund>();
            SteamFunde(funde);
            EpicFunde(funde);
            RockstarFunde(funde);
            FiveMFund(funde);

            // Three classes: complete Legacy, Legacy folder without GTA5.exe, and complete
            // Enhanced. An Enhanced find without its exe fits none of them and is dropped.
            bool IstLegacy(Fund f) => !f.Enhanced && f.Vollstaendig;
            bool IstHalb(Fund f) => !f.Enhanced && !f.Vollstaendig;
            bool IstEnhanced(Fund f) => f.Enhanced && f.Vollstaendig;

            var legacy = Gruppieren(funde.Where(IstLegacy));
            var halb = Gruppieren(funde.Where(IstHalb));
            var enhanced = Gruppieren(funde.Where(IstEnhanced));

            // The default action opens the Steam shop. The ok branch clears it and the
            // Enhanced-only branch relabels it.
            var e = new Ergebnis { AktionId = "gta_shop", AktionText = "Steam-Shop öffnen" };

            // The priority is: any complete Legacy wins, even if Enhanced is also installed; next
            // comes an unfinished Legacy; then Enhanced only; otherwise nothing was found. For
            // example, Enhanced complete on Steam plus a Legacy folder without GTA5.exe on Epic
            // lands in the unfinished branch.
            if (legacy.Count > 0)
            {
                e.Status = "ok";
                e.AktionId = null;
                // The first entry follows source order, so Steam comes before Epic, Rockstar and
                // the FiveM setting.
                e.Text = "Gefunden über " + legacy[0].Quelle + ": " + legacy[0].Pfad;
                foreach (var f in legacy)
                    e.Details.Add("Legacy (" + f.Quelle + "): " + f.Pfad);
                foreach (var f in enhanced)
                    e.Details.Add("Enhanced ist auch installiert (" + f.Quelle + "). Stört nicht, FiveM nimmt Legacy.");
            }
            else if (halb.Count > 0)
            {
                e.Text = "GTA V Legacy ist angelegt, aber nicht fertig installiert (" + halb[0].Quelle + ").";
                e.Loesung = "Lass den Download in " + halb[0].Quelle + " fertig laufen und prüf dann erneut.";
                foreach (var f in halb)
                    e.Details.Add("Unvollständig (" + f.Quelle + "): " + f.Pfad + " – GTA5.exe fehlt");
            }
            else if (enhanced.Count > 0)
            {
                e.Text = "Du hast nur GTA V Enhanced. FiveM läuft nur mit der Legacy-Version.";
                e.Loesung = "Installiere zusätzlich „Grand Theft Auto V Legacy“ (Steam, Epic oder Rockstar: Bibliothek oder Shop).";
                e.AktionText = "Legacy im Steam-Shop";
                foreach (var f in enhanced)
                    e.Details.Add("Enhanced (" + f.Quelle + "): " + f.Pfad);
            }
            else
            {
                e.Text = "GTA V Legacy wurde nicht gefunden.";
                e.Loesung = "Installiere „Grand Theft Auto V Legacy“ über Steam, Epic oder den Rockstar Launcher.";
            }
            return e;
        }

        /// <summary>
        /// Merges finds whose paths are equal after Normal, keeping the first one's flags and its
        /// order of appearance. Each later source name is appended once. For example, Steam and
        /// then FiveM-Einstellung for "D:\Spiele\GTAV\" and "d:/spiele/gtav" give one entry with
        /// Quelle "Steam, FiveM-Einstellung".
        /// </summary>
        private static List<Fund> Gruppieren(IEnumerable<Fund> funde)
        {
            var ergebnis = new List<Fund>();
            foreach (var f in funde)
            {
                var vorhanden = ergebnis.FirstOrDefault(x => PfadGleich(x.Pfad, f.Pfad));
                if (vorhanden == null)
                    ergebnis.Add(new Fund { Pfad = f.Pfad, Quelle = f.Quelle, Enhanced = f.Enhanced, Vollstaendig = f.Vollstaendig });
                else if (vorhanden.Quelle.IndexOf(f.Quelle, StringComparison.OrdinalIgnoreCase) < 0)
                    vorhanden.Quelle += ", " + f.Quelle;
            }
            return ergebnis;
        }

        private static bool PfadGleich(string a, string b)
        {
            return string.Equals(Normal(a), Normal(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string Normal(string p)
        {
            // Blank or null input becomes an empty string, which callers use as "no path".
            if (string.IsNullOrWhiteSpace(p)) return "";
            // Trims spaces and surrounding quotes, turns forward slashes into backslashes and
            // makes the path absolute. If GetFullPath throws, for example on invalid characters,
            // the untrimmed input is kept.
            try { p = Path.GetFullPath(p.Trim().Trim('"').Replace('/', '\\')); } catch { }
            // Trailing backslashes are dropped so that "C:\Spiele\GTA V\" and "C:\Spiele\GTA V"
            // compare equal.
            return p.TrimEnd('\\');
        }

        // Liegt in „ordner“ die gta5.exe (oder – bei Enhanced – die GTA5_Enhanced.exe)?
        private void FundPruefen(List<Fund> funde, string ordner, string quelle, bool enhanced, bool zaehltAuchHalb = false)
        {
            // Blank or nonexistent folders produce no find.
            if (string.IsNullOrWhiteSpace(ordner)) return;
            ordner = Normal(ordner);
            if (!Directory.Exists(ordner)) return;

            // Checks for the exe that matches the requested version.
            bool da = File.Exists(Path.Combine(ordner, enhanced ? ExeEnhanced : ExeLegacy));
            // In the default mode, a folder without the expected exe is recorded only when a
            // Legacy search finds GTA5_Enhanced.exe there, and then as complete Enhanced. With
            // zaehltAuchHalb set, it is recorded as incomplete instead.
            if (!da && !zaehltAuchHalb)
            {
                // Liegt dort stattdessen die GTA5_Enhanced.exe, zählt der Ordner als Enhanced.
                if (!enhanced && File.Exists(Path.Combine(ordner, ExeEnhanced)))
                    funde.Add(new Fund { Pfad = ordner, Quelle = quelle, Enhanced = true, Vollstaendig = true });
                return;
            }
            funde.Add(new Fund { Pfad = ordner, Quelle = quelle, Enhanced = enhanced, Vollstaendig = da });
        }

        // ---- Steam

        private string SteamOrdner()
        {
            // Candidates in order: the per-user SteamPath, the machine InstallPath from both
            // registry views, then the two Program Files folders.
            var kandidaten = new[]
            {
                _u.RegText("HKCU", @"Software\Valve\Steam", "SteamPath"),
                _u.RegText("HKLM32", @"SOFTWARE\Valve\Steam", "InstallPath"),
                _u.RegText("HKLM64", @"SOFTWARE\Valve\Steam", "InstallPath"),
                Path.Combine(_u.Ordner("PROGRAMFILESX86"), "Steam"),
                Path.Combine(_u.Ordner("PROGRAMFILES"), "Steam")
            };
            // The first pass requires steam.exe. The second pass accepts a folder that only has
            // steamapps, so the Steam check can still leave SteamExe null. Returns null when
            // neither pass matches.
            foreach (var k in kandidaten)
            {
                var p = Normal(k);
                if (p.Length > 0 && File.Exists(Path.Combine(p, "steam.exe"))) return p;
            }
            foreach (var k in kandidaten)
            {
                var p = Normal(k);
                if (p.Length > 0 && Directory.Exists(Path.Combine(p, "steamapps"))) return p;
            }
            return null;
        }

        // VDF-Zeichenketten sind mit Backslash geschützt: "C:\\Spiele" → C:\Spiele
        private static string VdfText(string s) => s.Replace("\\\\", "\\").Replace("\\\"", "\"");

        // Alle Steam-Bibliotheken: der Steam-Ordner selbst, plus was in den libraryfolders.vdf steht.
        private List<string> SteamBibliotheken(string steam)
        {
            // The Steam folder itself is always searched first, then every library listed in
            // either known libraryfolders.vdf.
            var liste = new List<string> { steam };
            foreach (var vdf in new[]
            {
                Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                Path.Combine(steam, "config", "libraryfolders.vdf")
            })
            {
                if (!File.Exists(vdf)) continue;
                var text = File.ReadAllText(vdf);
                // The current format lists each library under a "path" key.
                foreach (Match m in VdfPfad.Matches(text))
                    liste.Add(VdfText(m.Groups[1].Value));
                // uralte Fassung: "1" "D:\\Spiele"
                foreach (Match m in VdfAlt.Matches(text))
                {
                    var p = VdfText(m.Groups[1].Value);
                    // In the old numbered format, only values that look like a drive path or a UNC
                    // path count, so numbered entries with other values are skipped.
                    if (p.Contains(":\\") || p.StartsWith(@"\\")) liste.Add(p);
                }
            }
            // Normalises the paths, drops empty ones and removes case-insensitive duplicates, so
            // the Steam folder listed again in the vdf is searched only once.
            return liste.Select(Normal).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private void SteamFunde(List<Fund> funde)
        {
            var steam = SteamOrdner();
            // Without a Steam folder there are no Steam finds.
            if (steam == null) return;

            foreach (var lib in SteamBibliotheken(steam))
            {
                foreach (var (appid, enhanced, name) in new[]
                {
                    ("271590", false, "Grand Theft Auto V"),
                    ("3240220", true, "Grand Theft Auto V Enhanced")
                })
                {
                    // An appmanifest file means Steam has the app registered in this library,
                    // whether or not the download has finished.
                    var manifest = Path.Combine(lib, "steamapps", "appmanifest_" + appid + ".acf");
                    if (!File.Exists(manifest)) continue;
                    var inhalt = File.ReadAllText(manifest);
                    var m = AcfInstallDir.Match(inhalt);
                    // The folder under steamapps\common comes from "installdir", falling back to
                    // the default name. For example, D:\SteamLibrary with installdir "Grand Theft
                    // Auto V" gives D:\SteamLibrary\steamapps\common\Grand Theft Auto V.
                    var spiel = Path.Combine(lib, "steamapps", "common", m.Success ? VdfText(m.Groups[1].Value) : name);
                    bool da = File.Exists(Path.Combine(spiel, enhanced ? ExeEnhanced : ExeLegacy));
                    // Recorded even when the exe is missing. A Legacy manifest without GTA5.exe
                    // therefore ends up in the "unfinished" class in Gta.
                    funde.Add(new Fund { Pfad = spiel, Quelle = "Steam", Enhanced = enhanced, Vollstaendig = da });
                }
            }
        }

        // ---- Epic Games
        // Manifeste: %ProgramData%\Epic\EpicGamesLauncher\Data\Manifests\*.item (JSON).
        private void EpicFunde(List<Fund> funde)
        {
            var ordner = Path.Combine(_u.Ordner("PROGRAMDATA"), "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(ordner)) return;

            // Each .item file is one JSON manifest. Unreadable or malformed files are skipped.
            foreach (var datei in Directory.GetFiles(ordner, "*.item"))
            {
                Dictionary<string, object> m;
                try { m = Json.LesenObjekt(File.ReadAllText(datei)); }
                catch { continue; }

                var appName = Json.Text(m, "AppName") ?? "";
                var anzeige = Json.Text(m, "DisplayName") ?? "";
                var installLocation = Json.Text(m, "InstallLocation");
                var start = Json.Text(m, "LaunchExecutable") ?? "";
                var hauptspiel = Json.Text(m, "MainGameAppName");

                // Zusatzinhalte (MainGameAppName zeigt auf ein anderes Spiel) überspringen.
                bool bekanntesSpiel = string.IsNullOrEmpty(hauptspiel)
                                      || string.Equals(hauptspiel, appName, StringComparison.OrdinalIgnoreCase);
                // GTA is recognised by one of the two item ids, or by a display name containing
                // "Grand Theft Auto V", "GTA V" or "GTAV" as a whole word.
                bool gtaTitel = appName.Equals(EpicLegacy, StringComparison.OrdinalIgnoreCase)
                                || appName.Equals(EpicEnhanced, StringComparison.OrdinalIgnoreCase)
                                || Regex.IsMatch(anzeige, @"Grand Theft Auto V\b|\bGTA ?V\b", RegexOptions.IgnoreCase);
                if (!bekanntesSpiel || !gtaTitel || string.IsNullOrEmpty(installLocation)) continue;

                // Counts as Enhanced if the item id, the display name or the launch executable
                // says so. The Legacy item id overrides this on the next line.
                bool enhanced = appName.Equals(EpicEnhanced, StringComparison.OrdinalIgnoreCase)
                                || anzeige.IndexOf("Enhanced", StringComparison.OrdinalIgnoreCase) >= 0
                                || start.IndexOf("Enhanced", StringComparison.OrdinalIgnoreCase) >= 0;
                if (appName.Equals(EpicLegacy, StringComparison.OrdinalIgnoreCase)) enhanced = false;

                // Epic's own incomplete flag makes the find incomplete even when the exe is
                // present.
                bool unvollstaendig = Json.Wahr(m, "bIsIncompleteInstall");
                var spiel = Normal(installLocation);
                // A manifest pointing at a deleted folder produces no find.
                if (!Directory.Exists(spiel)) continue;
                bool da = File.Exists(Path.Combine(spiel, enhanced ? ExeEnhanced : ExeLegacy));
                // A folder classed as Legacy that only holds GTA5_Enhanced.exe is reclassed as
                // Enhanced with its exe present.
                if (!enhanced && !da && File.Exists(Path.Combine(spiel, ExeEnhanced)))
                {
                    enhanced = true;
                    da = true;
                }
                funde.Add(new Fund
                {
                    Pfad = spiel,
                    Quelle = "Epic Games",
                    Enhanced = enhanced,
                    Vollstaendig = da && !unvollstaendig
                });
            }
        }

        // ---- Rockstar Games Launcher

        private void RockstarFunde(List<Fund> funde)
        {
            // Registrierungseinträge von Rockstar, je Version und Vertriebsweg.
            var einzeln = new[]
            {
                ("HKLM32", @"SOFTWARE\Rockstar Games\Grand Theft Auto V", "InstallFolder", false, "Rockstar Games Launcher"),
                ("HKLM32", @"SOFTWARE\Rockstar Games\Grand Theft Auto V", "InstallFolderEpic", false, "Epic Games"),
                ("HKLM64", @"SOFTWARE\Rockstar Games\Grand Theft Auto V", "InstallFolderEpic", false, "Epic Games"),
                ("HKLM32", @"SOFTWARE\Rockstar Games\Grand Theft Auto V", "InstallFolderSteam", false, "Steam"),
                ("HKLM32", @"SOFTWARE\Rockstar Games\Grand Theft Auto V", "InstallFolderXboxPc", false, "Xbox-App"),
                ("HKLM32", @"SOFTWARE\Rockstar Games\GTAV", "InstallFolderSteam", false, "Steam"),
                ("HKLM32", @"SOFTWARE\Rockstar Games\GTAV Enhanced", "InstallFolder", true, "Rockstar Games Launcher"),
                ("HKLM32", @"SOFTWARE\Rockstar Games\GTAV Enhanced", "InstallFolderEpic", true, "Epic Games"),
                ("HKLM32", @"SOFTWARE\Rockstar Games\GTAV Enhanced", "InstallFolderXboxPc", true, "Xbox-App"),
                ("HKLM32", @"SOFTWARE\Rockstar Games\GTA V Enhanced", "InstallFolderSteam", true, "Steam")
            };
            // Each value is read and blank ones are skipped. Every hit goes through FundPruefen,
            // so it only counts if the folder and an exe exist.
            foreach (var (hive, key, wert, enhanced, quelle) in einzeln)
            {
                var ordner = _u.RegText(hive, key, wert);
                if (string.IsNullOrWhiteSpace(ordner)) continue;
                FundPruefen(funde, ordner, quelle, enhanced);
                // „…\Grand Theft Auto V\GTAV“ → der Ordner darüber ist der eigentliche Spielordner.
                var n = Normal(ordner);
                // When the value ends in "\GTAV", the parent folder is checked as well, with the
                // last five characters removed. For example, "C:\Spiele\Grand Theft Auto V\GTAV"
                // also checks "C:\Spiele\Grand Theft Auto V".
                if (n.EndsWith(@"\GTAV", StringComparison.OrdinalIgnoreCase))
                    FundPruefen(funde, n.Substring(0, n.Length - 5), quelle, enhanced);
            }

            // Zusätzlich die Titelliste des Rockstar Games Launchers.
            foreach (var (kennung, ordner) in RockstarTitel(Path.Combine(_u.Ordner("PROGRAMDATA"), "Rockstar Games", "Launcher", "titles.dat")))
            {
                // Only the two GTA title ids are used; every other launcher title is ignored.
                if (kennung == "gta5")
                    FundPruefen(funde, ordner, "Rockstar Games Launcher", false);
                else if (kennung == "gta5_gen9")
                    FundPruefen(funde, ordner, "Rockstar Games Launcher", true);
            }
        }

        // titles.dat wird mit AES/CBC entschlüsselt; nach 16 Byte Vorspann folgt JSON mit der
        // Titelliste (tl), je Titel Kennung (ti) und Installationsverzeichnis (il).
        private static IEnumerable<(string kennung, string ordner)> RockstarTitel(string datei)
        {
            // Returns an empty list when the file is missing, when decryption or JSON parsing
            // throws (caught below), or when the decrypted data is 16 bytes or shorter.
            var liste = new List<(string, string)>();
            if (!File.Exists(datei)) return liste;
            try
            {
                byte[] roh = File.ReadAllBytes(datei);
                using (var aes = System.Security.Cryptography.Aes.Create())
                {
                    aes.Key = new byte[32];
                    aes.IV = new byte[16];
                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                    aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    using (var entschl = aes.CreateDecryptor())
                    {
                        // Throws on data that is not a whole number of blocks or on bad padding;
                        // the outer catch turns that into an empty list.
                        byte[] klar = entschl.TransformFinalBlock(roh, 0, roh.Length);
                        if (klar.Length <= 16) return liste;
                        // Skips the 16-byte lead-in and decodes the rest as UTF-8 JSON.
                        var m = Json.LesenObjekt(System.Text.Encoding.UTF8.GetString(klar, 16, klar.Length - 16));
                        // "tl" must parse as an array of objects. Entries lacking either "ti" or
                        // "il" are left out.
                        if (m.TryGetValue("tl", out var obj) && obj is object[] titel)
                            foreach (var einTitel in titel)
                                if (einTitel is Dictionary<string, object> t)
                                {
                                    var kennung = Json.Text(t, "ti");
                                    var ordner = Json.Text(t, "il");
                                    if (!string.IsNullOrEmpty(kennung) && !string.IsNullOrEmpty(ordner))
                                        liste.Add((kennung, ordner));
                                }
                    }
                }
            }
            catch { }
            return liste;
        }

        // ---- FiveM-Einstellungen

        // Der FiveM-Launcher merkt sich den Pfad zur Legacy-Installation in der CitizenFX.ini.
        private void FiveMFund(List<Fund> funde)
        {
            // Each line that starts with IVPath=, ignoring case and surrounding spaces, yields one
            // folder. Substring(7) drops the key, so "IVPath=D:\Spiele\GTAV" gives
            // "D:\Spiele\GTAV".
            var ini = Path.Combine(_u.Ordner("LOCALAPPDATA"), "FiveM", "FiveM.app", "CitizenFX.ini");
            if (!File.Exists(ini)) return;
            foreach (var zeile in File.ReadAllLines(ini))
            {
                var t = zeile.Trim();
                if (t.StartsWith("IVPath=", StringComparison.OrdinalIgnoreCase))
                    FundPruefen(funde, t.Substring(7), "FiveM-Einstellung", false);
            }
        }

        private Ergebnis Steam()
        {
            var steam = SteamOrdner();
            // Set only when the folder really holds steam.exe. A folder that SteamOrdner accepted
            // only for its steamapps leaves SteamExe null.
            SteamExe = steam != null && File.Exists(Path.Combine(steam, "steam.exe")) ? Path.Combine(steam, "steam.exe") : null;
            var e = new Ergebnis();
            // The running process is checked first, so Steam counts as ok whenever it runs, even
            // if no installation folder was found.
            if (_u.ProzessLaeuft("steam"))
            {
                e.Status = "ok";
                e.Text = "Steam läuft. Der Server verlangt Steam beim Verbinden.";
            }
            else if (SteamExe != null)
            {
                e.Text = "Steam ist zu. Der Server verlangt Steam beim Verbinden.";
                e.Loesung = "Starte Steam und melde dich an, bevor du verbindest.";
                e.AktionId = "steam_starten";
                e.AktionText = "Steam starten";
            }
            else
            {
                e.Text = "Steam ist nicht installiert. Der Server verlangt Steam – auch wenn du GTA über Epic oder Rockstar hast.";
                e.Loesung = "Installiere Steam, melde dich an und lass es beim Spielen offen.";
                e.AktionId = "steam_laden";
                e.AktionText = "Steam herunterladen";
            }
            return e;
        }

        private Ergebnis FiveM()
        {
            // Only FiveM.exe under LOCALAPPDATA\FiveM is checked.
            var exe = Path.Combine(_u.Ordner("LOCALAPPDATA"), "FiveM", "FiveM.exe");
            var e = new Ergebnis();
            if (File.Exists(exe))
            {
                e.Status = "ok";
                e.Text = "FiveM ist installiert.";
                e.Details.Add(exe);
            }
            else
            {
                e.Text = "FiveM fehlt.";
                e.Loesung = "Lade FiveM von fivem.net, installiere es und starte es einmal.";
                e.AktionId = "fivem_seite";
                e.AktionText = "FiveM herunterladen";
            }
            return e;
        }

        // ------------------------------------------------------------------ TeamSpeak

        // DisplayIcon kann „"pfad\exe",0“ oder „pfad\exe,0“ sein, UninstallString Anführungszeichen tragen.
        private static string OrdnerAusExePfad(string s)
        {
            // Returns null for blank input. For example, "\"C:\Program Files\TeamSpeak 3
            // Client\ts3client_win64.exe\",0" becomes C:\Program Files\TeamSpeak 3 Client.
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            if (s.StartsWith("\""))
            {
                // Everything after the closing quote, such as ",0" or arguments, is dropped.
                // Without a closing quote, only the quote characters are stripped.
                int ende = s.IndexOf('"', 1);
                s = ende > 0 ? s.Substring(1, ende - 1) : s.Trim('"');
            }
            int komma = s.LastIndexOf(",", StringComparison.Ordinal);
            // An icon index like ",0" is cut only when digits alone follow the comma and the comma
            // sits after position 2, past a drive prefix.
            if (komma > 2 && s.Substring(komma + 1).Trim().All(char.IsDigit)) s = s.Substring(0, komma);
            // GetDirectoryName throws on invalid characters; that case also yields null.
            try { return Path.GetDirectoryName(s); } catch { return null; }
        }

        private static bool Ts3ExeDa(string ordner)
        {
            // Either the 64-bit or the 32-bit client exe is enough.
            return !string.IsNullOrEmpty(ordner)
                   && (File.Exists(Path.Combine(ordner, "ts3client_win64.exe"))
                       || File.Exists(Path.Combine(ordner, "ts3client_win32.exe")));
        }

        // Sucht TeamSpeak-3-Clients über die Uninstall-Einträge, die Client-Registrierung und die
        // üblichen Programmverzeichnisse. Ein Verzeichnis zählt erst, wenn die Exe wirklich da ist.
        private void Ts3Suchen(Ts3Info info)
        {
            // Collects possible folders from three sources. Only those that hold a client exe end
            // up in info.Ordner, in source order, so Ordner[0] comes from the earliest source.
            var kandidaten = new List<string>();

            // 1) Uninstall-Einträge – liefern auch Versionsnummer und Installationsort.
            foreach (var hive in new[] { "HKLM64", "HKLM32", "HKCU" })
            {
                foreach (var basis in UninstallPfade)
                {
                    foreach (var unter in _u.RegUnterschluessel(hive, basis))
                    {
                        string pfad = basis + @"\" + unter;
                        var anzeige = _u.RegText(hive, pfad, "DisplayName") ?? "";
                        if (anzeige.IndexOf("TeamSpeak", StringComparison.OrdinalIgnoreCase) < 0) continue;

                        var ver = _u.RegText(hive, pfad, "DisplayVersion");
                        // An entry counts as TeamSpeak 3 if its name contains "TeamSpeak 3" or its
                        // version starts with "3.".
                        bool dreier = anzeige.IndexOf("TeamSpeak 3", StringComparison.OrdinalIgnoreCase) >= 0
                                      || (ver != null && ver.StartsWith("3."));
                        // Other TeamSpeak entries, except server entries, mark a newer client.
                        // When several exist, the version of the last one read is kept.
                        if (!dreier)
                        {
                            // TeamSpeak 5/6 hat einen anderen Produktnamen (zum Beispiel „TeamSpeak“).
                            if (anzeige.IndexOf("Server", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                info.Neueres = true;
                                info.NeueresVersion = ver;
                            }
                            continue;
                        }

                        // The location fallback order is InstallLocation, then the DisplayIcon
                        // path, then the UninstallString path.
                        var ort = _u.RegText(hive, pfad, "InstallLocation");
                        if (string.IsNullOrWhiteSpace(ort)) ort = OrdnerAusExePfad(_u.RegText(hive, pfad, "DisplayIcon"));
                        if (string.IsNullOrWhiteSpace(ort)) ort = OrdnerAusExePfad(_u.RegText(hive, pfad, "UninstallString"));
                        var normal = Normal(ort);
                        if (Ts3ExeDa(normal))
                        {
                            kandidaten.Add(normal);
                            // The version of the first uninstall entry whose folder really holds
                            // the exe wins.
                            if (info.Version == null && !string.IsNullOrWhiteSpace(ver)) info.Version = ver.Trim();
                        }
                    }
                }
            }

            // 2) Installationsverzeichnis des Clients.
            foreach (var hive in new[] { "HKCU", "HKLM64", "HKLM32" })
            {
                // The folder is read from the key's default (unnamed) value.
                var ort = _u.RegText(hive, @"Software\TeamSpeak 3 Client", "");
                if (Ts3ExeDa(Normal(ort)))
                {
                    kandidaten.Add(Normal(ort));
                    // ConfigLocation "1" is recorded as config kept in the program folder.
                    if (_u.RegText(hive, @"Software\TeamSpeak 3 Client", "ConfigLocation") == "1")
                        info.KonfigImProgrammordner = true;
                }
            }

            // 3) Übliche Programmverzeichnisse.
            kandidaten.Add(Path.Combine(_u.Ordner("PROGRAMFILES"), "TeamSpeak 3 Client"));
            kandidaten.Add(Path.Combine(_u.Ordner("PROGRAMFILESX86"), "TeamSpeak 3 Client"));
            kandidaten.Add(Path.Combine(_u.Ordner("LOCALAPPDATA"), "Programs", "TeamSpeak 3 Client"));

            // Duplicates are removed after normalising, and each folder is checked for the exe
            // again before it is kept.
            foreach (var ordner in kandidaten.Select(Normal).Distinct(StringComparer.OrdinalIgnoreCase))
                if (Ts3ExeDa(ordner)) info.Ordner.Add(ordner);

            // 4) Version notfalls aus der Datei selbst.
            if (info.Version == null)
                foreach (var ordner in info.Ordner)
                {
                    // Fallback when no uninstall entry gave a version: read the exe's product or
                    // file version, preferring the 64-bit exe. The first folder that yields a
                    // version wins, and read errors are skipped.
                    try
                    {
                        var fi = FileVersionInfo.GetVersionInfo(Path.Combine(
                            ordner, File.Exists(Path.Combine(ordner, "ts3client_win64.exe")) ? "ts3client_win64.exe" : "ts3client_win32.exe"));
                        var v = fi.ProductVersion ?? fi.FileVersion;
                        if (!string.IsNullOrWhiteSpace(v)) { info.Version = v.Trim(); break; }
                    }
                    catch { }
                }

            // 5) Hinweis auf das neue TeamSpeak 6.
            if (File.Exists(Path.Combine(_u.Ordner("LOCALAPPDATA"), "Programs", "TeamSpeak", "TeamSpeak.exe")))
                info.Neueres = true;
        }

        // Versionen wie „3.6.2“ oder „v3.6.2“ lesen.
        private static Version VersionLesen(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Takes the first run of two to four dot-separated numbers. "v3.6.2" gives 3.6.2,
            // while "3" alone or a number too large for Version gives null.
            var m = Regex.Match(s, @"\d+(\.\d+){1,3}");
            return m.Success && Version.TryParse(m.Value, out var v) ? v : null;
        }

        private Ergebnis TeamSpeak(Ts3Info info)
        {
            // The search appends to info's lists, so it runs once per fresh Ts3Info created in
            // AllePruefen.
            Ts3Suchen(info);
            var e = new Ergebnis();
            if (info.Ordner.Count > 0)
            {
                var ver = VersionLesen(info.Version);
                string v = info.Version != null ? " " + info.Version : "";
                e.Details.Add(info.Ordner[0]);
                // Only a readable version below 3.6 warns; for example 3.5.6 warns. An unknown
                // version counts as ok.
                if (ver != null && ver < new Version(3, 6))
                {
                    e.Status = "warnung";
                    e.Text = "TeamSpeak 3" + v + " ist zu alt für YACA.";
                    e.Loesung = "Installiere TeamSpeak 3.6.2 (damit ist YACA getestet).";
                    e.AktionId = "ts3_seite";
                    e.AktionText = "TeamSpeak 3 laden";
                }
                else
                {
                    e.Status = "ok";
                    e.Text = "TeamSpeak 3" + v + " ist installiert.";
                    // Any readable version that is not equal to Version 3.6.2 adds the hint that
                    // 3.6.2 is the tested one.
                    if (ver != null && ver != new Version(3, 6, 2))
                        e.Details.Add("Getestet ist 3.6.2.");
                }
                if (info.Neueres)
                    e.Details.Add("TeamSpeak 5/6 ist zusätzlich installiert. Für NorvaDex nimmst du TeamSpeak 3.");
            }
            else if (info.Neueres)
            {
                // Reached when no TeamSpeak 3 folder holds an exe but a TeamSpeak 5/6 entry or exe
                // was found.
                e.Text = "Du hast nur TeamSpeak 5/6" + (info.NeueresVersion != null ? " (" + info.NeueresVersion + ")" : "") + ". YACA läuft nur mit TeamSpeak 3.";
                e.Loesung = "Installiere zusätzlich TeamSpeak 3 (3.6.2). Beide können nebeneinander laufen.";
                e.AktionId = "ts3_seite";
                e.AktionText = "TeamSpeak 3 laden";
            }
            else
            {
                e.Text = "TeamSpeak 3 ist nicht installiert. Ohne geht kein Sprachchat im Spiel.";
                e.Loesung = "Lade den TeamSpeak 3 Client (3.6.2) und installiere ihn.";
                e.AktionId = "ts3_seite";
                e.AktionText = "TeamSpeak 3 laden";
            }
            return e;
        }

        // YACA: Plugin liegt in %APPDATA%\TS3Client\plugins, <TS3-Ordner>\config\plugins oder <TS3-Ordner>\plugins.
        private Ergebnis Yaca(Ts3Info info)
        {
            // Search order: the per-user APPDATA plugin folder first, then config\plugins and
            // plugins inside each TeamSpeak 3 folder.
            var orte = new List<string> { Path.Combine(_u.Ordner("APPDATA"), "TS3Client", "plugins") };
            foreach (var o in info.Ordner)
            {
                orte.Add(Path.Combine(o, "config", "plugins"));
                orte.Add(Path.Combine(o, "plugins"));
            }

            // The download action stays set for every "missing" outcome and is cleared only on
            // success.
            var e = new Ergebnis { AktionId = "yaca_seite", AktionText = "YACA herunterladen" };
            foreach (var ordner in orte.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(ordner)) continue;
                // The first yaca*.dll in the first existing folder that has one counts as
                // installed, and the method returns at once.
                var datei = Directory.GetFiles(ordner, "yaca*.dll").FirstOrDefault();
                if (datei != null)
                {
                    e.Status = "ok";
                    e.Text = "YACA-Plugin ist da (" + Path.GetFileName(datei) + ").";
                    e.Details.Add(datei);
                    e.Details.Add("Falls TeamSpeak es trotzdem nicht lädt: Einstellungen → Plugins → YACA anhaken.");
                    e.AktionId = null;
                    return e;
                }
            }

            // The wording depends on whether the TeamSpeak check found any client folder.
            if (info.Ordner.Count == 0)
            {
                e.Text = "YACA-Plugin fehlt. Erst TeamSpeak 3 installieren, dann das Plugin.";
                e.Loesung = "Nach TeamSpeak 3: Plugin laden, Datei doppelklicken, in TeamSpeak bestätigen.";
            }
            else
            {
                e.Text = "YACA-Plugin fehlt. Ohne Plugin hörst du im Spiel niemanden.";
                e.Loesung = "Plugin laden, Datei doppelklicken und in TeamSpeak bestätigen.";
            }
            return e;
        }

        // ------------------------------------------------------------------ DirectX & Co.

        private Ergebnis DirectX()
        {
            // The DirectX runtime counts as present when X3DAudio1_7.dll is in System32. SysWOW64
            // is checked only on 64-bit Windows.
            bool da = File.Exists(Path.Combine(_u.Ordner("SYSTEM32"), "X3DAudio1_7.dll"));
            bool dazu = _u.Ist64BitWindows && File.Exists(Path.Combine(_u.Ordner("SYSWOW64"), "X3DAudio1_7.dll"));
            var e = new Ergebnis();
            if (da)
            {
                e.Status = "ok";
                e.Text = "DirectX-Laufzeit ist da (X3DAudio1_7.dll).";
                // A missing 32-bit copy only adds a note and does not change the ok status.
                if (_u.Ist64BitWindows && !dazu)
                    e.Details.Add("Die 32-Bit-Fassung in SysWOW64 fehlt. Für TeamSpeak 64 Bit egal.");
            }
            else
            {
                e.Text = "X3DAudio1_7.dll fehlt. Dann meldet TeamSpeak „Failed to open plugin“ und YACA startet nicht.";
                e.Loesung = "Öffne die offizielle Microsoft-Seite, lade die DirectX-Laufzeit herunter und starte sie selbst (dauert 1–2 Minuten).";
                e.AktionId = "dx_seite";
                e.AktionText = "DirectX-Seite öffnen";
                // Explains the case where only the 32-bit copy exists and still reports the
                // runtime as missing.
                if (dazu)
                    e.Details.Add("Nur die 32-Bit-Fassung (SysWOW64) ist da, TeamSpeak 64 Bit braucht die aus System32.");
            }
            return e;
        }

        private Ergebnis VcRedist()
        {
            string ver = null;
            bool da = false;
            // Checks the x64 runtime key in both registry views. "Installed" must convert to "1",
            // so a DWORD 1 matches, and the version is read from the same hive that matched.
            foreach (var hive in new[] { "HKLM64", "HKLM32" })
            {
                var installiert = _u.RegWert(hive, @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", "Installed");
                if (installiert != null && Convert.ToString(installiert, CultureInfo.InvariantCulture) == "1")
                {
                    da = true;
                    ver = _u.RegText(hive, @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", "Version");
                    break;
                }
            }
            var e = new Ergebnis();
            if (da)
            {
                e.Status = "ok";
                // A leading "v" is trimmed from the version text before it is shown.
                e.Text = "Visual C++ 2015–2022 (x64) ist installiert" + (string.IsNullOrEmpty(ver) ? "." : " (" + ver.TrimStart('v') + ").");
            }
            else
            {
                e.Text = "Visual C++ 2015–2022 (x64) fehlt. FiveM und Plugins brauchen das.";
                e.Loesung = "Öffne die offizielle Microsoft-Seite, lade „vc_redist.x64.exe“ herunter und starte sie selbst (dauert unter einer Minute).";
                e.AktionId = "vc_seite";
                e.AktionText = "Visual-C++-Seite öffnen";
            }
            return e;
        }

        private Ergebnis Discord()
        {
            // Pflicht false marks Discord as optional, and a missing Discord gives "warnung"
            // rather than a failure.
            var e = new Ergebnis { Pflicht = false };
            // Any of the three client process names counts.
            if (_u.ProzessLaeuft("Discord", "DiscordPTB", "DiscordCanary"))
            {
                e.Status = "ok";
                e.Text = "Discord läuft.";
            }
            else
            {
                e.Status = "warnung";
                e.Text = "Discord läuft nicht. Kein Muss, aber dort laufen Einreise, Support und News.";
                e.Loesung = "Tritt dem NorvaDex-Discord bei.";
                e.AktionId = "discord_beitreten";
                e.AktionText = "Discord öffnen";
            }
            return e;
        }

        // ------------------------------------------------------------------ Muster

        private static readonly Regex VdfPfad = new Regex("\"path\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a whole line of the form "&lt;digits&gt;" "&lt;value&gt;". Multiline makes ^ and
        /// $ work per line, and the \s* before $ absorbs the \r of CRLF line endings.
        /// </summary>
        private static readonly Regex VdfAlt = new Regex("^\\s*\"\\d+\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*$", RegexOptions.Multiline);
        /// <summary>
        /// Takes the first "installdir" value. Backslash escapes inside the quotes keep an escaped
        /// quote from ending the match.
        /// </summary>
        private static readonly Regex AcfInstallDir = new Regex("\"installdir\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase);

        /// <summary>
        /// Searched under each of the three hive names that Ts3Suchen passes to Umgebung.
        /// </summary>
        private static readonly string[] UninstallPfade =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        // Ein gefundener Spielordner.
        private sealed class Fund
        {
            /// <summary>
            /// Pfad is a normalised folder. Quelle holds one source name, or a comma-joined list
            /// after Gruppieren. Vollstaendig means the expected exe was found, and for Epic also
            /// that the manifest is not flagged incomplete.
            /// </summary>
            public string Pfad;
            public string Quelle;
            public bool Enhanced;
            public bool Vollstaendig;
        }

        /// <summary>
        /// One instance is shared by the TeamSpeak and YACA checks and filled only by Ts3Suchen.
        /// </summary>
        private sealed class Ts3Info
        {
            public string Version;          // Produktversion des TeamSpeak-3-Clients
            public bool Neueres;            // TeamSpeak 5/6 ist zusätzlich da.
            /// <summary>
            /// The version of the last TeamSpeak 5/6 uninstall entry read, if it had one.
            /// </summary>
            public string NeueresVersion;
            /// <summary>
            /// Set when the client key's ConfigLocation is "1".
            /// </summary>
            public bool KonfigImProgrammordner;
            /// <summary>
            /// Folders that hold a TeamSpeak 3 client exe, in search order and without duplicates.
            /// </summary>
            public readonly List<string> Ordner = new List<string>();
        }
    }
}
