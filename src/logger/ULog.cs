/*
 * Appends timestamped, level-tagged lines to the file that Parametre.Chemin("Journal") names.
 * ULogNF525 writes its audit lines through the same Ecrire with the NF525 level.
 */
using System;
using System.IO;
using RepGestionBase;

namespace logger
{
    //Journal du programme, dans le fichier "Journal" des paramètres
    public class ULog
    {
        public static readonly ULog ThreadLog = new ULog();
        /// <summary>
        /// Static, so the lock serialises appends from every ULog instance and thread, not just
        /// from one.
        /// </summary>
        private static readonly object _Verrou = new object();
        public readonly ULogNF525 NF525;

        public ULog()
        {
            NF525 = new ULogNF525(this);
        }

        public void Debug(string Message)
        {
            Ecrire("DEBUG", Message);
        }

        public void Info(string Message)
        {
            Ecrire("INFO", Message);
        }

        public void Warning(string Message)
        {
            Ecrire("WARNING", Message);
        }

        public void Error(Exception Exception)
        {
            Ecrire("ERROR", Exception.ToString());
        }

        internal void Ecrire(string Niveau, string Message)
        {
            lock (_Verrou)
            {
                // The path is resolved on each write. Lines carry local time to the second and end
                // with \n whatever the platform.
                File.AppendAllText(Parametre.Chemin("Journal"), String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}\n", DateTime.Now, Niveau, Message));
            }
        }
    }

    //Lignes d'audit NF525
    public class ULogNF525
    {
        private readonly ULog _Log;

        internal ULogNF525(ULog Log)
        {
            _Log = Log;
        }

        public void Audit150_ImprimanteIndisponible(string Message)
        {
            _Log.Ecrire("NF525", "150 Imprimante indisponible : " + Message);
        }
    }
}
