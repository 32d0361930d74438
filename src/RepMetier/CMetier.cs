/*
 * Base of the business objects: a subclass gives its tables through NewClass, and Load reads one
 * row and its child rows. Sauvegarde raises EvAvantSauvegarde and runs ListCheckData. It then
 * turns every table into SQL instructions and runs them in one transaction before marking the
 * tables saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepCommon;
using RepGestionBase;
using LoadResources;

namespace RepMetier
{
    //Objet métier : un arbre de TClassTable chargé et sauvegardé d'un bloc
    public abstract class CMetier
    {
        public class ContexteCMetier
        {
            public readonly CMetier Metier;

            internal ContexteCMetier(CMetier Metier)
            {
                this.Metier = Metier;
            }
        }

        public bool TransactionClient = true;
        public Constantes.RepPriorities RepPriorities = Constantes.RepPriorities.Principale;
        public event EventHandler<ContexteMetierEventArgs> EvAvantSauvegarde;
        private readonly TClassTable[] _Tables;

        protected CMetier()
        {
            // NewClass runs from the base constructor, before the subclass constructor body, so it
            // cannot rely on fields that body sets.
            _Tables = NewClass(null, new ContexteCMetier(this));
        }

        protected abstract TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier);

        public virtual List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }

        public bool IsCreation()
        {
            // The first table is the root: the object is new while its key is null.
            return _Tables[0].IsCreation;
        }

        public void Load(ContexteMetier ContexteMetier, ChampWhere Where)
        {
            // The table is chosen by name; First throws when no table matches Where.Table, and
            // Where.Where is put into the SQL as written.
            TClassTable table = _Tables.First(t => t.RefTable.Table == Where.Table);
            ContexteMetier.SQLReader(String.Format("SELECT * FROM {0} WHERE {1} LIMIT 1", Where.Table, Where.Where),
                data => table.Lecture(data.DataReader));
            // When no row matched, the key stays null and child tables are not read.
            if (!table.IsCreation)
            {
                table.LectureTables(ContexteMetier);
            }
        }

        public void Sauvegarde(ContexteMetier ContexteMetier, bool ErreurStop)
        {
            EvAvantSauvegarde?.Invoke(this, new ContexteMetierEventArgs(ContexteMetier));

            List<int> erreurs = ListCheckData(ContexteMetier);
            if (erreurs.Count > 0)
            {
                // The first code becomes IdErr and all are listed: codes 3 and 7 give IdErr 3 and
                // "Erreurs de contrôle : 3, 7".
                throw new UEG_Exception(erreurs[0], LoadPack.StringFormat("Erreurs de contrôle : {0}", String.Join(", ", erreurs)));
            }

            List<Instruction> instructions = new List<Instruction>();
            foreach (TClassTable table in _Tables)
            {
                table.Ecriture(instructions, ErreurStop);
            }
            ContexteMetier.Execution(instructions);
            // Reached only when the transaction succeeded, so after a failure the modified columns
            // remain marked and a new save writes them again.
            foreach (TClassTable table in _Tables)
            {
                table.FinEcriture();
            }
        }
    }

    //Un objet de donnée posé sur une ligne
    public class MetierData
    {
        protected readonly TClassTable _Donnee;

        protected MetierData(TClassTable Donnee)
        {
            _Donnee = Donnee;
        }
    }

    public class ChampWhere
    {
        public readonly string Table;
        public readonly string Where;

        public ChampWhere(string Table, string Where)
        {
            this.Table = Table;
            this.Where = Where;
        }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class ErreurAttribut : Attribute
    {
        public readonly string Erreurs;

        public ErreurAttribut(string Erreurs)
        {
            this.Erreurs = Erreurs;
        }
    }
}
