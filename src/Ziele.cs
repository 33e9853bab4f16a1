using System;

namespace VelviRa
{
    /// <summary>
    /// Wohin der Launcher verbindet. Hier wäre auch leicht ein anderer
    /// Server einzutragen – ohne die Oberfläche anzufassen.
    /// </summary>
    internal static class Ziele
    {
        //Alle Adressen stehen hier - dort, wo man sie auch ändert, falls der
        //Server einmal umzieht.

        /// <summary>Verbindet sofort mit FiveM.</summary>
        public const string Verbinden = "fivem://connect/203.0.113.10:30120";
        public const string TeamSpeak = "ts3server://norvadex";
        public const string Discord = "https://discord.gg/norvadex";

        /// <summary>
        /// This is only the default. `StatusAdresse` lets the `FLL_STATUS_URL` environment variable
        /// replace it.
        /// </summary>
        public const string Status = "https://203-0-113-10.sslip.io/sc/status";
        public const string Webseite = "https://www.server.example";
        public const string Shop = "https://shop.server.example";

        /// <summary>
        /// Host and port repeat the address inside `Verbinden`, so change all three together when
        /// the server moves.
        /// </summary>
        public const string PingHost = "203.0.113.10";
        public const int PingPort = 30120;

        public const string GtaPruefen = "steam://validate/271590";
        public const string GtaShop = "https://store.steampowered.com/app/271590/";
        public const string SteamLaden = "https://store.steampowered.com/about/";
        public const string FiveM = "https://fivem.net";
        public const string Ts3 = "https://www.teamspeak.com/de/downloads/#dl-ts3";
        public const string Yaca = "https://yaca.systems/download/norvadex";

        //Was der Launcher für FiveM braucht: DirectX und Visual C++.
        public const string DxSeite = "https://www.microsoft.com/de-de/download/details.aspx?id=35";
        public const string VcSeite = "https://learn.microsoft.com/de-de/cpp/windows/latest-supported-vc-redist";
        public const string WebView2 = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        public const string WebView2Seite = "https://developer.microsoft.com/de-de/microsoft-edge/webview2/";

        static string Umgebungsvariable(string n)
        {
            string wert = Environment.GetEnvironmentVariable(n);
            return String.IsNullOrWhiteSpace(wert) ? null : wert.Trim();
        }

        static string MitSchraegstrich(string s)
        {
            return s.EndsWith("/") ? s : s + "/";
        }

        /// <summary>Die Status-Adresse lässt sich auf einem Test-Server
        /// umbiegen, ohne die Anwendung neu fertigen zu müssen.</summary>
        public static readonly string StatusAdresse =
            Umgebungsvariable("FLL_STATUS_URL") ?? Status;

        /// <summary>Der Host für die Ping-Messung; FLL_PING_HOST biegt ihn wie
        /// die Status-Adresse auf einen Test-Server um.</summary>
        public static readonly string PingAdresse =
            Umgebungsvariable("FLL_PING_HOST") ?? PingHost;

        /// <summary>Basisadresse der Webanwendung, stets mit Schrägstrich
        /// am Ende.</summary>
        public static readonly string WebBasis =
            MitSchraegstrich(Umgebungsvariable("FLL_WEB_BASIS") ?? "https://203-0-113-10.sslip.io/sc/web/");
    }
}
