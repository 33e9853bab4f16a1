using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VelviRa
{
    /// <summary>
    /// Lädt in die Anwendung eingebettete Dateien und nennt die Ordner des
    /// Launchers.
    /// </summary>
    internal static class Einbettung
    {
        /// <summary>Die eingebettete Datei zum Namen, oder Null.</summary>
        public static byte[] Ressource(string name)
        {
            // Resource names are case-sensitive and include the namespace prefix. An unknown name
            // returns null instead of throwing.
            using (Stream s = typeof(Einbettung).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>x64-, x86- oder arm64-Rechner.</summary>
        public static string Architektur()
        {
            // Any architecture other than X86 and Arm64 falls back to "x64".
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X86: return "x86";
                case Architecture.Arm64: return "arm64";
                default: return "x64";
            }
        }

        /// <summary>Der Ordner mit den nativen Bibliotheken für die laufende
        /// Architektur.</summary>
        public static string LoaderOrdner()
        {
            // For example: <base>\Dateien\runtimes\win-x64\native on an x64 process.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "Dateien", "runtimes", "win-" + Architektur(), "native");
        }

        /// <summary>Der Arbeitsordner des Launchers unter LocalAppData.</summary>
        public static string ArbeitsOrdner()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelviRa");
        }
    }
}
