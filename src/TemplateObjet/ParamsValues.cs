/*
 * Reads program parameters from a copy of the appSettings section taken when the object is built;
 * missing names read as an empty string.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace TemplateObjet.ParamsControl
{
    public interface IParamsValues
    {
        TLocalComportement LocalComportement { get; }
        bool GetBool(string Nom);
        string GetString(string Nom);
        int GetInt32(string Nom);
    }

    public class TLocalComportement
    {
        public int NombreMaxTaille;
        public TOptionVente OptionVente;
    }

    public class TOptionVente
    {
        public string ParamsMessageFacturePDF;
    }

    //Les paramètres du fichier de paramètres du programme
    public class ParamsValues : IParamsValues
    {
        public readonly NameValueCollection Valeurs = new NameValueCollection(ConfigurationManager.AppSettings);

        public TLocalComportement LocalComportement
        {
            get
            {
                // A new object is built on each access, reading the parameters at that moment.
                return new TLocalComportement
                {
                    NombreMaxTaille = GetInt32("NombreMaxTaille"),
                    OptionVente = new TOptionVente { ParamsMessageFacturePDF = GetString("ParamsMessageFacturePDF") }
                };
            }
        }

        public bool GetBool(string Nom)
        {
            // Only the exact text "true" counts: "True" or a missing parameter give false.
            return GetString(Nom) == "true";
        }

        public string GetString(string Nom)
        {
            return Valeurs[Nom] ?? "";
        }

        public int GetInt32(string Nom)
        {
            // A missing parameter reads as an empty string, which Convert.ToInt32 rejects with
            // FormatException.
            return Convert.ToInt32(GetString(Nom));
        }
    }
}
