/*
 * Builds lowercase tags of the form number@licenceID and tests whether a tag is present, so a null
 * number gives a null tag that TagExiste reports as missing.
 */
using System;

namespace ralrifen_Systeme
{
    //Données reçues du serveur central : un objet importé est repéré par son tag
    public class MetaCentral
    {
        public class EtatServeur
        {
            public string ServeurLicenceID;
            public TMetaComportement MetaComportement = new TMetaComportement();
        }

        public class TMetaComportement
        {
            public string Prefix = "";
        }

        public static string GetTag(long? No, string ServeurLicenceID)
        {
            if (No == null)
                return null;
            // For example, No 42 with ServeurLicenceID "ABC" gives "42@abc".
            return String.Format("{0}@{1}", No, ServeurLicenceID).ToLower();
        }

        public static bool TagExiste(string Tag)
        {
            // An empty tag counts as missing, just like null.
            return !String.IsNullOrEmpty(Tag);
        }
    }
}
