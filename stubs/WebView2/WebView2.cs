// Remplaçant du moteur Microsoft Edge WebView2 (Microsoft.Web.WebView2), pour que Diapason tourne
// hors de Windows, où le vrai moteur ne démarre pas. Seuls les membres qu'appelle Fenetre y sont.
// Ni script, ni CSS, ni mise en page : la page s'affiche en texte brut, suivie de ses liens.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; private set; }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // This stub only creates the data folder and always succeeds, ignoring the browser
            // folder and options. The real CreateAsync starts a browser runtime and fails when
            // none is installed.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These flags only store values here and start false. In WebView2 they act on the browser,
        /// and dev tools, status bar and general autofill default to true.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36 Edg/120.0.0.0";
    }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled }
    public enum CoreWebView2PermissionKind { Camera, Notifications, ClipboardRead, MultipleAutomaticDownloads, Autoplay }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2DownloadInterruptReason { None, FileFailed }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind permissionKind)
        {
            Uri = uri;
            PermissionKind = permissionKind;
        }
        public string Uri { get; private set; }
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation downloadOperation, string resultFilePath)
        {
            DownloadOperation = downloadOperation;
            ResultFilePath = resultFilePath;
        }
        public CoreWebView2DownloadOperation DownloadOperation { get; private set; }
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public event EventHandler<object> StateChanged;
        public CoreWebView2DownloadState State { get; private set; }
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }
        public string ResultFilePath { get; private set; }

        /// <summary>Le contenu reçu est écrit là où les gestionnaires l'ont envoyé.</summary>
        internal void Ecrire(string chemin, byte[] contenu)
        {
            ResultFilePath = chemin;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(chemin));
                File.WriteAllBytes(chemin, contenu);
                State = CoreWebView2DownloadState.Completed;
            }
            catch (Exception)
            {
                State = CoreWebView2DownloadState.Interrupted;
                InterruptReason = CoreWebView2DownloadInterruptReason.FileFailed;
            }
            StateChanged?.Invoke(this, null);
        }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 controle;
        readonly TaskScheduler interfaceUtilisateur = TaskScheduler.FromCurrentSynchronizationContext();
        string adresse = "about:blank";

        internal CoreWebView2(WinForms.WebView2 c)
        {
            controle = c;
            Settings = new CoreWebView2Settings();
            DocumentTitle = "";
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }
        public string Source { get { return adresse; } }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        // Jamais levés ici : pas de processus du moteur, pas de script dans la page.
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri)
        {
            var debut = new CoreWebView2NavigationStartingEventArgs(uri);
            // NavigationStarting is raised before Navigate returns, and for about:blank and data
            // pages NavigationCompleted is too. In WebView2 both events arrive later, after
            // Navigate has returned.
            NavigationStarting?.Invoke(this, debut);
            if (debut.Cancel) { Terminer(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
            if (uri == "about:blank") { Afficher(uri, ""); return; }
            if (uri.StartsWith("data:text/html,")) { Afficher(uri, Uri.UnescapeDataString(uri.Substring(15))); return; }

            // La requête part hors du fil de l'interface ; sa réponse y revient.
            var client = new WebClient();
            client.Headers[HttpRequestHeader.UserAgent] = Settings.UserAgent;
            // WebClient throws on HTTP error codes, so a 404 or 500 ends as a failed navigation
            // with no page shown, whereas WebView2 displays the body the server sent.
            Task.Factory.StartNew(() => client.DownloadData(uri)).ContinueWith(delegate(Task<byte[]> fini)
            {
                if (fini.IsFaulted) { Terminer(false, Statut(fini.Exception.InnerException as WebException)); return; }
                string type = client.ResponseHeaders["Content-Type"] ?? "", disposition = client.ResponseHeaders["Content-Disposition"] ?? "";
                if (type.StartsWith("text/html") && !disposition.StartsWith("attachment"))
                    Afficher(uri, Encoding.UTF8.GetString(fini.Result));
                else
                    Telecharger(uri, disposition, fini.Result);
            }, interfaceUtilisateur);
        }

        public void NavigateToString(string htmlContent)
        {
            Navigate("data:text/html," + Uri.EscapeDataString(htmlContent));
        }

        public void Reload()
        {
            Navigate(adresse);
        }

        /// <summary>Sans moteur de script : le script est écrit sur la sortie standard.</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Console.WriteLine(javaScript);
            // The result is always the string "null". WebView2 instead runs the script in the page
            // and returns its result as JSON.
            return Task.FromResult("null");
        }

        /// <summary>Un clic sur un lien : target="_blank" demande une nouvelle fenêtre, le reste navigue.</summary>
        internal void Cliquer(string uri, bool nouvelleFenetre)
        {
            if (nouvelleFenetre)
            {
                var demande = new CoreWebView2NewWindowRequestedEventArgs(uri);
                NewWindowRequested?.Invoke(this, demande);
                if (demande.Handled) return;
            }
            Navigate(uri);
        }

        static CoreWebView2WebErrorStatus Statut(WebException ex)
        {
            switch (ex == null ? WebExceptionStatus.UnknownError : ex.Status)
            {
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }

        void Afficher(string uri, string html)
        {
            adresse = uri;
            controle.Montrer(html, new Uri(uri));
            Match titre = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string nouveau = titre.Success ? WebUtility.HtmlDecode(titre.Groups[1].Value.Trim()) : "";
            if (nouveau != DocumentTitle)
            {
                DocumentTitle = nouveau;
                DocumentTitleChanged?.Invoke(this, null);
            }
            Terminer(true, CoreWebView2WebErrorStatus.Unknown);
        }

        /// <summary>Ce qui n'est pas une page se télécharge, dans Téléchargements sauf avis contraire ; la page reste.</summary>
        void Telecharger(string uri, string disposition, byte[] contenu)
        {
            Match nom = Regex.Match(disposition, "filename=\"?([^\";]+)");
            string fichier = nom.Success ? nom.Groups[1].Value : Path.GetFileName(new Uri(uri).LocalPath);
            var operation = new CoreWebView2DownloadOperation();
            var debut = new CoreWebView2DownloadStartingEventArgs(operation,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", fichier));
            DownloadStarting?.Invoke(this, debut);
            operation.Ecrire(debut.ResultFilePath, contenu);
            Terminer(false, CoreWebView2WebErrorStatus.OperationCanceled);
        }

        void Terminer(bool reussite, CoreWebView2WebErrorStatus statut)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(reussite, statut));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        LinkLabel page;

        public WebView2()
        {
            Montrer("", null);
        }

        /// <summary>Null jusqu'à la fin d'EnsureCoreWebView2Async.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment argument is ignored and the engine exists as soon as this returns,
            // with no browser process started.
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        /// <summary>Le texte de la page, puis ses liens, chacun cliquable.</summary>
        internal void Montrer(string html, Uri adresse)
        {
            var texte = new StringBuilder(Texte(html));
            var liens = new System.Collections.Generic.List<LinkLabel.Link>();
            foreach (Match a in Regex.Matches(html, "<a\\s([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                Match href = Regex.Match(a.Groups[1].Value, "href\\s*=\\s*[\"']([^\"']*)", RegexOptions.IgnoreCase);
                Uri cible;
                if (!href.Success || !Uri.TryCreate(adresse, WebUtility.HtmlDecode(href.Groups[1].Value), out cible)) continue;
                bool nouvelleFenetre = Regex.IsMatch(a.Groups[1].Value, "target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);
                string libelle = Texte(a.Groups[2].Value);
                if (libelle == "") libelle = cible.AbsoluteUri;
                texte.Append("\n\n");
                liens.Add(new LinkLabel.Link(texte.Length, libelle.Length, Tuple.Create(cible.AbsoluteUri, nouvelleFenetre)));
                texte.Append(libelle);
            }
            // Sous Mono, un LinkLabel lève une exception, qui ferme l'application, au passage de la
            // souris quand son texte est vide, et à la perte du focus quand ses liens ont changé :
            // chaque page a donc le sien, et la page vide y est une espace.
            LinkLabel ancienne = page;
            page = new LinkLabel { Dock = DockStyle.Fill, BackColor = Color.White, ForeColor = Color.Black, Text = texte.Length > 0 ? texte.ToString() : " " };
            page.Links.Clear();
            foreach (LinkLabel.Link lien in liens) page.Links.Add(lien);
            page.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e)
            {
                var lien = (Tuple<string, bool>)e.Link.LinkData;
                CoreWebView2.Cliquer(lien.Item1, lien.Item2);
            };
            Controls.Add(page);
            if (ancienne != null) ancienne.Dispose();
        }

        static string Texte(string html)
        {
            string t = Regex.Replace(html, "<!--.*?-->|<(script|style|title)[^>]*>.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            t = Regex.Replace(t, "<(br|/p|/h\\d|/div|/li|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
            t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]*>", ""));
            return Regex.Replace(Regex.Replace(t, "[ \t]+", " "), "\\s*\n\\s*", "\n").Trim();
        }
    }
}
