/*
 * SQL steps of a save. Each Instruction runs against the open transaction of a ContexteMetier and
 * may undo its in-memory effects in Annulation. Field carries a column and its value, and the i-th
 * field binds to parameter @pi in the statement built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;

namespace RepMetier
{
    public class Field
    {
        public readonly string Nom;
        public readonly object Valeur;

        //"%nil%" écrit NULL
        public Field(string Nom, object Valeur)
        {
            this.Nom = Nom;
            this.Valeur = Valeur;
        }

        internal object ValeurSQL
        {
            get
            {
                if (Valeur == null || "%nil%".Equals(Valeur))
                    return DBNull.Value;
                // An enum value is written as its integer; other values pass through unchanged.
                if (Valeur is Enum)
                    return Convert.ToInt32(Valeur);
                return Valeur;
            }
        }
    }

    public class Fields : List<Field>
    {
    }

    //Une instruction SQL de la transaction d'une sauvegarde
    public abstract class Instruction
    {
        internal abstract void Execution(ContexteMetier ContexteMetier);

        internal virtual void Annulation()
        {
        }
    }

    //Modification de la ligne de clé Key
    public class InsUpdateMagic : Instruction
    {
        private readonly string _Table;
        private readonly Field[] _Fields;
        private readonly long _Key;

        public InsUpdateMagic(string Table, Field[] Fields, string Key)
        {
            _Table = Table;
            _Fields = Fields;
            // The key is parsed now, so a non-numeric key throws FormatException when the
            // instruction is built.
            _Key = Convert.ToInt64(Key);
        }

        internal override void Execution(ContexteMetier ContexteMetier)
        {
            // For table "article", fields prix and libelle and key 12, this runs "UPDATE article
            // SET prix = @p0, libelle = @p1 WHERE no_article = 12".
            ContexteMetier.ExecuteSQL(String.Format("UPDATE {0} SET {1} WHERE no_{0} = {2}", _Table,
                String.Join(", ", _Fields.Select((f, i) => f.Nom + " = @p" + i)), _Key), _Fields);
        }
    }

    internal class InsDelete : Instruction
    {
        private readonly string _Table;
        private readonly long _Key;

        public InsDelete(string Table, string Key)
        {
            _Table = Table;
            _Key = Convert.ToInt64(Key);
        }

        internal override void Execution(ContexteMetier ContexteMetier)
        {
            ContexteMetier.ExecuteSQL(String.Format("DELETE FROM {0} WHERE no_{0} = {1}", _Table, _Key), new Field[0]);
        }
    }

    //Création : la clé de la mère est lue au moment de l'exécution, la clé générée est relue
    internal class InsInsert : Instruction
    {
        private readonly TClassTable _Ligne;
        private readonly Fields _Fields;

        public InsInsert(TClassTable Ligne, Fields Fields)
        {
            _Ligne = Ligne;
            _Fields = Fields;
        }

        internal override void Execution(ContexteMetier ContexteMetier)
        {
            List<Field> fields = new List<Field>(_Fields);
            if (_Ligne.GetColonneParent() != null)
                fields.Add(new Field(_Ligne.GetColonneParent(), _Ligne.GetCleParent()));
            string table = _Ligne.RefTable.Table;
            // For a row of "ligne" under "commande" with column qte, this runs "INSERT INTO ligne
            // (qte, no_commande) VALUES (@p0, @p1) RETURNING no_ligne"; with no columns at all it
            // uses DEFAULT VALUES.
            _Ligne.SetCle(ContexteMetier.ExecuteSQL(fields.Count == 0
                ? String.Format("INSERT INTO {0} DEFAULT VALUES RETURNING no_{0}", table)
                : String.Format("INSERT INTO {0} ({1}) VALUES ({2}) RETURNING no_{0}", table,
                    String.Join(", ", fields.Select(f => f.Nom)), String.Join(", ", fields.Select((f, i) => "@p" + i))), fields));
        }

        internal override void Annulation()
        {
            // Clearing the key makes the row count as new again, so the next save inserts it once
            // more.
            _Ligne.SetCle(null);
        }
    }
}
