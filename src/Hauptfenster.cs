using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelviRa
{
    /// <summary>
    /// Das Hauptfenster: die Launcher-Seite in WebView2, ohne WebView2 eine
    /// schlichte Ansicht mit dem Prüfbericht.
    /// </summary>
    internal sealed class Hauptfenster : Form
    {
        /// <summary>Unter dieser Adresse liefert das Fenster die eingebettete Seite aus.</summary>
        internal const string Seitenadresse = "https://velvira.local/";

        private readonly Optionen _optionen;
        private readonly Umgebung _umgebung;
        private readonly Spielzeit _spielzeit;
        private readonly Bruecke _bruecke;
        private readonly Timer _spielzeitUhr = new Timer { Interval = 30000 };
        private DateTime _letzteBuchung = DateTime.Now;
        private WebView2 _webView;

        /// <summary>Der Prüfbericht der Ersatzansicht (ohne WebView2).</summary>
        internal TextBox Berichtfeld;

        public Hauptfenster(Optionen optionen)
        {
            _optionen = optionen;
            _umgebung = Umgebung.Erstellen(optionen.Testwurzel);
            _spielzeit = new Spielzeit(_umgebung);
            _bruecke = new Bruecke(_umgebung, Einstellungen.Laden(_umgebung), _spielzeit, delegate { WindowState = FormWindowState.Minimized; });
            Text = "NorvaDex Launcher";
            ClientSize = new Size(1000, 680);
            StartPosition = FormStartPosition.CenterScreen;
            // The autostart entry passes --minimiert.
            if (optionen.Minimiert) WindowState = FormWindowState.Minimized;
            _spielzeitUhr.Tick += delegate { SpielzeitBuchen(DateTime.Now); };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _letzteBuchung = DateTime.Now;
            _spielzeitUhr.Start();
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!_optionen.OhneWebView)
            {
                try
                {
                    await SeiteStarten();
                    return;
                }
                catch (Exception)
                {
                    // No WebView2 runtime (always the case under Mono): fall back to the plain view.
                    WebViewEntfernen();
                }
            }
            ErsatzZeigen();
            if (_optionen.Bildschirmfoto != null)
            {
                // Let the fallback paint once before it is captured.
                await Task.Delay(300);
                Rectangle flaeche = RectangleToScreen(ClientRectangle);
                using (Bitmap bild = new Bitmap(flaeche.Width, flaeche.Height))
                {
                    using (Graphics g = Graphics.FromImage(bild))
                        g.CopyFromScreen(flaeche.Location, Point.Empty, flaeche.Size);
                    bild.Save(_optionen.Bildschirmfoto, ImageFormat.Png);
                }
                Close();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _spielzeitUhr.Stop();
            SpielzeitBuchen(DateTime.Now);
            base.OnFormClosed(e);
        }

        /// <summary>Bucht die Zeit seit der letzten Buchung, solange das Spiel läuft.</summary>
        internal void SpielzeitBuchen(DateTime jetzt)
        {
            // A gap longer than one tick means the PC slept; only one tick counts as play.
            double sekunden = Math.Min((jetzt - _letzteBuchung).TotalSeconds, _spielzeitUhr.Interval / 1000.0);
            _letzteBuchung = jetzt;
            if (!Spielzeit.SpielLaeuft(_umgebung)) return;
            _spielzeit.Hinzufuegen(jetzt, sekunden);
            _spielzeit.Speichern();
        }

        // ------------------------------------------------------------------ WebView2

        private async Task SeiteStarten()
        {
            // Must be set before any environment is created.
            CoreWebView2Environment.SetLoaderDllFolderPath(Einbettung.LoaderOrdner());
            CoreWebView2Environment umgebung = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(Einbettung.ArbeitsOrdner(), "WebView2"));
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            await _webView.EnsureCoreWebView2Async(umgebung);
            CoreWebView2 kern = _webView.CoreWebView2;
            kern.Settings.AreDevToolsEnabled = _optionen.Debug;
            kern.Settings.AreDefaultContextMenusEnabled = _optionen.Debug;
            kern.AddWebResourceRequestedFilter(Seitenadresse + "*", CoreWebView2WebResourceContext.All);
            kern.WebResourceRequested += RessourceLiefern;
            kern.WebMessageReceived += NachrichtBeantworten;
            kern.Navigate(Seitenadresse + "index.html" + (string.IsNullOrEmpty(_optionen.Reiter) ? "" : "#" + _optionen.Reiter));
        }

        /// <summary>Reicht eine Nachricht der Seite an die Brücke und schickt die Antwort zurück.</summary>
        private async void NachrichtBeantworten(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> antwort = await _bruecke.Beantworten(e.WebMessageAsJson);
            if (_webView == null) return;
            _webView.CoreWebView2.PostWebMessageAsJson(Json.Schreiben(antwort));
            // The screenshot waits until the page has shown the check report.
            if (_optionen.Bildschirmfoto != null && (string)antwort["typ"] == "pruefen")
            {
                await Task.Delay(500);
                await SeiteFotografieren();
            }
        }

        private async Task SeiteFotografieren()
        {
            using (FileStream datei = File.Create(_optionen.Bildschirmfoto))
            {
                await _webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, datei);
            }
            Close();
        }

        private void WebViewEntfernen()
        {
            if (_webView == null) return;
            Controls.Remove(_webView);
            try { _webView.Dispose(); } catch { }
            _webView = null;
        }

        /// <summary>Der Name der eingebetteten Datei zu einem Pfad der Seite.</summary>
        internal static string RessourcenName(string pfad)
        {
            return "VelviRa.Seite." + pfad;
        }

        /// <summary>Der Inhaltstyp zur Dateiendung einer Seitendatei.</summary>
        internal static string Inhaltstyp(string pfad)
        {
            switch (Path.GetExtension(pfad).ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Inhalt (null, wenn es ihn nicht gibt) und Inhaltstyp zu einem Pfad der Seite:
        /// eine eingebettete Datei oder ein Bild der Galerie.</summary>
        internal static async Task<(byte[] daten, string typ)> SeitenDatei(string pfad)
        {
            const string galerie = "galerie/";
            if (pfad.StartsWith(galerie, StringComparison.Ordinal))
                return (await Webdaten.BildHolen(pfad.Substring(galerie.Length)), Webdaten.MimeTyp(pfad));
            return (Einbettung.Ressource(RessourcenName(pfad)), Inhaltstyp(pfad));
        }

        private async void RessourceLiefern(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Gallery pictures are fetched from the server, so the answer is deferred.
            CoreWebView2Deferral aufschub = e.GetDeferral();
            try
            {
                (byte[] daten, string typ) = await SeitenDatei(new Uri(e.Request.Uri).AbsolutePath.TrimStart('/'));
                if (_webView != null) e.Response = Antwort(daten, typ);
            }
            finally
            {
                aufschub.Complete();
            }
        }

        private CoreWebView2WebResourceResponse Antwort(byte[] daten, string typ)
        {
            CoreWebView2Environment umgebung = _webView.CoreWebView2.Environment;
            if (daten == null) return umgebung.CreateWebResourceResponse(null, 404, "Not Found", "");
            return umgebung.CreateWebResourceResponse(new MemoryStream(daten), 200, "OK", "Content-Type: " + typ);
        }

        // ------------------------------------------------------------------ Ersatzansicht

        private void ErsatzZeigen()
        {
            SuspendLayout();
            Label hinweis = new Label
            {
                Text = "Die Launcher-Seite braucht die WebView2-Laufzeit von Microsoft. " +
                       "Installiere sie und starte den Launcher neu.",
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(8),
                Font = new Font(Font.FontFamily, 10f)
            };
            FlowLayoutPanel leiste = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 0, 6, 0) };
            Button laden = new Button { Text = "WebView2 installieren", AutoSize = true };
            laden.Click += delegate { Aktionen.Oeffnen(Ziele.WebView2); };
            LinkLabel mehr = new LinkLabel { Text = "Mehr über WebView2", AutoSize = true, Margin = new Padding(6, 10, 0, 0) };
            mehr.LinkClicked += delegate { Aktionen.Oeffnen(Ziele.WebView2Seite); };
            leiste.Controls.Add(laden);
            leiste.Controls.Add(mehr);
            Berichtfeld = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 9f),
                // Without buttons in this view, the report leaves out the button lines.
                Text = new Pruefer(_umgebung).AllePruefen().AlsText(false)
            };
            // Docked controls are laid out in reverse order: the report fills what is left.
            Controls.Add(Berichtfeld);
            Controls.Add(leiste);
            Controls.Add(hinweis);
            ActiveControl = laden;
            ResumeLayout();
        }
    }
}
