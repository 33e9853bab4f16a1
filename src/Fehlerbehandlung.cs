using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace VelviRa {
    /// <summary>
    /// Fängt unbehandelte Fehler ab, schreibt sie in fehler.log und zeigt sie auf Deutsch.
    /// Ohne diesen Riegel schließt das Programm ohne jede Meldung.
    /// </summary>
    internal static class Fehlerbehandlung {
        public static void Anmelden() {
            // Fehler in der Oberfläche sollen das Programm nicht beenden.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // With CatchException, UI thread errors end up here and the program keeps running.
            Application.ThreadException += (o, e) => Melden(e.Exception, beenden: false);
            AppDomain.CurrentDomain.UnhandledException += (o, e) =>
                Melden(e.ExceptionObject as Exception, e.IsTerminating);
        }

        private static int _gezeigt;

        private static void Melden(Exception ex, bool beenden) {
            try {
                string ordner = Einbettung.ArbeitsOrdner();
                Directory.CreateDirectory(ordner);
                // Logging always happens, even when the message box is suppressed, so no error is
                // lost from the file; failures to log are ignored.
                File.AppendAllText(Path.Combine(ordner, "fehler.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " v" + Programm.Version + Environment.NewLine +
                    (ex != null ? ex.ToString() : "unbekannter Fehler") + Environment.NewLine + Environment.NewLine);
            } catch {
            }

            // Sturm-Begrenzung: Solange eine Meldung offen ist, wird keine weitere gezeigt.
            if (Interlocked.Exchange(ref _gezeigt, 1) == 1) {
                // Errors raised while a box is open are only logged.
                return;
            }
            try {
                MessageBox.Show("Im NorvaDex Launcher ist ein Fehler aufgetreten." +
                    (beenden ? " Das Programm wird beendet." : "") +
                    "\n\nDetails stehen in:\n" + Path.Combine(Einbettung.ArbeitsOrdner(), "fehler.log") +
                    "\n\nHilft ein Neustart nicht, installiere den Launcher neu mit " +
                    "VelviRa-Setup.exe.",
                    "NorvaDex Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } catch {
            }
            // Reset after the box closes so the next error is shown again.
            Interlocked.Exchange(ref _gezeigt, 0);
        }
    }
}
