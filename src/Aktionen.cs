using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VelviRa
{
    /// <summary>
    /// Alles, was der Launcher nach außen tut: Verbindung herstellen, Links
    /// öffnen, den Server abfragen.
    /// </summary>
    internal static class Aktionen
    {
        //Ein gemeinsamer Client für alle Anfragen, weil jeder neue Client eine
        //eigene Verbindung aufbaut.
        internal static readonly HttpClient Http = NeuerClient();

        static HttpClient NeuerClient()
        {
            HttpClient c = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                UseCookies = false
            });
            c.DefaultRequestHeaders.UserAgent.ParseAdd("VelviRa/" + Programm.Version);
            //Zeitgrenzen setzt jeder Aufruf selbst.
            c.Timeout = Timeout.InfiniteTimeSpan;
            return c;
        }

        /// <summary>Nur gesetzt, wenn der Launcher auf dem Rechner eines Testlesers
        /// steht: Aktionen landen dann hier als Zeilen und tun nichts.</summary>
        static readonly string TrockenDatei = Environment.GetEnvironmentVariable("FLL_TROCKEN");

        /// <summary>
        /// When `FLL_TROCKEN` names a file, each action is appended to it as a line and reported as
        /// handled. Callers then see success even though nothing was started.
        /// </summary>
        static bool Trocken(string zeile)
        {
            if (String.IsNullOrEmpty(TrockenDatei)) return false;
            File.AppendAllText(TrockenDatei, zeile + Environment.NewLine);
            return true;
        }

        /// <summary>Öffnet Adresse, Datei oder Anwendung.</summary>
        public static bool Oeffnen(string ziel)
        {
            // The dry-run check comes first, so no protocol check or process start happens in that
            // mode.
            if (Trocken("OEFFNEN " + ziel)) return true;
            //fivem://-Adressen werden über den Explorer geöffnet.
            if (ziel.StartsWith("fivem://", StringComparison.OrdinalIgnoreCase))
            {
                return UeberExplorerOeffnen(ziel, "fivem");
            }
            try
            {
                // `UseShellExecute` must be true so that URLs and documents go to their registered
                // handlers rather than being run as executables.
                ProcessStartInfo psi = new ProcessStartInfo(ziel);
                psi.UseShellExecute = true;
                // Disposing only releases the process handle; the started program keeps running.
                using (Process.Start(psi))
                {
                }
                return true;
            }
            catch (Win32Exception)
            {
                //Kein Handler für die Adresse/Datei – der Aufrufer meldet es dem
                //Anwender verständlich.
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Prüft, ob das Protokoll registriert ist, und startet die
        /// Adresse dann über den Explorer.</summary>
        static bool UeberExplorerOeffnen(string ziel, string protokoll)
        {
            try
            {
                // Without an HKCR key for the scheme, explorer would have nothing to hand the
                // address to. In that case this returns false so the caller can report it.
                // Registry errors count as not registered.
                using (Microsoft.Win32.RegistryKey k =
                       Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(protokoll))
                {
                    if (k == null) return false;
                }
            }
            catch
            {
                return false;
            }
            try
            {
                // The address is quoted so that explorer receives it as one argument. `SystemRoot`
                // falls back to C:\Windows when the variable is missing.
                ProcessStartInfo psi = new ProcessStartInfo(
                    Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "C:\\Windows",
                                 "explorer.exe"),
                    "\"" + ziel + "\"");
                psi.UseShellExecute = false;
                using (Process.Start(psi))
                {
                }
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public sealed class ServerStatus
        {
            public bool Online;
            public int Spieler;
            public int Max;
            public DateTime Abgefragt;
        }

        /// <summary>Fragt den Server nach Online-Status und Spielerzahl.</summary>
        public static async Task<ServerStatus> StatusHolen()
        {
            try
            {
                // The 7-second limit lives in the token because the shared client has no timeout.
                // A cancellation ends up in the catch below.
                using (CancellationTokenSource cts =
                       new CancellationTokenSource(TimeSpan.FromSeconds(7)))
                using (HttpResponseMessage antwort =
                       await Http.GetAsync(Ziele.StatusAdresse, cts.Token).ConfigureAwait(false))
                {
                    // Any failure yields a default `ServerStatus`: Online false, counts 0 and
                    // `Abgefragt` left at `DateTime.MinValue`.
                    if (!antwort.IsSuccessStatusCode) return new ServerStatus();

                    string inhalt = await antwort.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Dictionary<string, object> o = Json.LesenObjekt(inhalt);
                    int spieler;
                    // A missing or non-numeric value leaves 0, because `TryParse` writes 0 when it
                    // fails.
                    int.TryParse(Json.Text(o, "clients"), out spieler);
                    int max;
                    int.TryParse(Json.Text(o, "sv_maxclients"), out max);
                    // Online depends only on whether "clients" is present, so a server that sends
                    // "clients" with an unparsable value reports online with 0 players.
                    return new ServerStatus
                    {
                        Online = o.ContainsKey("clients"),
                        Spieler = spieler,
                        Max = max,
                        Abgefragt = DateTime.Now
                    };
                }
            }
            catch
            {
                return new ServerStatus();
            }
        }
    }
}
