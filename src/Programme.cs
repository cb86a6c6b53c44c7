/*
 * Reads the station's settings from the application configuration and, if they are valid, runs the
 * main window on this thread's message loop. A bad setting only shows an error box and ends the
 * program, before any window is created.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CylaDex.Appels
{
    /// <summary>Le démarrage : les réglages du poste, puis la fenêtre de l'outil.</summary>
    internal static class Programme
    {
        public const string VERSION = "1.0.0";

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that runs the message
        /// loop.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Reglages reglages;
            try { reglages = Reglages.Lire(ConfigurationManager.AppSettings); }
            catch (ConfigurationErrorsException ex)
            {
                MessageBox.Show(ex.Message, "Diapason", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.EnableVisualStyles();
            Application.Run(new Fenetre(reglages));
        }

        /// <summary>L'icône de la fenêtre, embarquée dans l'exécutable.</summary>
        public static Icon IconeDiapason()
        {
            // The name must match the embedded resource exactly. A wrong name gives a null stream
            // rather than an icon.
            using (Stream s = typeof(Programme).Assembly.GetManifestResourceStream("CylaDex.Appels.Diapason.ico"))
                return new Icon(s);
        }
    }
}
