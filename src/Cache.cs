using System;
using System.IO;
using System.Linq;

namespace VelviRa
{
    /// <summary>
    /// Läuft FiveM in Schwierigkeiten, hilft meistens ein gelöschter Cache.
    /// FiveM lädt die Inhalte beim nächsten Start neu.
    /// </summary>
    internal static class Cache
    {
        /// <summary>Welche Ordner geleert werden.</summary>
        public static readonly string[] Ordnernamen =
            { "cache", "server-cache", "server-cache-priv" };

        /// <summary>Der Datenordner von FiveM.app.</summary>
        public static string DatenOrdner(Umgebung u)
        {
            return Path.Combine(u.Ordner("LOCALAPPDATA"),
                                "FiveM", "FiveM.app", "data");
        }

        /// <summary>Läuft FiveM? Der Cache darf dann nicht geleert werden.</summary>
        public static bool FiveMLaeuft(Umgebung u)
        {
            // Any process whose name starts with "FiveM", ignoring case, counts as running.
            return u.ProzessNamen().Any(
                n => n.StartsWith("FiveM", StringComparison.OrdinalIgnoreCase));
        }

        public static long Groesse(Umgebung u)
        {
            long gesamt = 0;
            foreach (string name in Ordnernamen)
            {
                string ordner = Path.Combine(DatenOrdner(u), name);
                if (Directory.Exists(ordner))
                    gesamt += OrdnerGroesse(new DirectoryInfo(ordner));
            }
            return gesamt;
        }

        /// <summary>Zählt die Dateigrößen rekursiv; Verknüpfungen (Reparse
        /// Points) werden übersprungen.</summary>
        static long OrdnerGroesse(DirectoryInfo d)
        {
            long gesamt = 0;
            try
            {
                foreach (FileSystemInfo e in d.EnumerateFileSystemInfos())
                {
                    try
                    {
                        // Links are skipped so that their targets are neither counted nor walked,
                        // which also prevents endless loops.
                        if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        FileInfo f = e as FileInfo;
                        if (f != null) gesamt += f.Length;
                        else
                        {
                            DirectoryInfo sub = e as DirectoryInfo;
                            if (sub != null) gesamt += OrdnerGroesse(sub);
                        }
                    }
                    catch { /* weitermachen, soweit möglich */ }
                }
            }
            catch { /* die Auskunft ist nicht lebenswichtig */ }
            return gesamt;
        }

        public sealed class Ergebnis
        {
            public bool Geleert;
            public bool FiveMLief;
            public long Vorher;
            public long Nachher;
            /// <summary>So viele Einträge ließen sich nicht löschen und blieben
            /// stehen, während der Rest geleert wurde.</summary>
            public int Uebersprungen;
        }

        public static Ergebnis Leeren(Umgebung u)
        {
            Ergebnis ergebnis = new Ergebnis();
            // This check comes before any deletion. The caller can tell this case apart from the
            // others by FiveMLief being true and Geleert being false.
            if (FiveMLaeuft(u))
            {
                ergebnis.FiveMLief = true;
                return ergebnis;
            }

            ergebnis.Vorher = Groesse(u);
            //Ein Ordner wird nur geleert, wenn er direkt im Datenordner liegt
            //und genau so heißt.
            string basis = Path.GetFullPath(DatenOrdner(u)).TrimEnd('\\');
            foreach (string name in Ordnernamen)
            {
                string ordner = Path.GetFullPath(Path.Combine(basis, name));
                // This accepts only a direct child with exactly the expected name. A name that
                // resolved elsewhere through ".." or separators would fail the check and be
                // skipped.
                if (string.Equals(Path.GetDirectoryName(ordner), basis, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileName(ordner), name, StringComparison.OrdinalIgnoreCase))
                {
                    DirectoryInfo d = new DirectoryInfo(ordner);
                    // If a cache folder is itself a link, it is left alone entirely rather than
                    // having its target emptied.
                    if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) == 0)
                        ergebnis.Uebersprungen += InhaltLoeschen(d);
                }
            }
            // `Vorher` minus `Nachher` is the number of bytes freed. Files that were skipped
            // remain in `Nachher`.
            ergebnis.Nachher = Groesse(u);
            ergebnis.Geleert = ergebnis.Uebersprungen == 0;
            return ergebnis;
        }

        /// <summary>Leert den Inhalt des Ordners; der Ordner selbst bleibt
        /// stehen.</summary>
        static int InhaltLoeschen(DirectoryInfo d)
        {
            int uebersprungen = 0;
            FileSystemInfo[] eintraege;
            // If the folder cannot be listed, that counts as one skipped entry.
            try { eintraege = d.GetFileSystemInfos(); }
            catch { return 1; }

            foreach (FileSystemInfo e in eintraege)
            {
                try
                {
                    //Bei einer Verknüpfung wird nur die Verknüpfung selbst
                    //gelöscht, nicht was dahinter liegt.
                    if ((e.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        // A non-recursive delete removes only the link entry. `File.Delete`
                        // likewise never follows a file symlink.
                        if (e is DirectoryInfo) Directory.Delete(e.FullName, false);
                        else File.Delete(e.FullName);
                        continue;
                    }
                    DirectoryInfo sub = e as DirectoryInfo;
                    if (sub != null)
                    {
                        uebersprungen += InhaltLoeschen(sub);
                        // The contents are emptied first because a non-recursive delete fails if
                        // anything is left. That failure is counted once in the catch.
                        Directory.Delete(sub.FullName, false);
                    }
                    else
                    {
                        // Read-only files cannot be deleted until the attribute is cleared.
                        if ((e.Attributes & FileAttributes.ReadOnly) != 0)
                            e.Attributes &= ~FileAttributes.ReadOnly;
                        e.Delete();
                    }
                }
                catch
                {
                    //Eine Datei, die gerade benutzt wird, lässt sich nicht löschen –
                    //der Rest soll trotzdem geleert werden.
                    uebersprungen++;
                }
            }
            return uebersprungen;
        }
    }
}
