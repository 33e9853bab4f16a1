/*
 * Turns command-line arguments into a flat set of switches and values. Switches are matched
 * case-insensitively and unknown ones are ignored. If a switch is repeated, the last occurrence
 * wins.
 */
using System;
using System.IO;

namespace VelviRa {
    internal sealed class Optionen {
        public bool Pruefen;
        public bool AlsJson;
        public string Ausgabe;
        public string Testwurzel;
        public string Bildschirmfoto;
        public bool OhneWebView;
        public bool Debug;
        public bool Minimiert;
        public string Reiter;
        public bool CacheLeeren;

        public static Optionen Lesen(string[] args) {
            Optionen o = new Optionen();
            // The environment variable is only the default; a --testwurzel argument replaces it.
            o.Testwurzel = Environment.GetEnvironmentVariable("FLL_TESTWURZEL");

            for (int i = 0; i < args.Length; i++) {
                string schalter = args[i].ToLowerInvariant();
                // naechster advances the shared index, so the loop skips the value it consumed.
                // For {"--ausgabe", "x.txt", "--json"} it reads x.txt at i = 1, and the loop
                // continues at 2. With no argument left it returns null, and the value keeps its
                // original case.
                Func<string> naechster = () => i + 1 < args.Length ? args[++i] : null;

                switch (schalter) {
                    case "--pruefen":
                    case "/pruefen":
                    case "--check":
                        o.Pruefen = true;
                        break;
                    case "--json":
                        o.AlsJson = true;
                        break;
                    case "--ausgabe":
                        o.Ausgabe = naechster();
                        break;
                    case "--testwurzel":
                        o.Testwurzel = naechster();
                        break;
                    case "--bildschirmfoto":
                        o.Bildschirmfoto = naechster();
                        break;
                    case "--ohne-webview":
                        o.OhneWebView = true;
                        break;
                    case "--debug":
                        o.Debug = true;
                        break;
                    case "--minimiert":
                        o.Minimiert = true;
                        break;
                    case "--reiter":
                        o.Reiter = naechster();
                        break;
                    case "--cache-leeren":
                        o.CacheLeeren = true;
                        break;
                }
            }
            if (o.Bildschirmfoto != null) {
                // The path is resolved against the current directory at startup, so later
                // directory changes do not alter it.
                o.Bildschirmfoto = Path.GetFullPath(o.Bildschirmfoto);
            }
            return o;
        }
    }
}
