/*
 * Single-table business objects: each subclass names its table through NomTable and holds one row,
 * filled by LoadFrom from a WHERE clause. MetierJourneeVente finds or creates a store's sales day
 * and caches store values read separately, including the currency symbol used for money
 * formatting. The other classes are typed accessors over ticketservice, tssuivis, cpcarte, bon and
 * carteclient rows. Their getters cast column values directly, so a null in a non-nullable column
 * throws when read.
 */
using System;
using System.Globalization;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.Vente
{
    [Flags]
    public enum GBonFlag { AUCUN = 0, TYPE_EDITION = 1 }

    //Objet métier d'une seule table
    public abstract class MetierTable : CMetier
    {
        /// <summary>
        /// The single row, created by NewClass from NomTable or handed in by MetierCPCarte's
        /// internal constructor.
        /// </summary>
        protected TClassTable _Table;

        protected abstract string NomTable { get; }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Table = new TClassTable(Parent, new TRefTable(NomTable), ContexteCMetier);
            return new TClassTable[] { _Table };
        }

        //null quand aucune ligne ne répond
        protected static T LoadFrom<T>(ContexteMetier ContexteMetier, string Where) where T : MetierTable, new()
        {
            T metier = new T();
            // IsCreation still being true after Load means no row was read, which is how an absent
            // match becomes null.
            metier.Load(ContexteMetier, new ChampWhere(metier.NomTable, Where));
            return metier.IsCreation() ? null : metier;
        }
    }

    //La journée de vente d'un magasin
    public class MetierJourneeVente : MetierTable
    {
        /// <summary>
        /// Set only by LoadFromMagasin. A day obtained any other way leaves them null.
        /// </summary>
        private string _NomMagasin, _VilleMagasin, _OrdreCheque, _SymboleMonnaie;

        protected override string NomTable
        {
            get { return "entvte"; }
        }

        public static MetierJourneeVente LoadFromMagasin(ContexteMetier ContexteMetier, long NoMagasin, DateTime DateVte)
        {
            // Matches on store number and the date formatted as yyyy-MM-dd. When no day exists,
            // one is created with the date part only and saved at once, before any sale reads its
            // number.
            MetierJourneeVente journee = LoadFrom<MetierJourneeVente>(ContexteMetier,
                String.Format("entvte.no_magasin = {0} AND entvte.datevte = '{1:yyyy-MM-dd}'", NoMagasin, DateVte));
            if (journee == null)
            {
                journee = new MetierJourneeVente();
                journee._Table["no_magasin"] = NoMagasin;
                journee._Table["datevte"] = DateVte.Date;
                journee.Sauvegarde(ContexteMetier, false);
            }
            // Store values are read on every call, for found and new days alike. A NULL store
            // column makes GetString throw, and a missing store row leaves the fields null.
            ContexteMetier.SQLReader("SELECT nom, ville, ordrecheque, symbolemonnaie FROM magasin WHERE no_magasin = " + NoMagasin, data =>
            {
                journee._NomMagasin = data.DataReader.GetString(0);
                journee._VilleMagasin = data.DataReader.GetString(1);
                journee._OrdreCheque = data.DataReader.GetString(2);
                journee._SymboleMonnaie = data.DataReader.GetString(3);
            });
            return journee;
        }

        public long GetEntVteNoEntVte()
        {
            return (long)_Table["no_entvte"];
        }
        public long GetEntVteNoMagasin()
        {
            return (long)_Table["no_magasin"];
        }
        public DateTime GetEntVteDateVte()
        {
            return (DateTime)_Table["datevte"];
        }
        public string GetNomMagasin()
        {
            return _NomMagasin;
        }
        public string GetVilleMagasin()
        {
            return _VilleMagasin;
        }
        public string GetOrdreCheque()
        {
            return _OrdreCheque;
        }
        public string GetSymboleMonnaire()
        {
            return _SymboleMonnaie;
        }

        public NumberFormatInfo GetNumberFormatInfo()
        {
            // Cloned because the fr-FR culture from GetCultureInfo is read-only. Only the currency
            // symbol is swapped, so the separators stay French. A null symbol makes the setter
            // throw ArgumentNullException.
            NumberFormatInfo format = (NumberFormatInfo)CultureInfo.GetCultureInfo("fr-FR").NumberFormat.Clone();
            format.CurrencySymbol = _SymboleMonnaie;
            return format;
        }
    }

    //Service vendu (retouche, réparation) : suivi ou non, nombre de tickets
    public class MetierTicketService : MetierTable
    {
        protected override string NomTable
        {
            get { return "ticketservice"; }
        }

        public class TInfoService
        {
            public bool Suivi;
            public int NombreDeCopy;
        }

        public static MetierTicketService LoadFromTicketService(ContexteMetier ContexteMetier, long NoTicketService)
        {
            return LoadFrom<MetierTicketService>(ContexteMetier, "ticketservice.no_ticketservice = " + NoTicketService);
        }

        public TInfoService InfoService
        {
            // A fresh snapshot on every read, and both columns must be non-null.
            get { return new TInfoService { Suivi = (bool)_Table["suivi"], NombreDeCopy = (int)_Table["nombredecopy"] }; }
        }

        public long? GetTicketServiceNoTSParams()
        {
            return (long?)_Table["no_tsparams"];
        }
    }

    //Suivi d'un service vendu
    public class MetierSuiviService : MetierTable
    {
        /// <summary>
        /// Column names in the same order as the positions of the array that SetTSSuivieContexte
        /// receives.
        /// </summary>
        private static readonly string[] _Contexte = { "no_tsparams", "no_magasin", "no_membre", "prix", "no_detvte" };

        protected override string NomTable
        {
            get { return "tssuivis"; }
        }

        //Service, magasin, membre, prix unitaire en millièmes, ligne de vente
        public void SetTSSuivieContexte(long?[] Contexte)
        {
            // Copies by position. An array shorter than five throws IndexOutOfRangeException, and
            // extra entries are ignored.
            for (int i = 0; i < _Contexte.Length; i++)
                _Table[_Contexte[i]] = Contexte[i];
        }

        public void SetTSSuivieNoteClients(string[] NoteClients)
        {
            _Table["noteclients"] = NoteClients;
        }
        public string[] GetTSSuivieNoteClients()
        {
            // A null column reads as an empty array.
            return (string[])_Table["noteclients"] ?? new string[0];
        }
        public long? GetTSSuivieNoTSSuivis()
        {
            return (long?)_Table["no_tssuivis"];
        }
    }

    //Carte prépayée interne
    public class MetierCPCarte : MetierTable
    {
        protected override string NomTable
        {
            get { return "cpcarte"; }
        }

        /// <summary>
        /// Needed for the new() constraint of LoadFrom.
        /// </summary>
        public MetierCPCarte()
        {
        }

        internal MetierCPCarte(TClassTable CPCarte)
        {
            // Wraps a row already in a sale's tree, as ModReg.MetierCPCarte does, without loading
            // anything.
            _Table = CPCarte;
        }

        public static MetierCPCarte LoadFromCPCarte(ContexteMetier ContexteMetier, long NoCPCarte)
        {
            return LoadFrom<MetierCPCarte>(ContexteMetier, "cpcarte.no_cpcarte = " + NoCPCarte);
        }

        public long? GetCPCarteNoCPCarte()
        {
            return (long?)_Table["no_cpcarte"];
        }
        public decimal GetCPCarteSolde()
        {
            return (decimal)_Table["solde"];
        }
    }

    //Bon d'achat
    public class MetierBon : MetierTable
    {
        protected override string NomTable
        {
            get { return "bon"; }
        }

        public static MetierBon LoadFromBon(ContexteMetier ContexteMetier, long NoBon)
        {
            return LoadFrom<MetierBon>(ContexteMetier, "bon.no_bon = " + NoBon);
        }

        internal static MetierBon Nouveau(string Code)
        {
            // Unsaved voucher holding only its code. GetBonRetour uses it to list vouchers taken
            // in payment.
            MetierBon bon = new MetierBon();
            bon._Table["code"] = Code;
            return bon;
        }

        public GBonFlag GetBonFlag()
        {
            return (GBonFlag)(int)_Table["flag"];
        }
        public string GetBonCode()
        {
            return (string)_Table["code"];
        }
        public decimal GetBonMontant()
        {
            return (decimal)_Table["montant"];
        }
    }

    //Carte de membre
    public class MetierCarteClient : MetierTable
    {
        protected override string NomTable
        {
            get { return "carteclient"; }
        }

        public static MetierCarteClient LoadFromCarteClient(ContexteMetier ContexteMetier, long NoCarteClient)
        {
            return LoadFrom<MetierCarteClient>(ContexteMetier, "carteclient.no_carteclient = " + NoCarteClient);
        }

        public long GetCarteClientNoCarteClient()
        {
            // Non-nullable cast, so a card row without a number throws here.
            return (long)_Table["no_carteclient"];
        }
        public long? GetCarteClientNoMembre()
        {
            return (long?)_Table["no_membre"];
        }
    }
}
