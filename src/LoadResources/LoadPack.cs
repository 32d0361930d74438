/*
 * Text lookup: Translate returns its text unchanged, and both StringFormat overloads format the
 * translated pattern, the second with a given number format.
 */
using System;
using System.Globalization;

namespace LoadResources
{
    //Textes du programme : le français est la langue des sources
    public static class LoadPack
    {
        public static string Translate(string Texte)
        {
            return Texte;
        }

        public static string StringFormat(string Format, params object[] Valeurs)
        {
            return String.Format(Translate(Format), Valeurs);
        }

        public static string StringFormat(NumberFormatInfo Format, string Texte, params object[] Valeurs)
        {
            return String.Format(Format, Translate(Texte), Valeurs);
        }
    }
}
