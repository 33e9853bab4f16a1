/*
 * Holds the results of the environment checks and renders them either as data for JSON or as plain
 * text. Each Ergebnis is one check with a status string. Pruefbericht collects them into a list
 * and derives the counts that AlsDaten and AlsText both use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VelviRa {
    internal sealed class Ergebnis {
        public string Id;
        public string Titel;
        /// <summary>
        /// These defaults make a result that was never filled in count as a failed mandatory check.
        /// </summary>
        public string Status = "fehler"; // ok, warnung, fehler
        public bool Pflicht = true;
        public string Text;
        public string Loesung;
        public readonly List<string> Details = new List<string>();
        public string AktionId;
        public string AktionText;

        /// <summary>
        /// Only the exact string "ok" counts; "warnung" is not ok.
        /// </summary>
        public bool Ok { get { return Status == "ok"; } }

        public Dictionary<string, object> AlsDaten() {
            // The action entry is null when no AktionId is set, so the key is present either way.
            return new Dictionary<string, object> {
                { "id", Id },
                { "titel", Titel },
                { "status", Status },
                { "pflicht", Pflicht },
                { "text", Text },
                { "loesung", Loesung },
                { "aktion", AktionId != null ? new Dictionary<string, object> { { "id", AktionId }, { "text", AktionText } } : null },
                { "details", Details.ToArray() }
            };
        }
    }

    internal sealed class Pruefbericht {
        public bool Testmodus;
        public readonly List<Ergebnis> Liste = new List<Ergebnis>();
        public DateTime Zeit = DateTime.Now;

        public int Bereit { get { return Liste.Count(e => e.Ok); } }
        public int Gesamt { get { return Liste.Count; } }
        /// <summary>
        /// An empty list, or one with no mandatory entries, gives true. Example: mandatory ok,
        /// mandatory warnung and optional fehler give Bereit 1, Gesamt 3, PflichtOk false and
        /// PflichtOffen 1.
        /// </summary>
        public bool PflichtOk { get { return Liste.Where(e => e.Pflicht).All(e => e.Ok); } }
        public int PflichtOffen { get { return Liste.Count(e => e.Pflicht && !e.Ok); } }

        public Dictionary<string, object> AlsDaten() {
            return new Dictionary<string, object> {
                { "programm", "NorvaDex Launcher" },
                { "version", Programm.Version },
                { "zeit", Zeit.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                { "testmodus", Testmodus },
                { "bereit", Bereit },
                { "gesamt", Gesamt },
                { "pflichtOk", PflichtOk },
                { "pflichtOffen", PflichtOffen },
                { "pruefungen", Liste.Select(e => (object)e.AlsDaten()).ToArray() }
            };
        }

        public string AlsText(bool mitKnoepfen = true) {
            StringBuilder s = new StringBuilder();
            s.AppendLine("NorvaDex Launcher " + Programm.Version + (Testmodus ? "  (TESTMODUS)" : ""));
            // With the example above, this line reads "1 von 3 bereit – 1 Pflichtpunkt(e) offen".
            s.AppendLine(Bereit + " von " + Gesamt + " bereit" + (PflichtOk ? " – alle Pflichtpunkte grün" : " – " + PflichtOffen + " Pflichtpunkt(e) offen"));
            s.AppendLine();
            foreach (Ergebnis e in Liste) {
                // Any status other than ok and warnung gets the FEHLT marker; all markers are
                // padded to nine characters so the titles line up.
                string marke = e.Status == "ok" ? "[OK]     " : e.Status == "warnung" ? "[HINWEIS]" : "[FEHLT]  ";
                s.AppendLine(marke + " " + e.Titel + (e.Pflicht ? "" : " (optional)"));
                s.AppendLine("          " + e.Text);
                // A solution is shown only for results that are not ok.
                if (!e.Ok && !string.IsNullOrEmpty(e.Loesung)) {
                    s.AppendLine("          Lösung: " + e.Loesung);
                }
                if (mitKnoepfen && e.AktionId != null) {
                    s.AppendLine("          Knopf: " + e.AktionText);
                }
                foreach (string d in e.Details) {
                    s.AppendLine("          - " + d);
                }
            }
            return s.ToString();
        }
    }
}
