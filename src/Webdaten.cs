/*
 * Fetches JSON and image data from the web base address through the shared HTTP client, filters
 * the gallery list, keeps downloaded images in memory and measures TCP connect time to the game
 * server. GalerieHolen and BildHolen share the BildPfad pattern, so only file names that pass the
 * list filter can be downloaded. BildHolen fills the process-wide BildSpeicher cache. The network
 * methods turn failures into null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace VelviRa
{
    internal static class Webdaten
    {
        /// <summary>
        /// Cancels after the given number of seconds. A non-success status, a timeout, any
        /// exception, or a body whose top level is not an object all yield null.
        /// </summary>
        private static async Task<Dictionary<string, object>> JsonHolen(string datei, int sekunden)
        {
            try
            {
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(sekunden)))
                using (HttpResponseMessage antwort = await Aktionen.Http.GetAsync(Ziele.WebBasis + datei, cts.Token).ConfigureAwait(false))
                {
                    if (!antwort.IsSuccessStatusCode) return null;
                    return Json.Lesen(await antwort.Content.ReadAsStringAsync().ConfigureAwait(false)) as Dictionary<string, object>;
                }
            }
            catch { return null; }
        }

        public static async Task<long?> CacheStandHolen()
        {
            var roh = await JsonHolen("server.json", 6).ConfigureAwait(false);
            if (roh == null || !roh.ContainsKey("cache_stand")) return null;
            var wert = Json.Zahl(roh, "cache_stand");
            // A failed fetch, a missing key and a non-positive value all give null, so callers
            // only ever see a positive stand.
            return wert > 0 ? wert : (long?)null;
        }

        // Ohne gültige Liste kommt null zurück. Was nicht als Bildpfad durchgeht, fliegt hier raus.
        private static readonly Regex BildPfad = new Regex(@"^galerie/([A-Za-z0-9][A-Za-z0-9._-]{0,150}\.(webp|png|jpe?g|gif))$", RegexOptions.IgnoreCase);

        public static async Task<Dictionary<string, object>> GalerieHolen()
        {
            var roh = await JsonHolen("galerie.json", 10).ConfigureAwait(false);
            if (roh == null) return null;
            var bilder = new List<object>();
            // -1 marks "no daily image" when the key is absent; otherwise the number is narrowed
            // to int.
            int tages = roh.ContainsKey("tages") ? (int)Json.Zahl(roh, "tages") : -1;
            int tagesNeu = -1; // Index in bilder, nicht im Rohfeld
            object rohBilder;
            if (roh.TryGetValue("bilder", out rohBilder))
            {
                var rohListe = rohBilder as object[];
                if (rohListe != null)
                    for (int i = 0; i < rohListe.Length; i++)
                    {
                        var eintrag = rohListe[i] as Dictionary<string, object>;
                        if (eintrag == null) continue;
                        // A missing "bild" is matched as an empty string and so rejected. Entries
                        // that are not objects or fail the pattern are skipped. The pattern allows
                        // no slash in the file name, so paths below the gallery folder are
                        // rejected.
                        var treffer = BildPfad.Match(Json.Text(eintrag, "bild") ?? "");
                        if (!treffer.Success) continue;
                        // The daily index is remapped to the filtered list. With raw entry 0
                        // invalid, entries 1 and 2 valid, and tages 2, tagesNeu becomes 1. If the
                        // daily entry is dropped or lies past the 200 cap, tagesNeu stays -1.
                        if (i == tages) tagesNeu = bilder.Count;
                        var autor = (Json.Text(eintrag, "autor") ?? "").Trim();
                        if (autor.Length > 60) autor = autor.Substring(0, 60);
                        // The path is rebuilt from the captured file name, so a prefix in other
                        // case, such as "GALERIE/a.png", becomes "galerie/a.png".
                        bilder.Add(new Dictionary<string, object> {
                            { "bild", "galerie/" + treffer.Groups[1].Value },
                            { "autor", autor },
                            { "datum", Json.Text(eintrag, "datum") ?? "" },
                            { "likes", Json.Zahl(eintrag, "likes") },
                            { "breite", Json.Zahl(eintrag, "breite") },
                            { "hoehe", Json.Zahl(eintrag, "hoehe") },
                        });
                        if (bilder.Count >= 200) break;
                    }
            }
            return new Dictionary<string, object> {
                { "bilder", bilder.ToArray() },
                { "tages", tagesNeu },
                { "stand", Json.Zahl(roh, "stand") },
            };
        }

        // Zwischenspeicher für geladene Galeriebilder, höchstens 15 MiB pro Bild
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> BildSpeicher = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public static async Task<byte[]> BildHolen(string dateiname)
        {
            // The name is checked against the same pattern as the list after prefixing, so it must
            // be a bare file name with an allowed extension.
            if (!BildPfad.IsMatch("galerie/" + dateiname)) return null;
            byte[] zwischengespeichert;
            // Cache lookup ignores case. Failed downloads are never cached, so they are retried on
            // the next call.
            if (BildSpeicher.TryGetValue(dateiname, out zwischengespeichert)) return zwischengespeichert;
            try
            {
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20)))
                using (HttpResponseMessage antwort = await Aktionen.Http.GetAsync(Ziele.WebBasis + "galerie/" + Uri.EscapeDataString(dateiname), cts.Token).ConfigureAwait(false))
                {
                    if (!antwort.IsSuccessStatusCode) return null;
                    // When the server sends a length, oversize images are rejected before reading.
                    // Without that header the comparison is false, and the check after reading
                    // applies.
                    if (antwort.Content.Headers.ContentLength > 15L * 1024 * 1024) return null;
                    byte[] bytes = await antwort.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (bytes.Length > 15 * 1024 * 1024) return null;
                    // Rather than evicting single entries, the whole cache is emptied once it
                    // holds more than 120 images, and then the new one is added.
                    if (BildSpeicher.Count > 120) BildSpeicher.Clear();
                    BildSpeicher[dateiname] = bytes;
                    return bytes;
                }
            }
            catch { return null; }
        }

        // Bestes von drei TCP-Verbindungsaufbauten zum Spielserver, je höchstens 2,5 s
        public static async Task<int?> PingMessen()
        {
            int? bester = null;
            for (int versuch = 0; versuch < 3; versuch++)
                using (var tcp = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork))
                {
                    var uhr = Stopwatch.StartNew();
                    var verbunden = tcp.ConnectAsync(Ziele.PingAdresse, Ziele.PingPort);
                    // The 2500 ms delay caps each attempt; whichever task finishes first decides
                    // the outcome.
                    var erster = await Task.WhenAny(verbunden, Task.Delay(2500)).ConfigureAwait(false);
                    uhr.Stop();
                    if (erster == verbunden && !verbunden.IsFaulted && tcp.Connected)
                    {
                        // Clamped to at least 1 ms, so a connect that rounds to 0, such as 0.4 ms,
                        // reports 1.
                        int ms = (int)Math.Max(1, Math.Round(uhr.Elapsed.TotalMilliseconds));
                        if (bester == null || ms < bester) bester = ms;
                        continue;
                    }
                    // A timed-out or failed connect is left pending while the client is disposed
                    // at the end of the iteration. Reading its Exception in a faulted-only
                    // continuation keeps that fault from going unobserved.
                    verbunden.ContinueWith(delegate(Task t) { var ignorieren = t.Exception; }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                }
            // Null when none of the three attempts connected in time.
            return bester;
        }

        public static string MimeTyp(string datei)
        {
            // Matches the extension case-insensitively; every other extension, including .jpg and
            // .jpeg, maps to image/jpeg.
            switch (System.IO.Path.GetExtension(datei).ToLowerInvariant())
            {
                case ".webp": return "image/webp";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                default: return "image/jpeg";
            }
        }
    }
}
