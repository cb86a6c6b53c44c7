using System;
using System.IO;
using System.Net;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CylaDex.Appels
{
    /// <summary>
    /// La fenêtre où tourne l'interface existante, telle quelle. WebView2 est un moteur
    /// Microsoft Edge intégré à l'application ; il prend sa place quel que soit le
    /// navigateur installé sur le poste.
    /// </summary>
    internal class Fenetre : Form
    {
        internal static readonly string DOSSIER_LOCAL = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CylaDex", "Appels");
        static readonly string FICHIER_FENETRE = Path.Combine(DOSSIER_LOCAL, "fenetre.txt");

        const int DELAI_NOUVEL_ESSAI_MS = 10000;
        const int DELAI_PREMIERE_MAJ_MS = 30000;
        const int DELAI_MAJ_MS = 6 * 60 * 60 * 1000;

        // Vrai dès qu'un champ d'une fenêtre ouverte a été modifié : la fermeture
        // demande alors son avis.
        const string SCRIPT_SAISIE_EN_COURS =
            "(function () {" +
            "  var ouvertes = Array.prototype.slice.call(document.querySelectorAll('.modal-overlay:not(.hidden)'));" +
            "  if (!ouvertes.length) return false;" +
            "  try {" +
            "    return ouvertes.some(function (m) {" +
            "      var a = etatInitialModale.get(m.id);" +
            "      return a !== undefined && a !== signatureModale(m.id);" +
            "    });" +
            "  } catch (e) { return true; }" +
            "})()";

        const uint FLASHW_STOP = 0;
        const uint FLASHW_TRAY = 2;
        const uint FLASHW_TIMERNOFG = 12;

        readonly Reglages reglages;
        readonly WebView2 vue;
        readonly System.Windows.Forms.Timer nouvelEssai;
        readonly System.Windows.Forms.Timer controleMaj;
        string majAnnoncee;
        bool enPanne;
        bool fermetureAutorisee;
        bool fermetureLancee;

        public Fenetre(Reglages r)
        {
            reglages = r;
            Text = "Diapason" + TITRE_VERSION;
            Icon = Programme.IconeDiapason();
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.Manual;
            Bounds = new Rectangle(80, 60, 1440, 900);
            BackColor = Color.FromArgb(27, 34, 40);
            RestaurerPosition();
            // Un poste d'accueil s'ouvre sur son navigateur plein écran : on reproduit.
            WindowState = FormWindowState.Maximized;

            vue = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            Controls.Add(vue);

            nouvelEssai = new System.Windows.Forms.Timer { Interval = DELAI_NOUVEL_ESSAI_MS };
            // The timer is one-shot. AfficherPanne restarts it after each failed load, so retries
            // keep coming every 10 seconds until a load succeeds.
            nouvelEssai.Tick += (s, e) => { nouvelEssai.Stop(); if (vue.CoreWebView2 != null) vue.CoreWebView2.Navigate(reglages.Serveur.AbsoluteUri); };

            controleMaj = new System.Windows.Forms.Timer { Interval = DELAI_PREMIERE_MAJ_MS };
            controleMaj.Tick += (s, e) => ControlerMiseAJour();
            if (reglages.MajAuto) controleMaj.Start();

            Load += (s, e) => Demarrer();
            FormClosing += QuandFermeture;
            Activated += (s, e) => ArreterClignotement();
        }

        async void Demarrer()
        {
            // Hors du dossier partagé : le cache WebView2 n'a rien à faire sur le réseau.
            string dossierCache = Path.Combine(DOSSIER_LOCAL, "WebView2");

            // Options du moteur au lancement : lecture automatique sans geste de l'utilisateur,
            // pas de ralentissement quand la fenêtre est en arrière-plan.
            var options = new StringBuilder();
            options.Append("--autoplay-policy=no-user-gesture-required");
            options.Append(" --disable-background-timer-throttling");
            options.Append(" --disable-renderer-backgrounding");
            options.Append(" --disable-backgrounding-occluded-windows");
            // The flag is added only for http servers. With https, the origin is already secure.
            if (reglages.Serveur.Scheme == Uri.UriSchemeHttp)
                // Le serveur est servi en http : son origine, et elle seule, est déclarée
                // sûre pour la session, afin que les fonctions réservées aux contextes
                // sécurisés restent disponibles.
                options.Append(" --unsafely-treat-insecure-origin-as-secure=" + reglages.Origine);
            var optionsEnvironnement = new CoreWebView2EnvironmentOptions(options.ToString());

            try
            {
                // The user data folder is per user under LocalApplicationData, so WebView2
                // profiles, including saved passwords and autofill, are not shared between
                // accounts.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dossierCache, optionsEnvironnement);
                await vue.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show("Le moteur Microsoft Edge WebView2 n'est pas installé sur ce poste.\n\n" +
                                "Il est présent d'office sur Windows 11 ; sur Windows 10, l'installer depuis le site de Microsoft (« WebView2 Runtime »).",
                                Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // fermetureAutorisee must be set before Close, or QuandFermeture would cancel the
                // close.
                fermetureAutorisee = true;
                Close();
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Démarrage impossible : " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                fermetureAutorisee = true;
                Close();
                return;
            }

            CoreWebView2 coeur = vue.CoreWebView2;
            CoreWebView2Settings s = coeur.Settings;
            s.AreDevToolsEnabled = reglages.Outils;
            s.IsStatusBarEnabled = false;
            s.IsPasswordAutosaveEnabled = true;
            s.IsGeneralAutofillEnabled = true;
            // Le serveur reconnaît l'application à ce jeton du moteur.
            s.UserAgent = s.UserAgent + " CylaDexBureau/" + Programme.VERSION;

            coeur.DocumentTitleChanged += QuandTitreChange;
            coeur.NavigationStarting += QuandNavigation;
            coeur.NavigationCompleted += QuandNavigationTerminee;
            coeur.NewWindowRequested += QuandNouvelleFenetre;
            coeur.PermissionRequested += QuandPermission;
            coeur.DownloadStarting += QuandTelechargement;
            // A crashed engine process is answered by reloading the page, and the user gets no
            // prompt.
            coeur.ProcessFailed += delegate { if (vue.CoreWebView2 != null) vue.CoreWebView2.Reload(); };

            coeur.Navigate(reglages.Serveur.AbsoluteUri);
        }

        /// <summary>Vrai pour tout ce qui reste dans l'outil : les adresses de la même origine que le serveur.</summary>
        bool EstDuServeur(string adresse)
        {
            Uri u;
            if (!Uri.TryCreate(adresse, UriKind.Absolute, out u)) return false;
            return string.Equals(u.GetLeftPart(UriPartial.Authority), reglages.Origine, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Ce qui sort de l'outil ne reste pas dans sa fenêtre unique.</summary>
        static void OuvrirDehors(string adresse)
        {
            Uri u;
            if (!Uri.TryCreate(adresse, UriKind.Absolute, out u)) return;
            // Only web, mail and phone links are passed to the shell. Any other scheme is dropped
            // without a message.
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeMailto && u.Scheme != "tel")
                return;
            // A failure to launch the external handler is ignored, so it never interrupts the
            // tool.
            try { System.Diagnostics.Process.Start(u.AbsoluteUri); } catch (Exception) { }
        }

        /// <summary>Les pages du serveur restent dans l'outil ; toute autre navigation part dehors.</summary>
        void QuandNavigation(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            string adresse = e.Uri ?? "";
            // about: and data: pages are allowed so that the blank page used when closing and the
            // error page from NavigateToString stay inside the window.
            if (fermetureLancee || EstDuServeur(adresse) || adresse.StartsWith("about:") || adresse.StartsWith("data:"))
                return;
            e.Cancel = true;
            // Only the first 80 characters are logged, so long addresses with query strings do not
            // fill the log.
            MiseAJour.Journal("Navigation hors de l'outil, envoyée dehors : " + (adresse.Length > 80 ? adresse.Substring(0, 80) : adresse));
            OuvrirDehors(adresse);
        }

        // Les fichiers téléchargés vont dans Documents Diapason, et s'ouvrent dès qu'ils
        // y sont arrivés.
        void QuandTelechargement(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            string dest;
            // CheminLibre gets only the file name the engine proposed, without its folder.
            try { dest = DocumentsDiapason.CheminLibre(Path.GetFileName(e.ResultFilePath)); }
            catch (Exception ex)
            {
                // Le téléchargement reste alors au dossier par défaut du moteur.
                MiseAJour.Journal("Dossier Documents Diapason indisponible : " + ex.Message);
                return;
            }
            e.ResultFilePath = dest;
            // Handled suppresses the engine's own download UI. On the exception path above it is
            // not set, so that UI stays.
            e.Handled = true;
            CoreWebView2DownloadOperation op = e.DownloadOperation;
            op.StateChanged += delegate
            {
                // The handler runs on every state change. Only the two final states act, and an
                // in-progress change does nothing.
                if (op.State == CoreWebView2DownloadState.Completed)
                    DocumentsDiapason.Montrer(op.ResultFilePath);
                else if (op.State == CoreWebView2DownloadState.Interrupted)
                    MessageBox.Show(this, "Le fichier n'a pas pu être enregistré dans « Documents Diapason ».\nMotif : " + op.InterruptReason,
                                    "Diapason", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
        }

        /// <summary>window.open : l'outil n'ouvre pas de seconde fenêtre, l'adresse part dehors.</summary>
        void QuandNouvelleFenetre(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            OuvrirDehors(e.Uri);
        }

        void QuandNavigationTerminee(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (fermetureLancee)
            {
                // La page vide est arrivée : la fermeture se poursuit.
                fermetureAutorisee = true;
                // Close is queued rather than called inside the engine's event, so the form is not
                // torn down while the WebView2 is still raising it.
                BeginInvoke(new Action(Close));
                return;
            }
            // Only a page of the server clears the flag, restoring normal closing with the
            // unsaved-input check, update announcements and taskbar flashing. The error page from
            // NavigateToString also loads successfully, and leaves it set.
            if (e.IsSuccess) { if (EstDuServeur(vue.CoreWebView2.Source)) enPanne = false; return; }
            // Navigation annulée (envoyée dehors, par exemple) : rien à signaler.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            AfficherPanne(e.WebErrorStatus.ToString());
        }

        void AfficherPanne(string cause)
        {
            enPanne = true;
            string html =
"<!doctype html><html lang='fr'><head><meta charset='utf-8'><title>Serveur injoignable</title>" +
"<style>body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;background:#1b2228;color:#fff;font:15px 'Segoe UI',sans-serif}" +
".c{max-width:520px;padding:28px 32px;background:#fff;color:#1b2228;border-bottom:4px solid #dafe0a}h1{font-size:19px;margin:0 0 12px}" +
"p{margin:8px 0;line-height:1.45}code{background:#eef0f2;padding:1px 5px}.g{color:#5b6670;font-size:13px}</style></head><body>" +
"<div class='c'><h1>Le serveur ne répond pas</h1><p>Adresse : <code>" + EchapperHtml(reglages.Serveur.AbsoluteUri) + "</code></p>" +
"<p>Nouvel essai automatique dans " + (DELAI_NOUVEL_ESSAI_MS / 1000) + " secondes. Si ça dure, vérifiez que le serveur est allumé et que ce poste est sur le réseau de l'entreprise.</p>" +
"<p class='g'>Détail : " + EchapperHtml(cause) + "</p></div></body></html>";
            vue.CoreWebView2.NavigateToString(html);
            // Stop then Start resets the countdown, so a new failure waits a full interval again.
            nouvelEssai.Stop();
            nouvelEssai.Start();
        }

        static string EchapperHtml(string s)
        {
            return WebUtility.HtmlEncode(s ?? "");
        }

        /// <summary>Notifications, lecture du presse-papiers, téléchargements multiples et lecture
        /// automatique sont les seules permissions du poste, et uniquement depuis son serveur.
        /// Le reste se refuse.</summary>
        void QuandPermission(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // The origin check comes before the kind check, so even an allowed kind is refused for
            // any other page.
            if (!EstDuServeur(e.Uri)) { e.State = CoreWebView2PermissionState.Deny; return; }
            switch (e.PermissionKind)
            {
                case CoreWebView2PermissionKind.Notifications:
                case CoreWebView2PermissionKind.ClipboardRead:
                case CoreWebView2PermissionKind.MultipleAutomaticDownloads:
                case CoreWebView2PermissionKind.Autoplay:
                    e.State = CoreWebView2PermissionState.Allow; break;
                default:
                    e.State = CoreWebView2PermissionState.Deny; break;
            }
        }

        void QuandTitreChange(object sender, object e)
        {
            string t = vue.CoreWebView2.DocumentTitle;
            if (!string.IsNullOrEmpty(t)) Text = t + TITRE_VERSION;
            // The error page also changes the title, so the enPanne check keeps outages from
            // flashing the taskbar.
            if (!enPanne && Form.ActiveForm != this) Clignoter();
        }

        void Clignoter()
        {
            var info = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                hwnd = Handle,
                dwFlags = FLASHW_TRAY | FLASHW_TIMERNOFG,
            };
            FlashWindowEx(ref info);
        }

        void ArreterClignotement()
        {
            // Activated can come before the handle exists, and reading Handle then would create
            // it.
            if (!IsHandleCreated) return;
            var info = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                hwnd = Handle,
                dwFlags = FLASHW_STOP,
            };
            FlashWindowEx(ref info);
        }

        async void QuandFermeture(object sender, FormClosingEventArgs e)
        {
            // Closing goes straight through when it was already allowed, when there is no engine
            // or page to ask, when the error page is showing, or when Windows or the task manager
            // ends the session, since waiting on a script then could hold up logoff. Only in these
            // cases does the position get saved here.
            if (fermetureAutorisee || vue.CoreWebView2 == null || enPanne
                || e.CloseReason == CloseReason.WindowsShutDown
                || e.CloseReason == CloseReason.TaskManagerClosing)
            { EnregistrerPosition(); return; }
            // A second close request during the shutdown sequence is swallowed, so the user cannot
            // stack up dialogs or blank-page navigations.
            if (fermetureLancee) { e.Cancel = true; return; }
            // The close is cancelled before the first await, because the handler returns to
            // WinForms at that point and anything set later is not seen.
            e.Cancel = true;

            // On ne ferme pas sous les doigts de quelqu'un occupé à saisir. Un script
            // défaillant dans la page compte comme une saisie en cours.
            bool saisieEnCours = false;
            try
            {
                string r = await vue.CoreWebView2.ExecuteScriptAsync(SCRIPT_SAISIE_EN_COURS);
                // ExecuteScriptAsync hands back the result as JSON text, so a true result arrives
                // as the string "true". Anything else, including "null", counts as no input in
                // progress.
                saisieEnCours = r == "true";
            }
            catch (Exception) { /* état illisible : on ferme */ }
            if (saisieEnCours)
            {
                DialogResult r = MessageBox.Show(
                    "Une fenêtre de saisie est ouverte et contient des données non enregistrées.\n\n" +
                    "Fermer l'outil quand même ? Ces données seront perdues.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                // "No" is the default button. Refusing just leaves the earlier cancellation in
                // place, and the window stays open.
                if (r != DialogResult.Yes) return;
            }

            // La page est d'abord quittée pour une page vide ; la fermeture suit à
            // l'arrivée de celle-ci. Si elle n'arrive pas, un filet ferme quand même
            // au bout de 2,5 secondes.
            fermetureLancee = true;
            EnregistrerPosition();
            var filet = new System.Windows.Forms.Timer { Interval = 2500 };
            // The fallback timer sets fermetureAutorisee itself, so QuandFermeture lets this Close
            // through at once.
            filet.Tick += delegate { filet.Stop(); fermetureAutorisee = true; Close(); };
            filet.Start();
            // While fermetureLancee is set, QuandNavigation lets this address through, and
            // QuandNavigationTerminee then finishes the close.
            vue.CoreWebView2.Navigate("about:blank");
        }

        void RestaurerPosition()
        {
            try
            {
                if (!File.Exists(FICHIER_FENETRE)) return;
                string[] p = File.ReadAllText(FICHIER_FENETRE).Trim().Split(',');
                // The fifth field, the maximized flag, is required for the line to count as valid,
                // but it is not read. The constructor maximizes the window anyway.
                if (p.Length < 5) return;
                var etendue = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
                bool visible = false;
                foreach (Screen ecran in Screen.AllScreens)
                    if (ecran.WorkingArea.IntersectsWith(etendue)) visible = true;
                if (!visible) return;                                    // l'écran de la dernière fois n'est plus là
                Bounds = etendue;
            }
            catch (Exception) { }
        }

        void EnregistrerPosition()
        {
            try
            {
                // RestoreBounds gives the normal-size rectangle when the window is maximized or
                // minimized, so the file never stores the full-screen size. Example:
                // "80,60,1440,900,1".
                Rectangle dernier = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                Directory.CreateDirectory(DOSSIER_LOCAL);
                File.WriteAllText(FICHIER_FENETRE,
                    dernier.X + "," + dernier.Y + "," + dernier.Width + "," + dernier.Height + "," + (WindowState == FormWindowState.Maximized ? "1" : "0"));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Vérification silencieuse en arrière-plan, 30 secondes après l'ouverture puis toutes
        /// les 6 heures. On ne touche pas à la page : un message discret annonce la mise à jour,
        /// qui s'installe à la prochaine ouverture.
        /// </summary>
        void ControlerMiseAJour()
        {
            // The timer is stopped while a check runs, so a slow check cannot overlap the next
            // tick.
            controleMaj.Stop();
            Uri serveur = reglages.Serveur;
            Task<string> tache = Task.Factory.StartNew(delegate
            {
                return MiseAJour.VerifierEnFond(serveur, null, DELAI_PREMIERE_MAJ_MS);
            });
            tache.ContinueWith(delegate(Task<string> fini)
            {
                if (IsDisposed) return;
                // A failed check counts as "no update" and does not stop later checks.
                string version = fini.IsFaulted ? null : fini.Result;
                if (version != null && version != majAnnoncee)
                    AnnoncerMiseAJour(version);
                // After the first check at 30 s, the interval becomes 6 h (6*60*60*1000 =
                // 21,600,000 ms, within int range).
                controleMaj.Interval = DELAI_MAJ_MS;
                controleMaj.Start();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void AnnoncerMiseAJour(string version)
        {
            // The version is recorded even if the page cannot show it now, so the same version is
            // not announced again later.
            majAnnoncee = version;
            if (vue.CoreWebView2 == null || enPanne) return;
            string msg = "Mise à jour du client (v" + version + ") prête : elle s'installera à la prochaine ouverture.";
            vue.CoreWebView2.ExecuteScriptAsync(
                "typeof toast === 'function' && toast(\"" + msg.Replace("\\", "").Replace("\"", "").Replace("\r", "").Replace("\n", "") + "\")");
        }

        static readonly string TITRE_VERSION = " - v" + Programme.VERSION;

        // FlashWindowEx fait clignoter la fenêtre dans la barre des tâches quand la page change de titre en arrière-plan.
        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO pwfi);
    }
}
