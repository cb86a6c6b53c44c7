/*
 * Opens the real main window on a dedicated STA thread and drives it against a throwaway
 * HttpListener on the loopback address. The tests check titles, navigation filtering, downloads,
 * permissions, window position and update notices. Each window call goes through Invoke onto that
 * one thread, while the test thread polls with Attendre until the window reaches the expected
 * state. Tests run one after another because they share the local folder, its journal and its
 * fenetre.txt.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CylaDex.Appels;
using Microsoft.Web.WebView2.Core;
using Xunit;

// Une seule fenêtre à la fois, et un seul fenetre.txt.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CylaDex.Appels.Tests
{
    /// <summary>Les travaux de Fenetre, telle que Programme l'ouvre, face à un serveur local.</summary>
    public class FenetreTests
    {
        /// <summary>
        /// This is the same path MiseAJour appends to, so tests can read what the window logged.
        /// </summary>
        static readonly string JOURNAL = Path.Combine(Fenetre.DOSSIER_LOCAL, "journal.txt");

        [Fact]
        public void LaPageDonneSonTitreALaFenetreEtLeServeurReconnaitLeClient()
        {
            using (var serveur = new Serveur(Serveur.PortLibre()))
            {
                Avec(serveur.Adresse, f =>
                {
                    // Demandes[0] is the first request the window sent, stored as "path agent", so
                    // this checks that the agent carries the program version.
                    Assert.Contains("CylaDexBureau/" + Programme.VERSION, serveur.Demandes[0]);
                    // Le clignotement passe par user32 (son remplaçant, ici) sans faire tomber la fenêtre.
                    Sur(f, () => Appeler(f, "Clignoter"));
                });
            }
        }

        [Fact]
        public void UnServeurMuetDonneLaPageDePanneJusquAuRetourDeLOutil()
        {
            // Nothing listens on this port yet, so the window must first land on its "Serveur
            // injoignable" page.
            int port = Serveur.PortLibre();
            Serveur serveur = null;
            Avec(new Uri("http://127.0.0.1:" + port + "/"), f =>
            {
                // The server starts only after the failure page is shown, and the title must then
                // reach Accueil within 15 s with no action from the test.
                serveur = new Serveur(port);
                Attendre(() => Sur(f, () => f.Text) == "Accueil - v" + Programme.VERSION, 15000);
            }, "Serveur injoignable");
            serveur.Dispose();
        }

        [Fact]
        public void CeQuiSortDuServeurEstAnnuleEtJournaliseLeResteEstSuivi()
        {
            using (var serveur = new Serveur(Serveur.PortLibre()))
            {
                Avec(serveur.Adresse, f =>
                {
                    // The Guid makes the logged line unique, so the Contains below cannot match an
                    // entry left by an earlier run in the persistent journal.
                    string ailleurs = "ftp://ailleurs.example/" + Guid.NewGuid();
                    Sur(f, () => Naviguer(f, ailleurs));
                    Assert.Contains("envoyée dehors : " + ailleurs, File.ReadAllText(JOURNAL));
                    // Only the initial page request reached the server, so the ftp address was
                    // stopped without any request to the local server.
                    Assert.Single(serveur.Demandes);
                    // A page on the same origin is followed. The test server titles every path
                    // other than "/" as "Appels".
                    Sur(f, () => Naviguer(f, serveur.Adresse + "appels.html"));
                    Attendre(() => Sur(f, () => f.Text) == "Appels - v" + Programme.VERSION);
                });
            }
        }

        [Fact]
        public void SeulLeServeurObtientSesPermissions()
        {
            // The window is created but never shown. The permission handler is called directly,
            // without a page.
            Fenetre f = Nouvelle(new Uri("http://127.0.0.1:8080/"));
            Assert.Equal(CoreWebView2PermissionState.Allow, Permission(f, "http://127.0.0.1:8080/appels", CoreWebView2PermissionKind.Notifications));
            // Camera is denied even for the server's own origin, while notifications at 549 are
            // allowed.
            Assert.Equal(CoreWebView2PermissionState.Deny, Permission(f, "http://127.0.0.1:8080/", CoreWebView2PermissionKind.Camera));
            // Port 8081 is a different origin from 8080, so even notifications are refused.
            Assert.Equal(CoreWebView2PermissionState.Deny, Permission(f, "http://127.0.0.1:8081/", CoreWebView2PermissionKind.Notifications));
            PORTEUR.Invoke(new Action(f.Dispose));
        }

        [Fact]
        public void LesTelechargementsVontDansDocumentsDiapasonSousUnNomLibre()
        {
            // A fresh name means the first download finds no existing file. The second download of
            // the same URL must then get the " (2)" suffix.
            string nom = "essai-" + Guid.NewGuid().ToString("N");
            string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents Diapason");
            string premier = Path.Combine(dossier, nom + ".csv"), second = Path.Combine(dossier, nom + " (2).csv");
            using (var serveur = new Serveur(Serveur.PortLibre()))
            {
                Avec(serveur.Adresse, f =>
                {
                    Sur(f, () => Naviguer(f, serveur.Adresse + nom + ".csv"));
                    Attendre(() => File.Exists(premier));
                    Sur(f, () => Naviguer(f, serveur.Adresse + nom + ".csv"));
                    Attendre(() => File.Exists(second));
                    // Downloading leaves the displayed page and its title unchanged.
                    Assert.Equal("Accueil - v" + Programme.VERSION, Sur(f, () => f.Text));
                });
            }
            // The files outlive the window. They are deleted only when every assertion passed.
            Assert.Equal(Serveur.CSV, File.ReadAllText(premier));
            Assert.Equal(Serveur.CSV, File.ReadAllText(second));
            File.Delete(premier);
            File.Delete(second);
        }

        [Fact]
        public void LaFermeturePasseParUnePageVideEtLaPositionEstRestauree()
        {
            using (var serveur = new Serveur(Serveur.PortLibre()))
            {
                var adresses = new List<string>();
                Avec(serveur.Adresse, f => Sur(f, delegate
                {
                    // The handler is attached after the home page loaded, so it records only
                    // navigations made while closing.
                    Vue(f).CoreWebView2.NavigationStarting += (s, e) => adresses.Add(e.Uri);
                    f.WindowState = FormWindowState.Normal;
                    f.Bounds = new Rectangle(100, 120, 1000, 700);
                    // Sur needs a value back, hence the dummy true.
                    return true;
                }));
                // Closing makes exactly one navigation, to about:blank.
                Assert.Equal(new[] { "about:blank" }, adresses);
                // The saved line begins with the x, y, width and height set at 588.
                Assert.Equal("100,120,1000,700,0", File.ReadAllText(Path.Combine(Fenetre.DOSSIER_LOCAL, "fenetre.txt")));
                // A second window reads fenetre.txt on creation and must come back at the same
                // place.
                Fenetre suivante = Nouvelle(serveur.Adresse);
                Assert.Equal(new Rectangle(100, 120, 1000, 700), suivante.Bounds);
                PORTEUR.Invoke(new Action(suivante.Dispose));
            }
        }

        [Fact]
        public void UneVersionPlusRecenteEstAnnonceeUneFoisParLaPage()
        {
            TextWriter sortie = Console.Out;
            var ecrit = new StringWriter();
            // The stub writes scripts to standard output. The writer is synchronized because the
            // UI thread writes while the test thread reads.
            Console.SetOut(TextWriter.Synchronized(ecrit));
            try
            {
                using (var serveur = new Serveur(Serveur.PortLibre()))
                {
                    Avec(serveur.Adresse, f =>
                    {
                        // The server publishes 9.9.0, which is newer than VERSION, so a notice is
                        // expected.
                        Sur(f, () => Appeler(f, "ControlerMiseAJour"));
                        Attendre(() => ecrit.ToString().Contains("toast(\"Mise à jour du client (v9.9.0) prête"));
                        Sur(f, () => Appeler(f, "ControlerMiseAJour"));
                        // The second check has reached the server once two version requests are
                        // logged. The sleep then leaves time for a second notice to appear, which
                        // 617 forbids.
                        Attendre(delegate { lock (serveur.Demandes) return serveur.Demandes.Count(d => d.StartsWith("/client/version.txt CylaDexBureau/")) == 2; });
                        Thread.Sleep(500);
                    });
                    Assert.Single(ecrit.ToString().Split('\n'), l => l.Contains("toast("));
                }
            }
            finally { Console.SetOut(sortie); }
        }

        [Fact]
        public void LeControleDeVersionNeRendQueDuPlusRecent()
        {
            using (var serveur = new Serveur(Serveur.PortLibre()))
            {
                // An equal version is not strictly newer, so null is expected.
                serveur.Version = Programme.VERSION;
                Assert.Null(MiseAJour.VerifierEnFond(serveur.Adresse, null, 5000));
            }
            // Lines already in the journal are skipped, so only this call's entry can satisfy 633.
            int avant = File.Exists(JOURNAL) ? File.ReadAllLines(JOURNAL).Length : 0;
            // The port was just freed and nothing listens on it, so the request fails and is
            // logged instead of throwing.
            Assert.Null(MiseAJour.VerifierEnFond(new Uri("http://127.0.0.1:" + Serveur.PortLibre() + "/"), null, 5000));
            Assert.Contains(File.ReadAllLines(JOURNAL).Skip(avant), l => l.Contains("Contrôle de mise à jour impossible"));
        }

        [Fact]
        public void UnServeurVideOuMalFormeEstRefuse()
        {
            foreach (string valeur in new[] { null, "", "serveur:8080", "ftp://serveur/" })
                Assert.Throws<ConfigurationErrorsException>(() => Reglages.Lire(new NameValueCollection { { "Serveur", valeur } }));
            // "oui" does not parse as a bool, so MajAuto keeps its default of true.
            Reglages r = Reglages.Lire(new NameValueCollection { { "Serveur", "http://serveur:8080/outil/" }, { "MajAuto", "oui" } });
            Assert.Equal("http://serveur:8080", r.Origine);
            Assert.True(r.MajAuto);
            Assert.False(r.Outils);
        }

        // Mono ne tient qu'un fil d'interface par processus : les fenêtres des essais s'ouvrent
        // toutes sur celui-ci, qui tourne comme celui de Programme.Main.
        static readonly Control PORTEUR = Porteur();

        /// <summary>
        /// Creates a control whose handle lives on a new STA thread. Every Invoke on it, or on
        /// windows built through it, then runs on that thread's message loop.
        /// </summary>
        static Control Porteur()
        {
            Control porteur = null;
            Exception echec = null;
            var pret = new ManualResetEventSlim();
            var fil = new Thread(delegate()
            {
                // Une exception ici finirait le fil sans bruit, et les essais attendraient sans fin.
                try
                {
                    porteur = new Control();
                    porteur.CreateControl();
                }
                catch (Exception ex) { echec = ex; }
                // The test thread is released before the loop starts. An early Invoke is queued
                // and waits until Application.Run pumps it.
                pret.Set();
                if (echec == null) Application.Run();
            }) { IsBackground = true };
            fil.SetApartmentState(ApartmentState.STA);
            fil.Start();
            pret.Wait();
            // The thread's own failure is rethrown here, on the test thread, where xunit sees it.
            if (echec != null) throw new InvalidOperationException("Le fil d'interface des essais n'a pas démarré.", echec);
            return porteur;
        }

        // Ouvre la fenêtre, attend la page au titre donné, fait l'essai puis ferme la fenêtre, même en échec.
        static void Avec(Uri serveur, Action<Fenetre> essai, string titre = "Accueil")
        {
            Fenetre f = Nouvelle(serveur);
            PORTEUR.Invoke(new Action(f.Show));
            try
            {
                // The window's title is the page title followed by " - v" and the version, hence
                // this comparison.
                Attendre(() => Sur(f, () => f.Text) == titre + " - v" + Programme.VERSION);
                essai(f);
            }
            finally
            {
                // BeginInvoke lets closing run its own navigation on the UI thread without the
                // test thread blocking in Invoke.
                f.BeginInvoke(new Action(f.Close));
                Attendre(() => f.IsDisposed);
            }
        }

        // Les contrôles se créent sur le fil de l'interface, comme dans Programme.Main.
        static Fenetre Nouvelle(Uri serveur)
        {
            // The constructor skips the checks in Reglages.Lire and turns off automatic update and
            // tools.
            return (Fenetre)PORTEUR.Invoke(new Func<Fenetre>(() => new Fenetre(new Reglages(serveur, false, false))));
        }

        static T Sur<T>(Fenetre f, Func<T> action)
        {
            // The window's handle belongs to the porter thread, so Invoke runs the function there
            // and hands back its result.
            return (T)f.Invoke(action);
        }

        /// <summary>
        /// Polls every 100 ms. When the time runs out, an assertion fails rather than the wait
        /// going on forever.
        /// </summary>
        static void Attendre(Func<bool> condition, int delaiMs = 10000)
        {
            DateTime fin = DateTime.Now.AddMilliseconds(delaiMs);
            while (!condition())
            {
                Assert.True(DateTime.Now < fin, "délai dépassé");
                Thread.Sleep(100);
            }
        }

        static Microsoft.Web.WebView2.WinForms.WebView2 Vue(Fenetre f)
        {
            // Single throws unless the window holds exactly one engine control.
            return f.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single();
        }

        static bool Naviguer(Fenetre f, string adresse)
        {
            Vue(f).CoreWebView2.Navigate(adresse);
            return true;
        }

        static object Appeler(Fenetre f, string methode, params object[] arguments)
        {
            // Finds a non-public instance method by name. A void method returns null, which
            // becomes true so that Sur can still return a value.
            return typeof(Fenetre).GetMethod(methode, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, arguments) ?? true;
        }

        // Le remplaçant du moteur ne lève jamais PermissionRequested : le gestionnaire est appelé tel quel.
        static CoreWebView2PermissionState Permission(Fenetre f, string adresse, CoreWebView2PermissionKind sorte)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs(adresse, sorte);
            // The handler is called with a null sender and this event argument, and its decision
            // is read back from State.
            Appeler(f, "QuandPermission", null, e);
            return e.State;
        }
    }

    /// <summary>Le serveur de l'outil le temps d'un test : deux pages, un CSV et la version publiée.</summary>
    sealed class Serveur : IDisposable
    {
        /// <summary>
        /// Downloads are compared to this text byte for byte.
        /// </summary>
        public const string CSV = "date;appelant\n2026-12-01;0100000000\n";
        readonly HttpListener ecoute = new HttpListener();
        /// <summary>Chaque demande reçue : le chemin, puis l'agent.</summary>
        public readonly List<string> Demandes = new List<string>();
        /// <summary>
        /// Newer than VERSION by default, so an update is announced unless a test lowers it.
        /// </summary>
        public string Version = "9.9.0";
        public readonly Uri Adresse;

        public Serveur(int port)
        {
            // The Uri form ends with "/", which HttpListener requires for a prefix.
            Adresse = new Uri("http://127.0.0.1:" + port + "/");
            ecoute.Prefixes.Add(Adresse.AbsoluteUri);
            ecoute.Start();
            new Thread(Servir) { IsBackground = true }.Start();
        }

        public static int PortLibre()
        {
            // Port 0 lets the system pick a free port. The listener is stopped so that Serveur can
            // bind it next.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        void Servir()
        {
            try
            {
                while (true)
                {
                    // This blocks until a request arrives. It throws once Dispose closes the
                    // listener, and that ends the loop through the catch.
                    HttpListenerContext c = ecoute.GetContext();
                    string chemin = c.Request.Url.AbsolutePath;
                    // Tests read the list from another thread, so access is locked, as at 614.
                    lock (Demandes) Demandes.Add(chemin + " " + c.Request.UserAgent);
                    // "/" is titled Accueil and every other HTML path Appels. Paths ending in .csv
                    // or version.txt replace the type and body, so "/client/version.txt" returns
                    // Version as plain text.
                    string type = "text/html", corps = "<html><head><title>" + (chemin == "/" ? "Accueil" : "Appels") + "</title></head><body></body></html>";
                    if (chemin.EndsWith(".csv")) { type = "text/csv"; corps = CSV; }
                    else if (chemin.EndsWith("version.txt")) { type = "text/plain"; corps = Version; }
                    byte[] octets = Encoding.UTF8.GetBytes(corps);
                    c.Response.ContentType = type;
                    c.Response.OutputStream.Write(octets, 0, octets.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { }   // l'écoute est fermée
        }

        public void Dispose()
        {
            // Closing the listener also stops the serving thread, through the exception at 771.
            ecoute.Close();
        }
    }
}
