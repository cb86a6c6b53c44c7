using System;
using System.IO;
using System.Net;

namespace CylaDex.Appels
{
    /// <summary>Le journal du poste et le contrôle de la version que le serveur publie.</summary>
    internal static class MiseAJour
    {
        static readonly string FICHIER_JOURNAL = Path.Combine(Fenetre.DOSSIER_LOCAL, "journal.txt");

        /// <summary>Une ligne datée de plus dans journal.txt ; ne lève jamais.</summary>
        public static void Journal(string message)
        {
            try
            {
                Directory.CreateDirectory(Fenetre.DOSSIER_LOCAL);
                File.AppendAllText(FICHIER_JOURNAL, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Demande au serveur la version du client qu'il publie (client/version.txt). Rend cette
        /// version si elle est plus récente que versionActuelle (par défaut, celle-ci), sinon null.
        /// Le client tourne depuis le dossier partagé : la nouvelle version s'y trouve déjà, et
        /// démarre à la prochaine ouverture.
        /// </summary>
        public static string VerifierEnFond(Uri serveur, string versionActuelle, int delaiMs)
        {
            try
            {
                var requete = (HttpWebRequest)WebRequest.Create(new Uri(serveur, "client/version.txt"));
                requete.Timeout = delaiMs;
                requete.ReadWriteTimeout = delaiMs;
                requete.UserAgent = "CylaDexBureau/" + Programme.VERSION;
                string publiee;
                using (WebResponse reponse = requete.GetResponse())
                using (var lecteur = new StreamReader(reponse.GetResponseStream()))
                    publiee = lecteur.ReadToEnd().Trim();
                return new Version(publiee) > new Version(versionActuelle ?? Programme.VERSION) ? publiee : null;
            }
            catch (Exception ex)
            {
                Journal("Contrôle de mise à jour impossible : " + ex.Message);
                return null;
            }
        }
    }
}
