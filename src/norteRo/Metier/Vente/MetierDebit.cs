/*
 * Keeps one sale in memory as a tree of rows: a ligvte root with child collections of article
 * lines (detvte), payments (modreg) and issued vouchers (bon). AddDetVte and AddModReg copy a
 * reference row from the article or typereglement table into a new child through AddLigne, then
 * fill in quantity, price or amount. Totals and the DetVte and ModReg wrappers are rebuilt from
 * the displayed rows on every call. The constructor writes into _LigVte, which NewClass must have
 * created by then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;
using RepMetier;
using LoadResources;

namespace norteRo.Metier.Vente
{
    /// <summary>
    /// Stored as an int in the typereglement column and cast back in ModReg.TypeReglement.
    /// </summary>
    public enum GTypeReglement { ESPECES = 1, CHEQUE = 2, FASTCHEQUE = 3, CARTE = 4, BON = 5, COMPTE = 6 }

    [Flags]
    public enum GComportementReglement { AUCUN = 0, CP = 1 }

    //La vente : ses lignes (detvte), ses règlements (modreg) et les bons qu'elle émet (bon)
    public class MetierDebit : CMetier
    {
        private TClassTable _LigVte;
        /// <summary>
        /// Per-sale scratch values kept only on this object. They are not columns of any row.
        /// </summary>
        private readonly Dictionary<string, object> _VariablesLocales = new Dictionary<string, object>();
        public readonly MetierJourneeVente MetierJourneeVente;
        public MetierCarteClient MetierCarteClient { get; private set; }

        /// <summary>
        /// When a ligvte row is built, it gets the detvte, modreg and bon collections that
        /// GetTables looks up by those names.
        /// </summary>
        private class Ref_LigVte : TRefTable
        {
            public Ref_LigVte() : base("ligvte")
            {
                EvConstruction += delegate (object sender, EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new Ref_DetVte());
                    new TClassTables(e.Parent, new TRefTable("modreg"));
                    new TClassTables(e.Parent, new TRefTable("bon"));
                };
            }
        }

        //Les données de l'article restent en mémoire
        private class Ref_DetVte : TRefTable
        {
            public Ref_DetVte() : base("detvte")
            {
                // Each article line gets its own cpcarte collection, which AddDetVte fills for
                // prepaid cards. The four listed columns are forced to TypeRW.Lecture. They are
                // filled from the copied article row or, for ticketservice, by AddDetVte.
                EvConstruction += delegate (object sender, EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new TRefTable("cpcarte"));
                    e.Parent.Comportement.Force(TypeRW.Lecture, "messagedefectueux");
                    e.Parent.Comportement.Force(TypeRW.Lecture, "cartecp");
                    e.Parent.Comportement.Force(TypeRW.Lecture, "no_ticketservice");
                    e.Parent.Comportement.Force(TypeRW.Lecture, "ticketservice");
                };
            }
        }

        public MetierDebit(MetierJourneeVente MetierJourneeVente)
        {
            this.MetierJourneeVente = MetierJourneeVente;
            // GetEntVteNoEntVte casts to long, so the sales day must already carry its number.
            // LoadFromMagasin saves a new day before returning it.
            _LigVte["no_entvte"] = MetierJourneeVente.GetEntVteNoEntVte();
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _LigVte = new TClassTable(Parent, new Ref_LigVte(), ContexteCMetier);
            return new TClassTable[] { _LigVte };
        }

        public long? GetLigVteNoLigVte()
        {
            return (long?)_LigVte["no_ligvte"];
        }

        public bool GetLigVteExterieur()
        {
            return _LigVte["exterieur"] != null && (bool)_LigVte["exterieur"];
        }

        public void SetLigVteExterieur(bool Exterieur)
        {
            _LigVte["exterieur"] = Exterieur;
        }

        public void SetCarteClient(MetierCarteClient CarteClient)
        {
            MetierCarteClient = CarteClient;
            // A null card clears no_carteclient and makes IsMembre false.
            _LigVte["no_carteclient"] = CarteClient?.GetCarteClientNoCarteClient();
        }

        public bool IsMembre()
        {
            return MetierCarteClient != null;
        }

        public IEnumerable<DetVte> GetDetVtes()
        {
            // Takes only rows in the A_Afficher view. The list is built now, but each DetVte wraps
            // the live row, so later changes to a row show through.
            return _LigVte.GetTables("detvte").A_Afficher.Select(l => new DetVte(l)).ToList();
        }

        public IEnumerable<ModReg> GetModRegs(bool A_Afficher)
        {
            TClassTables modregs = _LigVte.GetTables("modreg");
            // With A_Afficher true, only the displayed rows are taken; otherwise every row of the
            // collection is taken.
            return (A_Afficher ? modregs.A_Afficher : modregs.Cast<TClassTable>()).Select(l => new ModReg(l)).ToList();
        }

        public ModReg RechercherReg(string Code)
        {
            // First displayed payment with that code, or null when none matches.
            return GetModRegs(true).FirstOrDefault(m => m.Code == Code);
        }

        public bool IsOpenTiroir()
        {
            return GetModRegs(true).Any(m => m.TypeReglement == GTypeReglement.ESPECES);
        }

        /// <summary>
        /// Sum of pvtsaisie over the displayed lines, which is 0 for an empty sale.
        /// </summary>
        public decimal GetTotalDetail()
        {
            return GetDetVtes().Sum(d => d.PVTSaisie);
        }

        public decimal GetTotalReg(GTypeReglement? TypeReglement)
        {
            // A null type sums every displayed payment. Negative amounts count, so 50.00 cash plus
            // a -10.00 voucher gives 40.00.
            return GetModRegs(true).Where(m => TypeReglement == null || m.TypeReglement == TypeReglement).Sum(m => m.Rg);
        }

        public void SetVariableLocal(string Nom, object Valeur)
        {
            _VariablesLocales[Nom] = Valeur;
        }

        public object GetVariableLocal(string Nom)
        {
            object valeur;
            _VariablesLocales.TryGetValue(Nom, out valeur);
            return valeur;
        }

        //Bons émis par la vente, relus après sa sauvegarde
        public IList<MetierBon> GetBonDebit(ContexteMetier ContexteMetier)
        {
            // Numbers are collected in no_bon order first, then each one is loaded with
            // LoadFromBon, which gives null for a number whose row no longer matches.
            List<long> bons = new List<long>();
            ContexteMetier.SQLReader(String.Format("SELECT no_bon FROM bon WHERE no_ligvte = {0} ORDER BY no_bon", GetLigVteNoLigVte()),
                data => bons.Add(data.DataReader.GetInt64(0)));
            return bons.Select(no => MetierBon.LoadFromBon(ContexteMetier, no)).ToList();
        }

        //Bons repris en règlement
        public IEnumerable<MetierBon> GetBonRetour()
        {
            // Keeps only voucher payments with a positive amount and a code. Each result is a new
            // unsaved MetierBon holding just that code.
            return GetModRegs(true).Where(m => m.TypeReglement == GTypeReglement.BON && m.Rg > 0 && !String.IsNullOrEmpty(m.CodeBon))
                .Select(m => MetierBon.Nouveau(m.CodeBon)).ToList();
        }

        /// <summary>
        /// Reads the row of Table whose code equals Code and copies every column into a new child
        /// of Tables, with NULLs as null. Quotes in Code are doubled, so a code such as A'B is
        /// matched as text. When nothing matches, it throws before adding a row, so the sale is
        /// unchanged.
        /// </summary>
        private static TClassTable AddLigne(ContexteMetier ContexteMetier, TClassTables Tables, string Table, string Code)
        {
            Dictionary<string, object> valeurs = new Dictionary<string, object>();
            ContexteMetier.SQLReader(String.Format("SELECT * FROM {0} WHERE code = '{1}'", Table, Code.Replace("'", "''")), data =>
            {
                for (int i = 0; i < data.DataReader.FieldCount; i++)
                    valeurs[data.DataReader.GetName(i)] = data.DataReader.IsDBNull(i) ? null : data.DataReader.GetValue(i);
            });
            if (valeurs.Count == 0)
                throw new UEG_Exception(1, LoadPack.StringFormat("Code inconnu : {0}", Code));

            TClassTable ligne = Tables.AddNewClassTable();
            foreach (var valeur in valeurs)
                ligne[valeur.Key] = valeur.Value;
            return ligne;
        }

        public DetVte AddDetVte(ContexteMetier ContexteMetier, string Code, int Quantite, bool Defectueux)
        {
            TClassTable ligne = AddLigne(ContexteMetier, _LigVte.GetTables("detvte"), "article", Code);
            ligne["qt_vte"] = Quantite;
            // The line total is unit price times quantity: 3 at 4.50 gives 13.50. A null pvs fails
            // the cast.
            ligne["pvtsaisie"] = (decimal)ligne["pvs"] * Quantite;
            ligne["defectueux"] = Defectueux;
            // A service article gets its ticket service object loaded into the row, which
            // IsService and GetMetierTicketService read.
            if (ligne["no_ticketservice"] != null)
                ligne["ticketservice"] = MetierTicketService.LoadFromTicketService(ContexteMetier, (long)ligne["no_ticketservice"]);
            // For a prepaid card article, the line's cpcarte child starts with a balance equal to
            // the line total. ModReg.MetierCPCarte reads it back through DonneeCartePrePayer.
            if ((bool)ligne["cartecp"])
                ligne.GetTables("cpcarte").AddNewClassTable()["solde"] = ligne["pvtsaisie"];
            return new DetVte(ligne);
        }

        //Un règlement de type BON négatif émet un bon, sauvegardé avec la vente
        public ModReg AddModReg(ContexteMetier ContexteMetier, string Code, decimal Montant, string CodeBon)
        {
            TClassTable ligne = AddLigne(ContexteMetier, _LigVte.GetTables("modreg"), "typereglement", Code);
            ligne["rg"] = Montant;
            ligne["codebon"] = CodeBon;
            ModReg modreg = new ModReg(ligne);
            // Only a negative BON amount issues a voucher, for its absolute value: -20.00 adds a
            // bon of 20.00. A positive BON amount is listed by GetBonRetour instead.
            if (modreg.TypeReglement == GTypeReglement.BON && Montant < 0)
                _LigVte.GetTables("bon").AddNewClassTable()["montant"] = -Montant;
            return modreg;
        }

        /// <summary>
        /// Typed read-only view over one detvte row. Value-type getters throw when their column is
        /// null.
        /// </summary>
        public class DetVte : MetierData
        {
            internal DetVte(TClassTable DetVte) : base(DetVte)
            {
            }

            public int QT_Vte
            {
                get { return (int)_Donnee["qt_vte"]; }
            }
            public decimal PVS
            {
                get { return (decimal)_Donnee["pvs"]; }
            }
            public decimal PVTSaisie
            {
                get { return (decimal)_Donnee["pvtsaisie"]; }
            }
            public bool Defectueux
            {
                get { return (bool)_Donnee["defectueux"]; }
            }
            public bool IsMessageDefectueux
            {
                get { return (bool)_Donnee["messagedefectueux"]; }
            }
            public string Libelle
            {
                get { return (string)_Donnee["libelle"]; }
            }
            public string Code
            {
                get { return (string)_Donnee["code"]; }
            }
            public bool IsDonneeCarteInterne
            {
                get { return (bool)_Donnee["cartecp"]; }
            }

            //La carte prépayée vendue, moyen de règlement à venir
            public DonneeCarte DonneeCartePrePayer
            {
                // Wraps this same detvte row as a ModReg, so MetierCPCarte reaches the cpcarte
                // child that AddDetVte created.
                get { return new DonneeCarte { ModReg = new ModReg(_Donnee) }; }
            }

            public long? GetNoDetVte()
            {
                return (long?)_Donnee["no_detvte"];
            }

            public bool IsService()
            {
                return _Donnee["ticketservice"] != null;
            }

            public MetierTicketService GetMetierTicketService()
            {
                return (MetierTicketService)_Donnee["ticketservice"];
            }

            public string FormatDescriptifAfficheur()
            {
                return String.Format("{0} x {1}", QT_Vte, Libelle);
            }
        }

        public class DonneeCarte
        {
            public ModReg ModReg;
        }

        public class ModReg : MetierData
        {
            internal ModReg(TClassTable ModReg) : base(ModReg)
            {
            }

            public string Code
            {
                get { return (string)_Donnee["code"]; }
            }
            public string Libelle
            {
                get { return (string)_Donnee["libelle"]; }
            }
            public GTypeReglement TypeReglement
            {
                // A column value outside the enum's members still casts, giving an unnamed
                // GTypeReglement.
                get { return (GTypeReglement)(int)_Donnee["typereglement"]; }
            }
            public GComportementReglement ComportementReglement
            {
                get { return (GComportementReglement)(int)_Donnee["comportement"]; }
            }
            public decimal Rg
            {
                get { return (decimal)_Donnee["rg"]; }
            }
            public string CodeBon
            {
                get { return (string)_Donnee["codebon"]; }
            }
            public MetierCPCarte MetierCPCarte
            {
                // Takes the first displayed cpcarte child. First throws InvalidOperationException
                // when the row has none, as for any article without cartecp.
                get { return new MetierCPCarte(_Donnee.GetTables("cpcarte").A_Afficher.First()); }
            }
        }
    }
}
