using System;
using System.Diagnostics;
using System.IO;

namespace CylaDex.Appels
{
    /// <summary>Le dossier « Documents Diapason », dans les documents de l'utilisateur, où arrivent les téléchargements.</summary>
    internal static class DocumentsDiapason
    {
        /// <summary>Le chemin de nom dans le dossier, créé au besoin ; « nom (2).ext », « nom (3).ext »… s'il est pris.</summary>
        public static string CheminLibre(string nom)
        {
            string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents Diapason");
            Directory.CreateDirectory(dossier);
            string chemin = Path.Combine(dossier, nom);
            for (int n = 2; File.Exists(chemin); n++)
                chemin = Path.Combine(dossier, Path.GetFileNameWithoutExtension(nom) + " (" + n + ")" + Path.GetExtension(nom));
            return chemin;
        }

        /// <summary>Ouvre le fichier avec le programme du poste ; un échec va au journal, sans plus.</summary>
        public static void Montrer(string chemin)
        {
            try { Process.Start(chemin); }
            catch (Exception ex) { MiseAJour.Journal("Ouverture impossible de " + chemin + " : " + ex.Message); }
        }
    }
}
