/*
 * Holds a PostgreSQL connection, opened on construction from the "Ventes" connection string,
 * together with the current user's parameters and the thread log. Execution runs a save's
 * instructions in one transaction and keeps it in _Transaction, so that ExecuteSQL and SQLReader,
 * called by those instructions, join it. The same file also holds the error exception, the program
 * parameters, small formatting helpers and shared enums.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Npgsql;
using logger;
using RepMetier;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    //Contexte d'un traitement : la connexion PostgreSQL, les paramètres de l'utilisateur et le journal
    public class ContexteMetier : IDisposable
    {
        private readonly NpgsqlConnection _Connexion;
        private NpgsqlTransaction _Transaction;
        public readonly IParamsValues UserParams;
        public readonly ULog Logs = ULog.ThreadLog;
        public readonly bool IsolatedMode;
        public readonly bool ModeEcoleCaisse;

        public ContexteMetier()
        {
            UserParams = Parametre.CurrentUser.Params;
            IsolatedMode = UserParams.GetBool("IsolatedMode");
            ModeEcoleCaisse = UserParams.GetBool("ModeEcoleCaisse");
            _Connexion = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["Ventes"].ConnectionString);
            _Connexion.Open();
        }

        public void SQLReader(string SQL, Action<SQLReaderData> Action)
        {
            using (NpgsqlCommand commande = new NpgsqlCommand(SQL, _Connexion, _Transaction))
            using (NpgsqlDataReader reader = commande.ExecuteReader())
            {
                SQLReaderData data = new SQLReaderData(reader);
                // The action receives the same SQLReaderData on every row, positioned on the
                // current row of the reader.
                while (reader.Read())
                {
                    Action(data);
                }
            }
        }

        internal object ExecuteSQL(string SQL, IEnumerable<Field> Fields)
        {
            using (NpgsqlCommand commande = new NpgsqlCommand(SQL, _Connexion, _Transaction))
            {
                int i = 0;
                foreach (Field field in Fields)
                {
                    // Parameters are named p0, p1 and so on in the order of Fields, matching the
                    // @p0, @p1 placeholders the instructions build in the same order.
                    commande.Parameters.AddWithValue("p" + i++, field.ValeurSQL);
                }
                // Returns the first column of the first row, such as the key given back by
                // RETURNING, or null when there is no row.
                return commande.ExecuteScalar();
            }
        }

        internal void Execution(List<Instruction> Instructions)
        {
            using (_Transaction = _Connexion.BeginTransaction())
            {
                try
                {
                    foreach (Instruction instruction in Instructions)
                    {
                        instruction.Execution(this);
                    }
                    _Transaction.Commit();
                }
                catch
                {
                    // On failure every instruction is undone in memory, including those that never
                    // ran, and the exception goes on; the uncommitted transaction is rolled back
                    // as the using block disposes it.
                    Instructions.ForEach(i => i.Annulation());
                    throw;
                }
                finally
                {
                    // Cleared so that later reads and writes on this context run outside the
                    // finished transaction.
                    _Transaction = null;
                }
            }
        }

        public void Dispose()
        {
            _Connexion.Dispose();
        }
    }

    public class ContexteMetierEventArgs : EventArgs
    {
        public readonly ContexteMetier ContexteMetier;

        public ContexteMetierEventArgs(ContexteMetier ContexteMetier)
        {
            this.ContexteMetier = ContexteMetier;
        }
    }

    public class UError
    {
        public int IdErr;
    }

    public class UEG_Exception : Exception
    {
        public readonly UError UError;

        public UEG_Exception(int IdErr, string Message) : base(Message)
        {
            UError = new UError { IdErr = IdErr };
        }
    }

    //L'utilisateur de la caisse et ses paramètres, lus dans le fichier de paramètres du programme
    public class Parametre
    {
        public static readonly Parametre CurrentUser = new Parametre();
        public readonly IParamsValues Params = new ParamsValues();

        //Un fichier ou dossier des paramètres, relatif au dossier du programme
        public static string Chemin(string Nom)
        {
            // The setting named Nom must exist: Path.Combine throws on a null path.
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings[Nom]);
        }
    }

    public static class Signature
    {
        //Numéro interne NF525 d'un document
        public static string FormatNF525DocumentNoInterne(long No)
        {
            // Pads to ten digits: 42 gives "0000000042".
            return No.ToString("D10");
        }
    }
}

namespace RepGestionSQL
{
    public class SQLReaderData
    {
        public readonly System.Data.Common.DbDataReader DataReader;

        public SQLReaderData(System.Data.Common.DbDataReader DataReader)
        {
            this.DataReader = DataReader;
        }
    }

    public static class SQLFormat
    {
        public static string FormatSQLDateTime(this DateTime Date)
        {
            // Invariant culture and a 24-hour clock keep the text the same on every machine, with
            // 2 pm written as 14.
            return Date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace RepCommon
{
    public class Constantes
    {
        public enum RepPriorities { Principale, Secondaire }
    }

    public enum TypeQuarantaine { Efface = 0, Quarantaine = 1 }
}
