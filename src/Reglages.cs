/*
 * Turns the appSettings values into an immutable settings object. Serveur is validated strictly
 * and throws ConfigurationErrorsException, which Programme.Main shows to the user. The two flags
 * fall back to defaults when absent or unreadable.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace CylaDex.Appels
{
    /// <summary>Les réglages du poste, lus dans Diapason.exe.config (appSettings).</summary>
    internal class Reglages
    {
        public Uri Serveur { get; private set; }
        /// <summary>schéma://hôte[:port] du serveur : tout ce qui en vient reste dans l'outil.</summary>
        public string Origine { get; private set; }
        public bool MajAuto { get; private set; }
        public bool Outils { get; private set; }

        public Reglages(Uri serveur, bool majAuto, bool outils)
        {
            Serveur = serveur;
            Origine = serveur.GetLeftPart(UriPartial.Authority);
            MajAuto = majAuto;
            Outils = outils;
        }

        public static Reglages Lire(NameValueCollection valeurs)
        {
            Uri serveur;
            if (!Uri.TryCreate(valeurs["Serveur"], UriKind.Absolute, out serveur)
                || (serveur.Scheme != Uri.UriSchemeHttp && serveur.Scheme != Uri.UriSchemeHttps))
                throw new ConfigurationErrorsException("Le réglage « Serveur » de Diapason.exe.config est vide ou mal formé : « " +
                                                       valeurs["Serveur"] + " ». Il attend l'adresse du serveur, par exemple http://serveur:8080/.");
            // Automatic update is on unless "false" is given, and Outils is off unless "true" is
            // given.
            return new Reglages(serveur, Oui(valeurs["MajAuto"], true), Oui(valeurs["Outils"], false));
        }

        static bool Oui(string valeur, bool parDefaut)
        {
            bool b;
            // TryParse accepts only true/false in any case, so a value such as "oui" silently
            // gives the default.
            return bool.TryParse(valeur, out b) ? b : parDefaut;
        }
    }
}
