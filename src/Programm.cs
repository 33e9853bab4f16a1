/*
 * Checks that the WebView2 libraries are present, installs the error handling, then hands over
 * either to a console mode or to the main window. A named mutex keeps normal starts to one
 * instance. A second start brings the existing window to the front and exits, while test runs may
 * start alongside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace VelviRa {
    internal static class Programm {
        public const string Version = "2.3.3";
        public const string MutexName = "VelviRaLaeuft";

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int befehl);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr h);

        [STAThread]
        private static int Main(string[] args) {
            // Fehlen die WebView2-Bibliotheken im Ordner "Dateien", wurde der Launcher
            // meist direkt aus einer ZIP-Datei oder unvollständig entpackt gestartet.
            if (!DllsDa()) {
                MessageBox.Show("Der NorvaDex Launcher ist nicht vollständig. Bitte installiere ihn mit VelviRa-Setup.exe (nicht direkt aus einer ZIP-Datei starten).",
                    "NorvaDex Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Exit code 2 marks an incomplete install, distinct from 0 and from the 1 of
                // failed console modes.
                return 2;
            }
            Fehlerbehandlung.Anmelden();
            return Starten(args);
        }

        private static bool DllsDa() {
            string ordner = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dateien");
            // The native loader sits in an architecture folder, for example
            // runtimes\win-x64\native if Architektur returns "x64".
            return File.Exists(Path.Combine(ordner, "Microsoft.Web.WebView2.Core.dll"))
                && File.Exists(Path.Combine(ordner, "Microsoft.Web.WebView2.WinForms.dll"))
                && File.Exists(Path.Combine(ordner, "runtimes", "win-" + Einbettung.Architektur(), "native", "WebView2Loader.dll"));
        }

        /// <summary>
        /// Eigene Methode, die <b>erst nach</b> der Prüfung in Main aufgerufen wird. Stünde
        /// das alles in Main, würde die Laufzeit die WebView2-Bibliotheken schon beim Aufbauen
        /// der Methode suchen – vor der Prüfung.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Starten(string[] args) {
            Optionen optionen = Optionen.Lesen(args);

            // The console modes are checked before the mutex, so they run even while a window
            // instance is open; when both switches are given, the check wins.
            if (optionen.Pruefen) {
                return Konsole.Pruefen(optionen);
            }
            if (optionen.CacheLeeren) {
                return Konsole.CacheLeeren(optionen);
            }

            // Testläufe dürfen parallel starten.
            bool testlauf = !string.IsNullOrEmpty(optionen.Testwurzel) || optionen.Bildschirmfoto != null;
            bool neu;
            // true requests ownership at once; neu reports whether this call created the mutex,
            // meaning no other instance already held the name.
            Mutex instanz = new Mutex(true, MutexName, out neu);
            using (instanz) {
                if (!neu && !testlauf) {
                    AndereInstanzZeigen();
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Hauptfenster(optionen));
                // Keeps the mutex object referenced until the window has closed, so it is not
                // collected while Run is blocking.
                GC.KeepAlive(instanz);
            }
            return 0;
        }

        private static void AndereInstanzZeigen() {
            using (Process aktuell = Process.GetCurrentProcess()) {
                foreach (Process p in Process.GetProcessesByName(aktuell.ProcessName)) {
                    using (p) {
                        // Processes with the same name include this one and may include windowless
                        // ones; both are skipped, and only the first remaining match is restored
                        // and activated.
                        if (p.Id == aktuell.Id || p.MainWindowHandle == IntPtr.Zero) {
                            continue;
                        }
                        ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                        SetForegroundWindow(p.MainWindowHandle);
                        return;
                    }
                }
            }
        }
    }
}
