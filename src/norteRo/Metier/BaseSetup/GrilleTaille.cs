/*
 * Manages a size grid (grille_taille) and its ordered size labels (libtaille) as one business
 * object. Static loaders fill it from the database by key, tag or meta tag. Accessors and the
 * LibTaille wrapper edit the root row and its child rows, and ListCheckData validates before
 * saving. GetLibTailles pads the children to one slot per ordre from 1 to NombreMaxTaille;
 * CompleteGrille fills free slots with new labels, and OrdreNaturel renumbers them in a natural
 * size order. IndiceCompatibilite scores how well a list of labels fits the stored grid, and the
 * nested GrilleTaille class exports grids changed since a date and imports them into local grids
 * matched by meta tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using RepGestionBase;
using RepCommon;
using logger;
using RepMetier;
using RepGestionBase.Replication;
using TemplateObjet.ParamsControl;
using LoadResources;
using RALRIFEN_Clients;
using ralrifen_Systeme;
using RepGestionSQL;

namespace norteRo.Metier.BaseSetup
{
    public class MetierGrilleTaille : CMetier
    {
        /// <summary>
        /// User parameters; LocalComportement.NombreMaxTaille bounds ordre values and sets how many
        /// slots GetLibTailles returns.
        /// </summary>
        private readonly IParamsValues _ParamsValues;
        /// <summary>
        /// Root grille_taille row, assigned in NewClass; every accessor reads through it, and its
        /// "libtaille" child collection holds the sizes.
        /// </summary>
        private TClassTable _GrilleTaille;
        /// <summary>
        /// Rank table for letter sizes: the comparer looks up "§" plus the label with IndexOf, so a
        /// size found earlier in the string sorts first. For example "§xs" appears before "§m", so
        /// xs sorts before m.
        /// </summary>
        private const string ordreTailles = "§6xs§5xs§4xs§3xs§2xs§xs§s§m§l§xl§2xl§3xl§4xl§5xl§6xl§7xl§xs-s§s-m$m-l§l-xl§xl-2xl&§xs/s§s/m$m/l§l/xl§xl/2xl";
        /// <summary>
        /// Set only by Importation; while true, ListCheckData does not report error 7 for a
        /// protected grid.
        /// </summary>
        protected bool _Importation;


        #region Création des structures

        /// <summary>
        /// Table description for grille_taille: when a row is built, a TLibTailles collection based
        /// on Ref_LibTaille is created for it, quarantaine is forced to read mode, and protected is
        /// passed to SetLecture with false.
        /// </summary>
        private class Ref_GrilleTaille : TRefTable
        {
            public Ref_GrilleTaille() : base("grille_taille")
            {
                EvConstruction += delegate (object sender, EventArgsConstruction e)
                {
                    new TLibTailles(e.Parent);
                    e.Parent.Comportement.Force(TypeRW.Lecture, "quarantaine");
                    e.Parent.SetLecture("protected", false);
                };
            }
        }

        /// <summary>
        /// Table description for libtaille rows; its construction handler adds nothing.
        /// </summary>
        private class Ref_LibTaille : TRefTable
        {
            public Ref_LibTaille() : base("libtaille")
            {
                EvConstruction += delegate (object sender, EventArgsConstruction e)
                {
                };
            }
        }
        #endregion

        /// <summary>
        /// Child collection of size rows; NewClassTable makes every new row a TLibTaille, so the
        /// ConstructionWrite override below applies to it.
        /// </summary>
        private class TLibTailles : TClassTables
        {
            public TLibTailles(TClassTable Parent) : base(Parent, new Ref_LibTaille())
            {

            }

            public override TClassTable NewClassTable()
            {
                return new TLibTaille(this, _Parent, _RefTable, _ContexteCMetier);
            }
        }

        private class TLibTaille : TClassTable
        {

            public TLibTaille(TClassTables ParentList, TClassTable Parent, TRefTable RefTable, CMetier.ContexteCMetier ContexteCMetier) : 
                base(ParentList, Parent, RefTable, ContexteCMetier)
            {

            }

            //Permet de contourner un défaut de conception de notre Moteur pour un cas spécifique
            // Il s'agit de la modification de Ordre
            protected override void ConstructionWrite(Fields Fields, List<Instruction> EnCours, int Pos, bool ErreurStop)
            {
                // Applies only to a row that already exists, has a changed ordre and has a known
                // no_libtaille. An update setting ordre to "%nil%" is inserted at index 0 of the
                // pending instruction list, ahead of everything already queued, and the base class
                // then adds the regular write.
                if (!IsCreation && GetIsModifDonnee("ordre") && this["no_libtaille"] != null)
                {
                    InsUpdateMagic UpdateOrdre = new InsUpdateMagic("libtaille",
                        new Field[] { new Field("ordre", "%nil%")},
                        this["no_libtaille"].ToString());
                    EnCours.Insert(0, UpdateOrdre);
                }

                base.ConstructionWrite(Fields, EnCours, Pos, ErreurStop);
            }
        }

        /// <summary>
        /// Turns off the client transaction, sets secondary replication priority, and hooks the
        /// pre-save event that spreads an ordre change to all sizes.
        /// </summary>
        public MetierGrilleTaille(IParamsValues ParamsValues)
        {
            TransactionClient = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.Secondaire;

            _ParamsValues = ParamsValues;

            // If any size row has a changed ordre, every size row is flagged as changed on ordre.
            // Each existing row then goes through the TLibTaille.ConstructionWrite path that
            // queues the "%nil%" pre-update.
            EvAvantSauvegarde += delegate (object sender, ContexteMetierEventArgs e)
            {
                bool modifOrdre = false;
                foreach (TClassTable Libelle in _GrilleTaille.GetTables("libtaille"))
                {
                    modifOrdre |= Libelle.GetIsModifDonnee("ordre");
                }

                if (modifOrdre)
                {
                    //Il faut notifier tous les libellés pour que la valeur
                    // s'inscrive si besoin dans la reptxn
                    foreach (TClassTable Libelle in _GrilleTaille.GetTables("libtaille"))
                    {
                        Libelle.SetModifDonnee("ordre");
                    }
                }
            };
        }
        #region méthodes de base

        /// <summary>
        /// Called by the base class to build the structure; it keeps the root row in _GrilleTaille,
        /// which all accessors depend on, and returns it as the only top-level table.
        /// </summary>
        protected  override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _GrilleTaille = new TClassTable(Parent, new Ref_GrilleTaille(), ContexteCMetier);

            return new TClassTable[] { _GrilleTaille };
        }


        //----------------------------------------------------
        //ACCESSEURS POUR TOUS LES ATTRIBUTS DES CLASSES
        //----------------------------------------------------

        //---------------Accesseurs GrilleTaille---------------//
        public Int64 GetGrilleTailleNoGrilleTaille()
        {
            // Unboxing cast: a null no_grille_taille throws here, whereas the libelle getters map
            // null to an empty string.
            return (Int64)_GrilleTaille["no_grille_taille"];
        }
        public string GetGrilleTailleGroupeClassification()
        {
            return (string)_GrilleTaille["groupeclassification"];
        }
        public string GetGrilleTailleLibelle()
        {
            // A null label is returned as "".
            object retour = _GrilleTaille["libelle"];
            if (retour == null) return "";
            return (string)retour;
        }




        /// <summary>
        /// Each size accessor finds the child row by its MagicNumber in the libtaille collection; a
        /// null value gives "" for the label and 0 for ordre and key.
        /// </summary>
        public string GetLibTailleLibelle(MagicNumber MagicLibtaille)
        {
            object retour = _GrilleTaille.GetTables("libtaille")[MagicLibtaille]["libelle"];
            if (retour == null) return "";
            return (string)retour;
        }
        public int GetLibTailleOrdre(MagicNumber MagicLibtaille)
        {
            object retour = _GrilleTaille.GetTables("libtaille")[MagicLibtaille]["ordre"];
            if (retour == null) return 0;
            return (int)retour;
        }
        public Int64 GetLibTailleNoLibTaille(MagicNumber MagicLibtaille)
        {
            object retour = _GrilleTaille.GetTables("libtaille")[MagicLibtaille]["no_libtaille"];
            if (retour == null) return 0;
            return (Int64)retour;
        }

        public string GetGrilleTailleTagMeta()
        {
            return (string)_GrilleTaille["tagmeta"];
        }

        public string GetGrilleTailleTag()
        {
            return (string)_GrilleTaille["tag"];
        }

        public bool GetGrilleTailleProtected()
        {
            // A null protected value counts as false.
            return (_GrilleTaille["protected"] != null && (bool)_GrilleTaille["protected"]);
        }
        public void SetGrilleTailleProtected(bool proteger)
        {
             _GrilleTaille["protected"] = proteger;
        }
        public void SetGrilleTailleTag(string Tag)
        {
            // Stored trimmed and lower-cased; a null Tag throws. The meta tag setter below works
            // the same way.
            _GrilleTaille["tag"] = Tag.ToLower().Trim();
        }

        public void SetGrilleTailleTagMeta(string tagmeta)
        {
            _GrilleTaille["tagmeta"] = tagmeta.ToLower().Trim();
        }

        public void SetGrilleTailleGroupeClassification(string GroupeClassification)
        {
            // Null is accepted and clears the value; any other value is trimmed and lower-cased.
            if (GroupeClassification != null)
                _GrilleTaille["groupeclassification"] = GroupeClassification.ToLower().Trim();
            else
                _GrilleTaille["groupeclassification"] = null;
        }
        public void SetGrilleTailleLibelle(string Libelle)
        {
            // Labels are stored trimmed and lower-cased, so "M " and "m" end up equal; this
            // matches how CompleteGrille and the comparer key labels.
            _GrilleTaille["libelle"] = Libelle.Trim().ToLower();
        }
        public void SetLibTailleLibelle(MagicNumber MagicLibtaille, string Libelle)
        {
            _GrilleTaille.GetTables("libtaille")[MagicLibtaille]["libelle"] = Libelle.Trim().ToLower();
        }
        public void SetLibTailleOrdre(MagicNumber MagicLibtaille, int Ordre)
        {
            // Accepted range is 1 to NombreMaxTaille inclusive; with a maximum of 30, both 0 and
            // 31 throw.
            if (Ordre <= 0 || Ordre > _ParamsValues.LocalComportement.NombreMaxTaille)
            {
                throw new UEG_Exception(16777378, LoadPack.StringFormat("L'ordre doit être comprise entre 1 et {0}", _ParamsValues.LocalComportement.NombreMaxTaille));
            }
            _GrilleTaille.GetTables("libtaille")[MagicLibtaille]["ordre"] = Ordre;
        }
        /// <summary>
        /// Returns exactly NombreMaxTaille wrappers, one per ordre from 1 to the maximum, in that
        /// order, and creates empty rows for gaps. Rows that share an ordre keep the first one met,
        /// and the others are deleted. Rows whose ordre is above the maximum stay in the collection
        /// but are not returned. Each row needs an ordre, because the int cast throws on null.
        /// Example: maximum 4, rows 1 "s", 3 "m", 3 "l" gives "l" deleted and the result s, new
        /// empty (2), m, new empty (4).
        /// </summary>
        public List<LibTaille> GetLibTailles()
        {
            List<LibTaille> tailles = new List<LibTaille>();
            Dictionary<int, TClassTable> TablesTailles = new Dictionary<int, TClassTable>();

            foreach (TClassTable table in _GrilleTaille.GetTables("libtaille"))
            {
                if (!TablesTailles.ContainsKey((int)table["ordre"]))
                {
                    TablesTailles.Add((int)table["ordre"], table);
                }
                else
                {
                    table.Delete();
                }
            }
            TClassTables tables = _GrilleTaille.GetTables("libtaille");
            for (int i = 1; i <= _ParamsValues.LocalComportement.NombreMaxTaille; i++)
            {
                if (!TablesTailles.ContainsKey(i))
                {
                    // Padding rows get an empty label; ListCheckData deletes rows with an empty
                    // label before a save.
                    TClassTable newTable = tables.AddNewClassTable();
                    newTable["ordre"] = i;
                    newTable["libelle"] = "";
                    tailles.Add(new LibTaille(newTable));
                }
                else
                {
                    tailles.Add(new LibTaille(TablesTailles[i]));
                }
            }
            return tailles;
        }

        /// <summary>
        /// Only stored rows (no_libtaille set), the first per ordre, in collection order; nothing
        /// is deleted and no padding is added.
        /// </summary>
        public List<LibTaille> GetLibTaillesExiste()
        {
            List<LibTaille> tailles = new List<LibTaille>();
            Dictionary<int, TClassTable> TablesTailles = new Dictionary<int, TClassTable>();

            foreach (TClassTable table in _GrilleTaille.GetTables("libtaille"))
            {
                if (!TablesTailles.ContainsKey((int)table["ordre"]) && table["no_libtaille"] != null)
                {
                    TablesTailles.Add((int)table["ordre"], table);
                    tailles.Add(new LibTaille(table));
                }
            }
            return tailles;
        }

        /// <summary>
        /// Adds a row without a label or ordre. Both GetLibTailles methods cast ordre to int, so
        /// ordre has to be set before they run.
        /// </summary>
        public MagicNumber AddLibTaille()
        {
            TClassTable newTable = _GrilleTaille.GetTables("libtaille").AddNewClassTable();
            return newTable.MagicNumber;
        }

        /// <summary>
        /// The row is added first; the label is then trimmed and lower-cased, and the ordre is
        /// range-checked by SetLibTailleOrdre.
        /// </summary>
        public MagicNumber AddLibTaille(string Libelle, int Ordre)
        {
            TClassTable newTable = _GrilleTaille.GetTables("libtaille").AddNewClassTable();
            SetLibTailleLibelle(newTable.MagicNumber, Libelle);
            SetLibTailleOrdre(newTable.MagicNumber, Ordre);
            return newTable.MagicNumber;
        }

        /// <summary>
        /// Same steps as AddLibTaille but returns the wrapper; Importation uses it to add incoming
        /// sizes.
        /// </summary>
        public LibTaille AddTaille(string Libelle, int Ordre)
        {
            TClassTable newTable = _GrilleTaille.GetTables("libtaille").AddNewClassTable();
            SetLibTailleLibelle(newTable.MagicNumber, Libelle);
            SetLibTailleOrdre(newTable.MagicNumber, Ordre);
            return new LibTaille(newTable);
        }

        public void DeleteLibTaille(MagicNumber MagicLibTaille)
        {
            _GrilleTaille.GetTables("libtaille").Delete(MagicLibTaille);
        }


        #endregion

        #region Algo

        /// <summary>
        /// Editable view over one libtaille row. The text setters trim and lower-case and throw on
        /// null. The Ordre setter writes without the range check that SetLibTailleOrdre does.
        /// </summary>
        public class LibTaille : MetierData
        {

            private readonly TClassTable _LibTaille;

            public MagicNumber MagicRef
            {
                get
                {
                    return _LibTaille.MagicNumber;
                }
            }

            internal LibTaille(TClassTable LibTaille) : base(LibTaille)
            {
                _LibTaille = LibTaille;
            }

            /// <summary>
            /// Importation uses a null value to skip rows without a stored key, such as padding
            /// rows.
            /// </summary>
            internal Int64? NoLibTaille
            {
                get
                {
                    return (Int64?)_LibTaille["no_libtaille"];
                }
            }

            public String Tag
            {
                get
                {
                    return (String)_LibTaille["tag"];
                }
                set
                {
                    _LibTaille["tag"] = value.Trim().ToLower();
                }
            }
            public String TagMeta
            {
                get
                {
                    return (String)_LibTaille["tagmeta"];
                }
                set
                {
                    _LibTaille["tagmeta"] = value.Trim().ToLower();
                }
            }
            public String Libelle
            {
                get
                {
                    return (string)_LibTaille["libelle"];
                }
                set
                {
                    _LibTaille["libelle"] = value.Trim().ToLower();
                }
            }
            /// <summary>
            /// The getter casts to int, so it throws when ordre is null.
            /// </summary>
            public int Ordre
            {
                get
                {
                    return (int)_LibTaille["ordre"];
                }
                set
                {
                    _LibTaille["ordre"] = value;
                }
            }
            public TypeQuarantaine Quarantaine
            {
                get { return (TypeQuarantaine)_LibTaille["quarantaine"]; }
                set { _LibTaille["quarantaine"] = value; }
            }
        }

        /// <summary>
        /// Threshold used by IndiceCompatibilite: a list of at most this many labels must match
        /// completely, and more than this many unmatched grid sizes makes the match ratio apply.
        /// </summary>
        public const int minTaille = 5;

        /// <summary>
        /// The key arrives as text; single quotes are doubled before it goes into the SQL filter,
        /// and a null key formats as an empty value. Unlike the tag loaders, it returns the object
        /// even when no row was found, still in creation state.
        /// </summary>
        public static MetierGrilleTaille LoadFromGrilleTaille(ContexteMetier Contexte, string No_Grille_Taille)
        {
            MetierGrilleTaille GrilleTailles = new MetierGrilleTaille(Contexte.UserParams);
            GrilleTailles.Load(Contexte, new ChampWhere("grille_taille", String.Format("grille_taille.no_grille_taille = '{0}'", No_Grille_Taille?.Replace("'", "''"))));
            return GrilleTailles;
        }

        public static MetierGrilleTaille LoadFromGrilleTaille(ContexteMetier Contexte, Int64 No_Grille_Taille)
        {
            MetierGrilleTaille GrilleTailles = new MetierGrilleTaille(Contexte.UserParams);
            // The numeric key is formatted straight into the filter.
            GrilleTailles.Load(Contexte, new ChampWhere("grille_taille", String.Format("grille_taille.no_grille_taille = {0}", No_Grille_Taille)));
            return GrilleTailles;
        }

        public static MetierGrilleTaille LoadFromTagMeta(ContexteMetier Contexte, string tagmeta)
        {
            MetierGrilleTaille GrilleTailles = new MetierGrilleTaille(Contexte.UserParams);
            GrilleTailles.Load(Contexte, new ChampWhere("grille_taille",
                String.Format("grille_taille.tagmeta = '{0}'", tagmeta.Trim().Replace("'", "''"))));
            // Nothing loaded leaves the object in creation state, which is reported as null.
            if (GrilleTailles.IsCreation())
            {
                return null;
            }
            return GrilleTailles;
        }
        public static MetierGrilleTaille LoadFromTag(ContexteMetier Contexte, string Tag)
        {
            MetierGrilleTaille GrilleTailles = new MetierGrilleTaille(Contexte.UserParams);
            // Tag is trimmed and quotes are doubled; no match returns null, as LoadFromTagMeta
            // does.
            GrilleTailles.Load(Contexte, new ChampWhere("grille_taille", String.Format("grille_taille.tag = '{0}'", Tag.Trim().Replace("'", "''"))));
            if (GrilleTailles.IsCreation())
            {
                return null;
            }
            return GrilleTailles;
        }


        /// <summary>
        /// Of the codes listed, only 1, 6 and 7 are produced. The method first deletes size rows
        /// with an empty or null label and restores every labelled row, which drops the padding
        /// rows from GetLibTailles. It then counts the rows A_Afficher yields; when there are none,
        /// it reports error 6.
        /// </summary>
        [ErreurAttribut(@"1 : Nom de la grille non défini
                         2 : Groupe de grille de tailles non défini //obsolète
                         3 : Grille de tailles non compatible //obsolète
                         4 : Grille de teste de compatibilité non défini  //obsolète
                         5 : Erreur sur le nombre de taille dans la grille  //obsolète
                         6 : Aucune taille de saisie
                         7 : La grille de taille est protégée")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> retour = new List<int>();

            foreach (TClassTable libelle in _GrilleTaille.GetTables("libtaille"))
            {
                if ((string)libelle["libelle"] == "" || (string)libelle["libelle"] == null)
                {
                    libelle.Delete();
                }
                else
                {
                    libelle.Restore();
                }
            }

            if (GetGrilleTailleLibelle() == ""
                || GetGrilleTailleLibelle() == null)
            {
                retour.Add(1);
            }

            int nb = 0; //Permet de savoir si des tailles doivent être saisies

            foreach (TLibTaille libelle in _GrilleTaille.GetTables("libtaille").A_Afficher)
            {
                nb++;
            }

            if (nb == 0)
            {
                retour.Add(6);
            }

            // A protected grid is refused unless it is being written by Importation.
            if(GetGrilleTailleProtected() && !_Importation)
            {
                retour.Add(7);
            }

            return retour;
        }

        /// <summary>
        /// Adds each label from LibelleTaille that the grid lacks. Slots come first from empty or
        /// quarantined sizes, whose quarantine is reset to Efface, then from "." or "?"
        /// placeholders. A label with no slot left throws "Débordement de taille". Example: a grid
        /// with s, m, ".", and two empty slots, given [m, l, xl, xxl], keeps m, puts l and xl into
        /// the empty slots and replaces "." with xxl. It ends with OrdreNaturel, which renumbers
        /// every slot.
        /// </summary>
        public void CompleteGrille(ContexteMetier ContexteMetier, List<string> LibelleTaille, ULog uLog = null)
        {
            // Falls back to the context log when no log is passed.
            if (uLog == null)
                uLog = ContexteMetier.Logs;
            if (_GrilleTaille.IsCreation)
            {
                uLog.Info(LoadPack.StringFormat("Création de la grille de taille : {0}", GetGrilleTailleLibelle()));
            }
            else
            {
                uLog.Info(LoadPack.StringFormat("Modification de la grille de taille : {0}", GetGrilleTailleLibelle()));
            }
            // GetLibTailles pads the grid, so free slots exist up to NombreMaxTaille.
            List<LibTaille> tailles = GetLibTailles();
            Dictionary<string, LibTaille> clefTailles = new Dictionary<string, LibTaille>();
            List<LibTaille> libre = new List<LibTaille>();
            List<LibTaille> libre2 = new List<LibTaille>();
            //Ajout des tailles de la grille
            foreach (LibTaille taille in tailles)
            {
                taille.Libelle = taille.Libelle.Trim().ToLower();
                // Duplicate existing labels keep the first wrapper as the key; later ones are
                // neither free nor keyed.
                if (taille.Libelle == "" || taille.Quarantaine == TypeQuarantaine.Quarantaine)
                    libre.Add(taille);
                else if (taille.Libelle == "." || taille.Libelle == "?")
                    libre2.Add(taille);
                else if (!clefTailles.ContainsKey(taille.Libelle))
                    clefTailles.Add(taille.Libelle, taille);
            }

            // Complètement de la grille avec les taille de groupe
            foreach (string nomTaille in LibelleTaille)
            {
                string nomTaille2 = nomTaille.Trim().ToLower();
                if (!clefTailles.ContainsKey(nomTaille2))
                {
                    if (libre.Count > 0)
                    {
                        libre[0].Libelle = nomTaille2;
                        libre[0].Quarantaine = TypeQuarantaine.Efface;
                        clefTailles.Add(nomTaille2, libre[0]);
                        libre.RemoveAt(0);
                        uLog.Info(LoadPack.StringFormat("Ajout de la taille : {0}", nomTaille2));
                    }
                    else if (libre2.Count > 0)
                    {
                        libre2[0].Libelle = nomTaille2;
                        clefTailles.Add(nomTaille2, libre2[0]);
                        libre2.RemoveAt(0);
                        uLog.Info(LoadPack.StringFormat("Remplacement de la taille \".\" ou \"?\" par: {0}", nomTaille2));
                    }
                    else
                    {
                        throw new UEG_Exception(16777378, "Débordement de taille");
                    }
                }
            }
            if (_GrilleTaille.IsCreation)
            {
                uLog.Info(LoadPack.StringFormat("Fin de création de la grille de taille : {0}", GetGrilleTailleLibelle()));
            }
            else
            {
                uLog.Info(LoadPack.StringFormat("Fin de modification de la grille de taille : {0}", GetGrilleTailleLibelle()));
            }
            OrdreNaturel();
        }

        /// <summary>
        /// Sorts all NombreMaxTaille slots with the comparison below on standardised labels, then
        /// writes ordre 1, 2, 3 and so on in that order, with empty and placeholder slots last.
        /// Example: labels "l", "", "s", "xxl" become s=1, l=2, xxl=3 (ranked as 2xl) and the empty
        /// slot 4. Labels themselves are not rewritten.
        /// </summary>
        public void OrdreNaturel()
        {
            List<LibTaille> tailles = GetLibTailles();
            tailles.Sort(
                (LibTaille x, LibTaille y) => {

                    string libellex = StandardisationDeLibelle(x.Libelle);
                    string libelley = StandardisationDeLibelle(y.Libelle);

                    return OrdreNaturel(libellex, libelley);
                }
            );

            int ordre = 1;
            foreach (LibTaille taille in tailles)
            {
                taille.Ordre = ordre++;
            }
        }

        /// <summary>
        /// Comparison for List.Sort; a negative result puts libellex first. Tiers are tested in
        /// this order: placeholders and empties last, then letter sizes, then child ages, then
        /// numbers, then a plain string comparison.
        /// </summary>
        private int OrdreNaturel(string libellex, string libelley)
        {
            libellex = libellex.Trim();
            libelley = libelley.Trim();

            // ".", "?", "-" and "_" count as empty, and any empty label sorts after every
            // non-empty one.
            if (libellex == "." || libellex == "?" || libellex == "-" || libellex == "_")
                libellex = "";
            if (libelley == "." || libelley == "?" || libelley == "-" || libelley == "_")
                libelley = "";

            if (libellex == "" && libelley == "")
                return 0;
            if (libellex == "")
                return 1;
            if (libelley == "")
                return -1;


            // Normalised again here because IndiceCompatibilite passes its label list to this
            // method without StandardisationDeLibelle.
            libellex = FiltreXMLXL(libellex);

            libelley = FiltreXMLXL(libelley);

            bool XMLXLX = IsXMLXL(libellex);
            bool XMLXLY = IsXMLXL(libelley);

            // Both are letter sizes, so their rank positions are compared. A label missing from
            // the rank table gets 99 and goes after all known sizes, for example "8xl". A missing
            // label ending in "xs" keeps -1 and goes before them all.
            if (XMLXLX && XMLXLY)
            {
                int indexX = ordreTailles.IndexOf("§" + libellex);
                int indexY = ordreTailles.IndexOf("§" + libelley);

                if (indexX < 0 && !libellex.EndsWith("xs"))
                    indexX = 99;
                if (indexY < 0 && !libelley.EndsWith("xs"))
                    indexY = 99;

                return indexX.CompareTo(indexY);
            }
            else if (XMLXLX)
            {
                // A letter size goes before a label starting with a digit but after other text;
                // "m" precedes "38", while "unique" precedes "m".
                if (IsNombre(libelley))
                    return -1;

                return 1;
            }
            else if (XMLXLY)
            {
                if (IsNombre(libellex))
                    return 1;
                return -1;
            }

            bool nouveauneX = IsEnfant(libellex);
            bool nouveauneY = IsEnfant(libelley);
            // Both are child ages: months come before years whatever the number, so "18m" precedes
            // "2 ans". Two month sizes, or two year sizes, compare by their leading number, so "6
            // mois" precedes "18m".
            if (nouveauneX && nouveauneY)
            {
                decimal intX = Extraction(libellex);
                decimal intY = Extraction(libelley);

                bool nouveauneMoisX = IsEnfantMois(libellex);
                bool nouveauneMoisY = IsEnfantMois(libelley);

                if (nouveauneMoisX && nouveauneMoisY)
                {
                    return intX.CompareTo(intY);
                }
                else if (nouveauneMoisX)
                {
                    return -1;
                }
                else if (nouveauneMoisY)
                {
                    return 1;
                }
                return intX.CompareTo(intY);
            }

            else if (nouveauneX)
            {
                // A child age goes before a plain number but after other text.
                if (IsNombre(libelley))
                    return -1;
                return 1;
            }
            else if (nouveauneY)
            {
                if (IsNombre(libellex))
                    return 1;
                return -1;
            }


            bool isNumberX = IsNombre(libellex);
            bool isNumberY = IsNombre(libelley);

            // Numbers compare by leading integer and fall back to the string on a tie; "38" and
            // "38/40" both give 38, so the string comparison decides. A number always goes before
            // other text.
            if (isNumberX && isNumberY)
            {
                decimal intX = Extraction(libellex);
                decimal intY = Extraction(libelley);
                int res = intX.CompareTo(intY);
                if (res == 0)
                {
                    return libellex.CompareTo(libelley);
                }
                return res;
            }
            else if (isNumberX)
            {
                return -1;
            }
            else if (isNumberY)
            {
                return 1;
            }

            return libellex.CompareTo(libelley);

        }

        /// <summary>
        /// Reads the leading digits when the rest is empty or starts with a non-digit: "36/38"
        /// gives 36 and "12 mois" gives 12. A label without leading digits gives 0.
        /// </summary>
        private decimal Extraction(string libtaille)
        {
            Regex regNumber = new Regex(@"^(?<num>[0-9]+)([^0-9].*|)$");
            foreach (Match regMatch in regNumber.Matches(libtaille))
            {
                return Convert.ToDecimal(regMatch.Groups["num"].Value);
            }
            return decimal.Zero;
        }

        /// <summary>
        /// Letter sizes are "s", "m", "l" and anything ending in "xs" or "xl", such as "2xl" or
        /// "xl-2xl".
        /// </summary>
        private bool IsXMLXL(string libTaille)
        {
            if (libTaille.EndsWith("xs") || libTaille.EndsWith("xl") || libTaille == "m" || libTaille == "s" || libTaille == "l")
                return true;
            return false;
        }

        /// <summary>
        /// One or two digits, optional spaces, then a, m, ans or mois in any case: "3a", "18 M" and
        /// "12 mois" match, while "120m" does not.
        /// </summary>
        private bool IsEnfant(string libTaille)
        {
            Regex regNombreMois = new Regex(@"^(?<num>[0-9]{1,2}) *([aAmM]|[aA][nN][sS]|[mM][oO][iI][sS])$");

            if (regNombreMois.IsMatch(libTaille))
                return true;
            return false;
        }

        /// <summary>
        /// Same pattern limited to month units, m or mois.
        /// </summary>
        private bool IsEnfantMois(string libTaille)
        {
            Regex regNombreMois = new Regex(@"^(?<num>[0-9]{1,2}) *([mM]|[mM][oO][iI][sS])$");

            if (regNombreMois.IsMatch(libTaille))
                return true;
            return false;
        }

        /// <summary>
        /// Only the first character is checked, so "2xl" or "38/40" count as numbers here;
        /// IndiceCompatibilite relies on this when it counts numeric and text labels.
        /// </summary>
        private bool IsNombre(string libTaille)
        {
            if (libTaille.Length == 0)
                return false;

            return (libTaille[0] >= '0' && libTaille[0] <= '9');
        }

        /// <summary>
        /// Lower-cases the label, maps ".", "?", "*" and blank labels to "", and rewrites
        /// repeated-x forms to numbered forms, for example "xxxl" to "3xl".
        /// </summary>
        private string StandardisationDeLibelle(string libTaille)
        {
            libTaille = libTaille.ToLower();
            switch (libTaille)
            {
                case ".":
                case "?":
                case "*":
                    return "";

                case "xxl":
                    return "2xl";
                case "xxxl":
                    return "3xl";
                case "xxxxl":
                    return "4xl";
                case "xxxxxl":
                    return "5xl";
                case "xxxxxxl":
                    return "6xl";

                case "xxs":
                    return "2xs";
                case "xxxs":
                    return "3xs";
                case "xxxxs":
                    return "4xs";
                case "xxxxxs":
                    return "5xs";
                case "xxxxxxs":
                    return "6xs";
                case "xxxxxxxs":
                    return "7xs";
                default:
                    if (libTaille.Trim().Length == 0)
                        return "";
                    return libTaille;
            }
        }

        /// <summary>
        /// Exact-match mapping on an already lower-cased label. Besides the repeated-x forms it
        /// also maps "xx" and "xxx" to 2xl and 3xl and rewrites the "xl-xxl" and "xl/xxl" ranges.
        /// </summary>
        private string FiltreXMLXL(string data)
        {
            switch (data)
            {
                case "xxs": return "2xs";
                case "xxxs": return "3xs";
                case "xxxxs": return "4xs";
                case "xxxxxs": return "5xs";
                case "xxxxxxs": return "6xs";
                case "xxl": return "2xl";
                case "xx": return "2xl";
                case "xxxl": return "3xl";
                case "xxx": return "3xl";
                case "xxxxl": return "4xl";
                case "xxxxxl": return "5xl";
                case "xxxxxxl": return "6xl";
                case "xxxxxxxl": return "7xl";
                case "xl-xxl": return "xl-2xl";
                case "xl/xxl": return "xl/2xl";
                default: return data;
            }
        }

        /// <summary>
        /// Scores how well listTaille fits the stored sizes, with -1000 as a rejection value.
        /// listTaille is sorted in place, so the caller's list is reordered. The score is the
        /// product of a numeric/text correlation, an optional match ratio, a missing-label penalty
        /// and an adjacency ratio. Example: list [s, m, l] against stored [s, m, l, xl] matches at
        /// positions 1, 2 and 3 with no misses. The correlation is (0-3)*(0-4)/(3*4)=1, the match
        /// ratio is skipped, the penalty is 1 and the adjacency is 3/3, giving 1.
        /// </summary>
        public decimal IndiceCompatibilite(ContexteMetier ContexteMetier,
                                            List<string> listTaille,
                                            bool jeDoisAvoirToutesLesTailles)
        {
            int NombreMaxTaille = ContexteMetier.UserParams.LocalComportement.NombreMaxTaille;

            decimal retour = decimal.One;

            // Short lists must match completely; any missing label then turns the score into -1000
            // at the end.
            if (listTaille.Count <= minTaille)
                jeDoisAvoirToutesLesTailles = true;

            List<LibTaille> grille = GetLibTaillesExiste();

            //on commence par trier en ordre naturel les deux grilles
            grille.Sort(
                (LibTaille x, LibTaille y) => {

                    string libellex = StandardisationDeLibelle(x.Libelle);
                    string libelley = StandardisationDeLibelle(y.Libelle);

                    return OrdreNaturel(libellex, libelley);
                }
            );
            listTaille.Sort(
                (string libellex, string libelley) => {


                    return OrdreNaturel(libellex, libelley);
                }
            );

            // No labels gives -1000, and so does a saved grid with no stored sizes; a grid in
            // creation is allowed through.
            if (listTaille.Count == 0 || (grille.Count == 0 && !_GrilleTaille.IsCreation))
            {
                ContexteMetier.Logs.Debug("- 1000 Grille vide");
                return -1000;
            }

            int nbIndice = 0;
            int nbErreur = 0;
            // nbSuite starts at 1 and rises each time a match sits right after the previous
            // match's position, so a fully contiguous run ends with nbSuite equal to nbIndice.
            int nbSuite = 1;
            int nbSuiteEnCours = -1;

            foreach (string clefTaille in listTaille)
            {
                bool isTaille = false;
                int pos = 0;
                foreach (LibTaille libTaille in grille)
                {
                    pos++;
                    if (libTaille.Libelle == clefTaille)
                    {
                        isTaille = true;
                        nbIndice++;
                        if (nbSuiteEnCours + 1 == pos)
                        {
                            nbSuite++;

                        }
                        nbSuiteEnCours = pos;
                        break;
                    }
                }
                if (!isTaille)
                {
                    nbErreur++;
                }

            }
            if (nbIndice == 0)
            {
                ContexteMetier.Logs.Debug("- 1000 il y a aucune correspondance");
                return -1000;
            }
            // The grid cannot take the missing labels: with a maximum of 10, 8 stored sizes plus 3
            // unmatched labels gives -1000.
            if (grille.Count + nbErreur > NombreMaxTaille)
            {
                ContexteMetier.Logs.Debug("- 1000 Grille trop petit");
                return -1000;
            }


            int nbClefNumber = 0;
            int nbClefText = 0;
            foreach (string clefTailleCompte in listTaille)
            {
                if (IsNombre(clefTailleCompte))
                {
                    nbClefNumber++;
                }
                else
                {
                    nbClefText++;
                }
            }

            int nbTailleNumber = 0;
            int nbTailleText = 0;
            foreach (LibTaille libTaille in grille)
            {
                if (IsNombre(libTaille.Libelle))
                {
                    nbTailleNumber++;
                }
                else
                {
                    nbTailleText++;
                }
            }

            // Correlation factor between -1 and 1: 1 when both lists are all text or both all
            // numeric, and -1 when one is all text and the other all numeric.
            retour *= (decimal)(nbClefNumber - nbClefText) * (nbTailleNumber - nbTailleText) / (listTaille.Count * grille.Count);
            ContexteMetier.Logs.Debug(string.Format("{0} pour la corrélation des tailles", (decimal)(grille.Count - nbClefText) * (nbTailleNumber - nbTailleText) / grille.Count));

            // The match ratio applies only when more than minTaille stored sizes went unmatched or
            // some label was missing.
            if (grille.Count - nbIndice > minTaille || nbErreur != 0)
                retour *= (decimal)(nbIndice) / grille.Count;

            ContexteMetier.Logs.Debug(string.Format("{0} pour les tailles existantes", (decimal)nbIndice / grille.Count));

            // Each label missing from the grid lowers the score by its share of the list; one miss
            // in four labels multiplies it by 0.75.
            retour *= decimal.One - (decimal)(nbErreur) / listTaille.Count;

            ContexteMetier.Logs.Debug(string.Format("{0} pour en trop dans la grille)", (grille.Count - nbIndice) / grille.Count));

            // Adjacency ratio: scattered matches lower the score, and a contiguous run keeps it at
            // 1.
            retour *= (decimal)(nbSuite) / nbIndice;

            ContexteMetier.Logs.Debug(string.Format("{0} pour les tailles se suivant", (decimal)nbSuite / nbIndice));
            if (jeDoisAvoirToutesLesTailles && nbErreur != 0)
                retour = -1000;

            ContexteMetier.Logs.Debug(String.Format("indice {0}", retour));


            return retour;
        }

        public static readonly decimal indiceRef = 0.50M;

        #endregion

        #region Service
        /// <summary>
        /// Transfer shape of a grid and its sizes; Load fills it from the database and Importation
        /// writes it into local grids.
        /// </summary>
        [Description("Grille de tailles des produits")]
        public class GrilleTaille
        {
            [Description("Nom de la grille")]
            public string Libelle;
            [Description("Groupe de classifcation")]
            public string GroupeClassification;
            [Description("Clé primaire de la grille")]
            public long? NoGrilleTaille;
            [Description("Etat de quarantaine")]
            public bool? Quarantaine;
            [Description("Date en UTC de la dernière modification")]
            public DateTime? LastModif;
            [Description("Liste des taille")]
            public List<Taille> Tailles = new List<Taille>();

            public class Taille
            {
                [Description("Libellé de la taille")]
                public string Libelle;
                [Description("Ordre dans la grille")]
                public int Ordre;
                [Description("Clé primaire de la taille")]
                public long? NoLibTaille;
                [Description("Etat de quarantaine")]
                public bool? Quarantaine;
                [Description("Date en UTC de la dernière modification")]
                public DateTime? LastModif;
            }

            /// <summary>
            /// With no date given, 1900-01-01 is used. A grid is returned when the grid row or any
            /// of its size rows has t_lastmodif, truncated to seconds, at or after the date. All of
            /// its size rows are then returned, ordered by grid and ordre. The query starts from
            /// libtaille, so a grid with no size rows is never returned.
            /// </summary>
            public static List<GrilleTaille> Load(ContexteMetier ContexteMetier, DateTime? DateModif = null)
            {
                if (!DateModif.HasValue)
                {
                    DateModif = new DateTime(1900, 1, 1);
                }

                List<GrilleTaille> grilles = new List<GrilleTaille>();

                GrilleTaille grille = new GrilleTaille();

                ContexteMetier.SQLReader(String.Format(@"SELECT gt.libelle, gt.groupeclassification,  gt.no_grille_taille, gt.quarantaine != 0, gt.t_lastmodif, lt.libelle, lt.no_libtaille, lt.ordre, lt.quarantaine != 0, lt.t_lastmodif
FROM libtaille as lt 
LEFT JOIN grille_taille as gt USING(no_grille_taille) 
WHERE no_grille_taille IN(SELECT no_grille_taille  
FROM libtaille as lt1 
LEFT JOIN grille_taille as gt1 USING(no_grille_taille) WHERE date_trunc('seconds', gt1.t_lastmodif) >= '{0}' or date_trunc('seconds', lt1.t_lastmodif) >= '{0}')
ORDER BY gt.no_grille_taille, lt.ordre", DateModif.Value.FormatSQLDateTime()), (data) =>
                {
                    int i = 0;
                    // Rows arrive grouped by grid, so a new DTO starts whenever the grid number
                    // changes; the first row always starts one because NoGrilleTaille begins null.
                    // Otherwise the five grid columns are skipped.
                    if (grille.NoGrilleTaille != data.DataReader.GetInt64(2))
                    {
                        grille = new GrilleTaille();
                        grille.Libelle = data.DataReader.GetString(i++);
                        // groupeclassification may be null, hence the as-cast instead of
                        // GetString.
                        grille.GroupeClassification = data.DataReader[i++] as string;
                        grille.NoGrilleTaille = data.DataReader.GetInt64(i++);
                        grille.Quarantaine = data.DataReader.GetBoolean(i++);
                        grille.LastModif = data.DataReader.GetDateTime(i++);

                        grilles.Add(grille);
                    }
                    else
                    {
                        i += 5;
                    }

                    Taille taille = new GrilleTaille.Taille();

                    taille.Libelle = data.DataReader.GetString(i++);
                    taille.NoLibTaille = data.DataReader.GetInt64(i++);
                    taille.Ordre = data.DataReader.GetInt32(i++);
                    taille.Quarantaine = data.DataReader.GetBoolean(i++);
                    taille.LastModif = data.DataReader.GetDateTime(i++);

                    grille.Tailles.Add(taille);

                });

                return grilles;
            }

            /// <summary>
            /// Copies each exported grid into a local one, either found or created. Sizes are
            /// matched by meta tag and then updated or added, and each grid is saved on its own. A
            /// failed save is logged and the loop goes on with the next grid. Returns true when at
            /// least one grid failed.
            /// </summary>
            public static bool Importation(ContexteMetier ContexteMetier, List<GrilleTaille> grilles, MetaCentral.EtatServeur EtatServeur)
            {
                bool erreur = false;
                ContexteMetier.Logs.Info("Importation des grilles : " + grilles.Count.ToString());
                foreach (GrilleTaille grille in grilles)// Boucle de grille de taille
                {
                    // The meta tag built from the remote grid number and the licence ID identifies
                    // the local copy of that grid.
                    MetierGrilleTaille metierGrilleTaille = MetierGrilleTaille.LoadFromTagMeta(ContexteMetier, MetaCentral.GetTag(grille.NoGrilleTaille, EtatServeur.ServeurLicenceID));
                    if (metierGrilleTaille == null)
                    {
                        metierGrilleTaille = new MetierGrilleTaille(ContexteMetier.UserParams);
                        metierGrilleTaille.SetGrilleTailleTagMeta(MetaCentral.GetTag(grille.NoGrilleTaille, EtatServeur.ServeurLicenceID));
                    }

                    metierGrilleTaille.SetGrilleTailleLibelle(EtatServeur.MetaComportement.Prefix + grille.Libelle);

                    metierGrilleTaille.SetGrilleTailleGroupeClassification(grille.GroupeClassification);
                    // Imported grids are marked protected, and _Importation lets this save pass
                    // check 7 in ListCheckData.
                    metierGrilleTaille.SetGrilleTailleProtected(true);
                    metierGrilleTaille._Importation = true;

                    Dictionary<string, LibTaille> mapLibTaille = new Dictionary<string, LibTaille>();

                    // Indexes the stored sizes by meta tag. Padding rows from GetLibTailles have
                    // no key and are skipped. Rows with an unrecognised or duplicate tag are only
                    // warned about, so an incoming size with that tag gets a new row.
                    foreach (var libtaille in metierGrilleTaille.GetLibTailles())
                    {
                        if (libtaille.NoLibTaille != null)
                        {
                            if (!ralrifen_Systeme.MetaCentral.TagExiste(libtaille.TagMeta))
                            {
                                ContexteMetier.Logs.Warning("TagMeta vide pour la taille  : " + libtaille.NoLibTaille);
                            }
                            else if (mapLibTaille.ContainsKey(libtaille.TagMeta))
                            {
                                ContexteMetier.Logs.Warning("Doublon de TagMeta pour la taille : " + libtaille.NoLibTaille);
                            }
                            else
                            {
                                mapLibTaille.Add(libtaille.TagMeta, libtaille);
                            }
                        }
                    }

                    // An incoming size whose tag is known updates that row's label and ordre;
                    // otherwise a new row is added with the range-checked ordre. In both cases the
                    // tag is then written back on the row.
                    foreach (GrilleTaille.Taille tailleservice in grille.Tailles)
                    {
                        string TagTaille = MetaCentral.GetTag(tailleservice.NoLibTaille, EtatServeur.ServeurLicenceID);
                        if (mapLibTaille.ContainsKey(TagTaille))
                        {
                            mapLibTaille[TagTaille].Libelle = tailleservice.Libelle;
                            mapLibTaille[TagTaille].Ordre = tailleservice.Ordre;
                        }
                        else
                        {
                            mapLibTaille.Add(TagTaille, metierGrilleTaille.AddTaille(tailleservice.Libelle, tailleservice.Ordre));
                        }
                        mapLibTaille[TagTaille].TagMeta = TagTaille;
                    }

                    try
                    {
                        ContexteMetier.Logs.Info("Importation de grille : " + grille.NoGrilleTaille?.ToString());
                        // Any exception from the save is caught and logged, and the error flag is
                        // set.
                        metierGrilleTaille.Sauvegarde(ContexteMetier, false);
                    }
                    catch (Exception e)
                    {
                        ContexteMetier.Logs.Error(e);
                        erreur = true;
                    }
                }
                return erreur;
            }
        }
        #endregion

    }
}
