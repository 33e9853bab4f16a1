/*
 * Runs the two command-line modes that need no window: the check and the cache clearing. Both
 * attach to the calling console and build an Umgebung from the test root. They write their text to
 * standard output and, with --ausgabe, also to a file, then turn the result into the process exit
 * code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VelviRa {
    internal static class Konsole {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int prozess);

        private static void Vorbereiten() {
            if (!Console.IsOutputRedirected) {
                // -1 attaches to the parent process's console; when output is redirected, the pipe
                // or file already receives it.
                AttachConsole(-1);
            }
            // UTF-8 without a byte order mark keeps umlauts intact, and AutoFlush writes each call
            // through at once.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        }

        public static int Pruefen(Optionen opt) {
            Vorbereiten();
            Umgebung umgebung = Umgebung.Erstellen(opt.Testwurzel);
            Pruefer pruefer = new Pruefer(umgebung);
            Pruefbericht bericht = pruefer.AllePruefen();
            string text = opt.AlsJson ? Json.Schreiben(bericht.AlsDaten()) : bericht.AlsText();

            Console.Out.Write(text);
            Console.Out.Flush();
            if (!string.IsNullOrEmpty(opt.Ausgabe)) {
                File.WriteAllText(opt.Ausgabe, text, new UTF8Encoding(false));
            }
            // The exit code is 0 only when every mandatory check has status ok; optional checks
            // never affect it.
            return bericht.PflichtOk ? 0 : 1;
        }

        /// <summary>Setzt den Cache außer Kraft: Der nächste Login lädt alle Dateien neu.</summary>
        public static int CacheLeeren(Optionen opt) {
            Vorbereiten();
            Umgebung umgebung = Umgebung.Erstellen(opt.Testwurzel);
            Cache.Ergebnis erg = Cache.Leeren(umgebung);
            string ausgabe;
            // While FiveM runs, the settings and their timestamp stay untouched.
            if (erg.FiveMLief) {
                ausgabe = "FiveM läuft gerade. Cache wurde nicht geleert.\n";
            } else {
                Einstellungen e = Einstellungen.Laden(umgebung);
                e.CacheGeleert = Einstellungen.JetztUnix();
                e.Speichern();
                ausgabe = "Cache geleert: vorher " + erg.Vorher + " Bytes, nachher " + erg.Nachher + " Bytes, gesperrt " + erg.Uebersprungen + "\n";
            }
            Console.Out.Write(ausgabe);
            if (!string.IsNullOrEmpty(opt.Ausgabe)) {
                File.WriteAllText(opt.Ausgabe, ausgabe, new UTF8Encoding(false));
            }
            return erg.Geleert ? 0 : 1;
        }
    }
}
