/*
 * In-memory rows of database tables. A TClassTable keeps a row's column values, the set of columns
 * changed since the last read or save, and its child lists. A TClassTables is such a list,
 * registered in its owning row under the child table name. Lecture and LectureTables fill the tree
 * from the database, and Ecriture turns changes into Instructions in tree order. FinEcriture, run
 * after a successful save, clears the changes and drops deleted rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RepCommon;
using RepGestionBase;

namespace RepMetier
{
    public enum TypeRW { Lecture, Ecriture }

    //Identité en mémoire d'une ligne
    public class MagicNumber
    {
    }

    public class EventArgsConstruction : EventArgs
    {
        public readonly TClassTable Parent;

        public EventArgsConstruction(TClassTable Parent)
        {
            this.Parent = Parent;
        }
    }

    //Table de la base : la table t a pour clé no_t, une table fille porte la clé de sa mère
    public class TRefTable
    {
        public readonly string Table;
        public event EventHandler<EventArgsConstruction> EvConstruction;

        public TRefTable(string Table)
        {
            this.Table = Table;
        }

        public string Cle
        {
            get { return "no_" + Table; }
        }

        internal void Construction(TClassTable ClassTable)
        {
            EvConstruction?.Invoke(this, new EventArgsConstruction(ClassTable));
        }
    }

    public class TComportement
    {
        internal readonly HashSet<string> Lecture = new HashSet<string>();

        /// <summary>
        /// Columns forced to reading are left out of writes; forcing writing removes the column
        /// from that set.
        /// </summary>
        public void Force(TypeRW TypeRW, string Colonne)
        {
            if (TypeRW == TypeRW.Lecture)
                Lecture.Add(Colonne);
            else
                Lecture.Remove(Colonne);
        }
    }

    //Une ligne d'une table (ou, pour TClassTables, la liste des lignes filles)
    public class TClassTable : IEnumerable
    {
        protected TClassTable _Parent;
        protected TRefTable _RefTable;
        protected CMetier.ContexteCMetier _ContexteCMetier;
        private readonly Dictionary<string, object> _Valeurs = new Dictionary<string, object>();
        private readonly HashSet<string> _Modifs = new HashSet<string>();
        private readonly Dictionary<string, TClassTables> _Tables = new Dictionary<string, TClassTables>();
        private bool _Efface;
        public readonly TComportement Comportement = new TComportement();
        public readonly MagicNumber MagicNumber = new MagicNumber();

        public TClassTable(TClassTable Parent, TRefTable RefTable, CMetier.ContexteCMetier ContexteCMetier) :
            this(null, Parent, RefTable, ContexteCMetier)
        {
        }

        public TClassTable(TClassTables ParentList, TClassTable Parent, TRefTable RefTable, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Parent = Parent;
            _RefTable = RefTable;
            _ContexteCMetier = ContexteCMetier;
            //Une ligne neuve n'est pas en quarantaine
            _Valeurs["quarantaine"] = (int)TypeQuarantaine.Efface;
            // The quarantine value is set without marking it changed, so a new row does not write
            // it unless set again; the event is raised after it, handing this row to
            // EvConstruction handlers as Parent.
            RefTable.Construction(this);
        }

        internal TClassTable(TClassTable Parent, TRefTable RefTable)
        {
            _Parent = Parent;
            _RefTable = RefTable;
            _ContexteCMetier = Parent._ContexteCMetier;
            // A list registers itself in its owning row under its table name, replacing any list
            // already there; only TClassTables passes the cast.
            Parent._Tables[RefTable.Table] = (TClassTables)this;
        }

        internal TRefTable RefTable
        {
            get { return _RefTable; }
        }

        public object this[string Colonne]
        {
            get
            {
                object valeur;
                return _Valeurs.TryGetValue(Colonne, out valeur) ? valeur : null;
            }
            set
            {
                // Only a real change is recorded, compared with object.Equals: setting 5 over 5
                // does nothing, but an int 5 over a long 5 counts as a change.
                if (!Equals(this[Colonne], value))
                {
                    _Valeurs[Colonne] = value;
                    _Modifs.Add(Colonne);
                }
            }
        }

        public bool IsCreation
        {
            // A row is new while its key column no_table is null, whether never read or cleared by
            // Annulation.
            get { return this[_RefTable.Cle] == null; }
        }

        public void SetLecture(string Colonne, bool Lecture)
        {
            Comportement.Force(Lecture ? TypeRW.Lecture : TypeRW.Ecriture, Colonne);
        }

        public bool GetIsModifDonnee(string Colonne)
        {
            return _Modifs.Contains(Colonne);
        }

        public void SetModifDonnee(string Colonne)
        {
            _Modifs.Add(Colonne);
        }

        public TClassTables GetTables(string Table)
        {
            // Throws KeyNotFoundException when no list for that table was registered.
            return _Tables[Table];
        }

        public void Delete()
        {
            _Efface = true;
        }

        public void Restore()
        {
            _Efface = false;
        }

        #region Lignes d'une liste

        internal virtual List<TClassTable> Lignes
        {
            // A plain row has no lines: each call returns a new empty list, so changes to it are
            // lost.
            get { return new List<TClassTable>(); }
        }

        public IEnumerator GetEnumerator()
        {
            // Enumerates a copy, so the list may change during a loop.
            return Lignes.ToList().GetEnumerator();
        }

        public IEnumerable<TClassTable> A_Afficher
        {
            get { return Lignes.Where(l => !l._Efface).ToList(); }
        }

        public TClassTable this[MagicNumber MagicNumber]
        {
            // Rows are matched by reference to their MagicNumber; First throws when none matches.
            get { return Lignes.First(l => l.MagicNumber == MagicNumber); }
        }

        public void Delete(MagicNumber MagicNumber)
        {
            this[MagicNumber].Delete();
        }

        #endregion

        #region Lecture et écriture

        internal void Lecture(IDataRecord Record)
        {
            for (int i = 0; i < Record.FieldCount; i++)
            {
                _Valeurs[Record.GetName(i)] = Record.IsDBNull(i) ? null : Record.GetValue(i);
            }
            // Every column of the record is copied, key included, and the change marks are cleared
            // so loaded values are not written back.
            _Modifs.Clear();
        }

        internal void LectureTables(ContexteMetier ContexteMetier)
        {
            foreach (TClassTables tables in _Tables.Values)
            {
                // For a "commande" row with key 5 and a "ligne" list this reads "SELECT * FROM
                // ligne WHERE no_commande = 5 ORDER BY no_ligne"; read rows are added to what the
                // list already holds, then each reads its own children.
                ContexteMetier.SQLReader(String.Format("SELECT * FROM {0} WHERE {1} = {2} ORDER BY {3}",
                    tables._RefTable.Table, _RefTable.Cle, this[_RefTable.Cle], tables._RefTable.Cle),
                    data => tables.AddNewClassTable().Lecture(data.DataReader));
                foreach (TClassTable ligne in tables.Lignes)
                {
                    ligne.LectureTables(ContexteMetier);
                }
            }
        }

        internal void SetCle(object Cle)
        {
            _Valeurs[_RefTable.Cle] = Cle;
        }

        internal object GetCleParent()
        {
            // Rows made by TClassTables.NewClassTable get the list's parent as _Parent, so this is
            // the owning row's key, or null for a root.
            return _Parent?[_Parent._RefTable.Cle];
        }

        internal string GetColonneParent()
        {
            return _Parent?._RefTable.Cle;
        }

        internal void Ecriture(List<Instruction> EnCours, bool ErreurStop)
        {
            Fields fields = new Fields();
            // The key and read-only columns are never written.
            foreach (string colonne in _Modifs.Where(c => c != _RefTable.Cle && !Comportement.Lecture.Contains(c)))
            {
                fields.Add(new Field(colonne, this[colonne]));
            }
            ConstructionWrite(fields, EnCours, 0, ErreurStop);
            // A deleted row's children produce no instructions.
            if (!_Efface)
            {
                foreach (TClassTables tables in _Tables.Values)
                {
                    foreach (TClassTable ligne in tables.Lignes)
                    {
                        ligne.Ecriture(EnCours, ErreurStop);
                    }
                }
            }
        }

        //Supprimer passe en tête (Pos), créer et modifier suivent dans l'ordre de l'arbre
        protected virtual void ConstructionWrite(Fields Fields, List<Instruction> EnCours, int Pos, bool ErreurStop)
        {
            if (_Efface)
            {
                // Each delete goes to the front, so deleting A then B gives delete B, delete A,
                // then the inserts and updates; a deleted row that was never saved produces
                // nothing.
                if (!IsCreation)
                    EnCours.Insert(Pos, new InsDelete(_RefTable.Table, this[_RefTable.Cle].ToString()));
            }
            else if (IsCreation)
            {
                EnCours.Add(new InsInsert(this, Fields));
            }
            else if (Fields.Count > 0)
            {
                // An unchanged existing row produces no instruction.
                EnCours.Add(new InsUpdateMagic(_RefTable.Table, Fields.ToArray(), this[_RefTable.Cle].ToString()));
            }
        }

        internal void FinEcriture()
        {
            _Modifs.Clear();
            foreach (TClassTables tables in _Tables.Values)
            {
                // Deleted rows leave their lists only here, after the save.
                tables.Lignes.RemoveAll(l => l._Efface);
                foreach (TClassTable ligne in tables.Lignes)
                {
                    ligne.FinEcriture();
                }
            }
        }

        #endregion
    }

    public class TClassTables : TClassTable
    {
        private readonly List<TClassTable> _Lignes = new List<TClassTable>();

        public TClassTables(TClassTable Parent, TRefTable RefTable) : base(Parent, RefTable)
        {
        }

        internal override List<TClassTable> Lignes
        {
            get { return _Lignes; }
        }

        public virtual TClassTable NewClassTable()
        {
            // The new row's parent is the row owning this list, not the list.
            return new TClassTable(this, _Parent, _RefTable, _ContexteCMetier);
        }

        public TClassTable AddNewClassTable()
        {
            TClassTable ligne = NewClassTable();
            _Lignes.Add(ligne);
            return ligne;
        }
    }
}
