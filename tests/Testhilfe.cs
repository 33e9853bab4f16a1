/*
 * Shared helpers for the tests: each test works on its own copy of stubs/testwurzel, edits files
 * and registry.json in it, and can start the built VelviRa.exe as a process. The static
 * constructor points the program's environment variables at a temporary Trocken file and at the
 * local Testserver, then starts the server, so anything reading them later sees the test values.
 * Test parallelization is switched off for the assembly, so these process-wide variables and the
 * single Trocken file serve one test at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelviRa.Tests
{
    /// <summary>Testwurzeln, der Start des Programms und die Umgebung der Tests.</summary>
    internal static class Testhilfe
    {
        /// <summary>
        /// Static field initializers run in textual order before the static constructor body, so
        /// Repo and Trocken are set by the time the variables are written.
        /// </summary>
        public static readonly string Repo = RepoSuchen();

        /// <summary>Hierhin schreibt Aktionen statt zu öffnen (FLL_TROCKEN).</summary>
        public static readonly string Trocken = Path.Combine(Path.GetTempPath(), "velvira-trocken-" + Guid.NewGuid().ToString("N") + ".txt");

        static Testhilfe()
        {
            // Set before Aktionen and Ziele read them.
            Environment.SetEnvironmentVariable("FLL_TROCKEN", Trocken);
            // Reading Testserver.Basis runs Testserver's own initializers, which pick its port,
            // before the listener is started below.
            Environment.SetEnvironmentVariable("FLL_STATUS_URL", Testserver.Basis + "status");
            Environment.SetEnvironmentVariable("FLL_WEB_BASIS", Testserver.Basis + "web/");
            Environment.SetEnvironmentVariable("FLL_PING_HOST", "127.0.0.1");
            Testserver.Starten();
        }

        /// <summary>Die Zeilen, die Aktionen seit dem letzten Aufruf geschrieben hat.</summary>
        public static string[] TrockenZeilen()
        {
            // No file means nothing was written since the last call. Deleting after reading makes
            // the next call return only new lines.
            if (!File.Exists(Trocken)) return new string[0];
            string[] zeilen = File.ReadAllLines(Trocken);
            File.Delete(Trocken);
            return zeilen;
        }

        private static string RepoSuchen()
        {
            string ordner = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(ordner, "VelviRa.csproj"))) ordner = Path.GetDirectoryName(ordner.TrimEnd('/', '\\'));
            return ordner;
        }

        /// <summary>Eine frische Kopie von stubs/testwurzel.</summary>
        public static string NeueWurzel()
        {
            // A new GUID per call keeps each test's copy apart from every other.
            string ziel = Path.Combine(Path.GetTempPath(), "velvira-test-" + Guid.NewGuid().ToString("N"));
            Kopieren(Path.Combine(Repo, "stubs", "testwurzel"), ziel);
            return ziel;
        }

        private static void Kopieren(string von, string nach)
        {
            Directory.CreateDirectory(nach);
            // File.Copy without overwrite throws on an existing file, which cannot happen in the
            // freshly named target.
            foreach (string datei in Directory.GetFiles(von)) File.Copy(datei, Path.Combine(nach, Path.GetFileName(datei)));
            foreach (string unter in Directory.GetDirectories(von)) Kopieren(unter, Path.Combine(nach, Path.GetFileName(unter)));
        }

        /// <summary>Legt eine leere Datei unter der Wurzel an.</summary>
        public static string Anlegen(string wurzel, string pfad, string inhalt = "")
        {
            string datei = Path.Combine(wurzel, pfad);
            Directory.CreateDirectory(Path.GetDirectoryName(datei));
            File.WriteAllText(datei, inhalt);
            return datei;
        }

        /// <summary>Ändert registry.json der Wurzel: null als Werte löscht den Schlüssel.</summary>
        public static void Registry(string wurzel, string schluessel, Dictionary<string, object> werte)
        {
            string datei = Path.Combine(wurzel, "registry.json");
            Dictionary<string, object> reg = Json.LesenObjekt(File.ReadAllText(datei));
            // The given values replace the key's whole entry; they are not merged with the old
            // ones.
            if (werte == null) reg.Remove(schluessel); else reg[schluessel] = werte;
            File.WriteAllText(datei, Json.Schreiben(reg));
        }

        /// <summary>Startet VelviRa.exe (unter Mono) wie von der Kommandozeile.</summary>
        public static int Starten(out string ausgabe, params string[] args)
        {
            // The configuration is the name of the folder above the test output. For example,
            // bin/Debug/net48 gives Debug, so the program is taken from Repo/bin/Debug/net48.
            string konfiguration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Parent.Name;
            string exe = Path.Combine(Repo, "bin", konfiguration, "net48", "VelviRa.exe");
            // Under Mono the exe is passed to mono as its first argument. Every argument is
            // wrapped in double quotes.
            bool mono = Type.GetType("Mono.Runtime") != null;
            string argumente = string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""));
            ProcessStartInfo psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + argumente : argumente)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child while the test waits for it.
                ausgabe = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
