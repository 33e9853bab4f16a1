/*
 * Wraps JavaScriptSerializer in a small JSON layer. Each call builds a fresh serializer through
 * Neu. Text is the lookup that Wahr and Zahl build on, so a missing key yields null, false or 0
 * instead of an exception. DateiLesen and DateiSchreiben pair up for local files: reading falls
 * back to an empty object, and writing goes through a side file first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace VelviRa {
    /// <summary>
    /// Kleine, feste JSON-Schnittstelle zwischen Seite und Programm. Keine Typnamen
    /// im Datenformat – keine bekannte Möglichkeit, beliebigen Code auszuführen.
    /// </summary>
    internal static class Json {
        private static JavaScriptSerializer Neu() {
            // The limit is counted in characters: 16 * 1024 * 1024 = 16,777,216.
            return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        }

        public static string Schreiben(object wert) {
            return Neu().Serialize(wert);
        }

        public static Dictionary<string, object> LesenObjekt(string text) {
            // A top-level array, string or number is not a dictionary, so the cast gives null and
            // the caller gets an empty object; malformed text still throws.
            return Neu().DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static object Lesen(string text) {
            return Neu().DeserializeObject(text);
        }

        public static string Text(Dictionary<string, object> d, string schluessel) {
            if (d == null) {
                return null;
            }
            foreach (KeyValuePair<string, object> eintrag in d) {
                // Keys match case-insensitively; if two keys differ only in case, the first one
                // met while enumerating wins.
                if (string.Equals(eintrag.Key, schluessel, StringComparison.OrdinalIgnoreCase)) {
                    return eintrag.Value == null ? null : Convert.ToString(eintrag.Value, CultureInfo.InvariantCulture);
                }
            }
            return null;
        }

        public static bool Wahr(Dictionary<string, object> d, string schluessel) {
            string text = Text(d, schluessel);
            // A JSON true reaches here as "True" through Convert.ToString, so it matches just like
            // the texts "true" and "1"; anything else, including 0 and a missing key, is false.
            return text != null && (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text == "1");
        }

        public static long Zahl(Dictionary<string, object> d, string schluessel) {
            string text = Text(d, schluessel);
            if (text == null) {
                return 0;
            }
            double wert;
            // The cast truncates toward zero, so "2.9" gives 2 and "-2.9" gives -2; text that is
            // not a number gives 0.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out wert) ? (long)wert : 0;
        }

        /// <summary>Liest eine lokale JSON-Datei; fehlt sie oder ist sie kaputt, gibt es ein leeres Objekt.</summary>
        public static Dictionary<string, object> DateiLesen(string pfad) {
            try {
                return File.Exists(pfad) ? LesenObjekt(File.ReadAllText(pfad)) : new Dictionary<string, object>();
            } catch {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>Schreibt erst in eine Nebendatei, dann um – eine halb geschriebene Datei ersetzt nichts.</summary>
        public static void DateiSchreiben(string pfad, object wert) {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            string temp = pfad + ".neu";
            File.WriteAllText(temp, Schreiben(wert), new UTF8Encoding(false));
            if (File.Exists(pfad)) {
                File.Replace(temp, pfad, null);
            } else {
                File.Move(temp, pfad);
            }
        }
    }
}
