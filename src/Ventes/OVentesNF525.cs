/*
 * Drives one sale at a time between the window and a MetierDebit. The constructor registers itself
 * as the window's handler, starts an empty sale on the given sales day and draws it. Article and
 * payment actions change _MetierDebit and then redraw the whole list through AfficheDebit, while
 * SetCarteClient does not redraw. Valider saves the sale, records the change due and passes the
 * sale to FinImpressionTicket.
 */
using System;
using System.Linq;
using RepGestionBase;
using LoadResources;
using norteRo.Metier.Vente;

namespace Ventes
{
    //Ce que la fenêtre de vente demande à la caisse
    public interface IOVentesNF525
    {
        void AjouteArticle(string Code, int Quantite, bool Defectueux);
        void SetCarteClient(long NoCarteClient);
        void AjouteReglement(string Code, decimal Montant, string CodeBon);
        void Valider(bool Exterieure, string Email, bool ImpressionPhysique);
    }

    //La caisse : met la vente en cours ensemble, la sauvegarde et lance la fin de vente
    public partial class OVentesNF525
    {
        private readonly ContexteMetier _Contexte;
        private readonly FenetreVente _FenetreVente;
        private readonly MetierJourneeVente _MetierJourneeVente;
        private MetierDebit _MetierDebit;
        /// <summary>
        /// Change due after Valider is payments minus the article total: 50.00 paid on 42.30 gives
        /// 7.70, and the value is negative when underpaid.
        /// </summary>
        private decimal RenduMonnaies;

        public OVentesNF525(FenetreVente FenetreVente, ContexteMetier Contexte, MetierJourneeVente MetierJourneeVente)
        {
            _FenetreVente = FenetreVente;
            _Contexte = Contexte;
            _MetierJourneeVente = MetierJourneeVente;
            FenetreVente.Ventes = this;
            InitNewDebit(null, null, false);
            AfficheDebit();
        }

        private bool _IsAfficheur()
        {
            return _Contexte.UserParams.GetString("Afficheur") != "";
        }

        //Une nouvelle vente vide, la fenêtre remise à ces valeurs
        private void InitNewDebit(MetierCarteClient CarteClient, string Email, bool Exterieur)
        {
            _MetierDebit = new MetierDebit(_MetierJourneeVente);
            _MetierDebit.SetCarteClient(CarteClient);
            // A sale without a card clears the card box, and a null Email becomes an empty string.
            _FenetreVente.Init(CarteClient?.GetCarteClientNoCarteClient(), Email ?? "", Exterieur);
        }

        private void AfficheDebit()
        {
            decimal total = _MetierDebit.GetTotalDetail();
            // Article lines read "code  qty x label  total" and payment lines read "label amount".
            // The footer shows the total and what is left to pay, formatted with the store's
            // currency symbol: a total of 42.30 with 20.00 paid shows reste 22.30.
            _FenetreVente.Affiche(_MetierDebit.GetDetVtes().Select(d => String.Format("{0}  {1} x {2}  {3:0.00}", d.Code, d.QT_Vte, d.Libelle, d.PVTSaisie))
                .Concat(_MetierDebit.GetModRegs(true).Select(m => String.Format("{0}  {1:0.00}", m.Libelle, m.Rg))),
                LoadPack.StringFormat(_MetierJourneeVente.GetNumberFormatInfo(), "Total {0:c}   reste {1:c}", total, total - _MetierDebit.GetTotalReg(null)));
        }

        public void AjouteArticle(string Code, int Quantite, bool Defectueux)
        {
            // An unknown article code throws inside AddDetVte before any row is added, so neither
            // _AddAfficheur nor the redraw runs.
            _AddAfficheur(_MetierDebit.AddDetVte(_Contexte, Code, Quantite, Defectueux));
            AfficheDebit();
        }

        public void SetCarteClient(long NoCarteClient)
        {
            MetierCarteClient carte = MetierCarteClient.LoadFromCarteClient(_Contexte, NoCarteClient);
            // LoadFromCarteClient returns null when no card row matches, so an unknown number is
            // refused and the sale keeps its previous card.
            if (carte == null)
                throw new UEG_Exception(1, LoadPack.StringFormat("Carte {0} inconnue", NoCarteClient));
            _MetierDebit.SetCarteClient(carte);
        }

        public void AjouteReglement(string Code, decimal Montant, string CodeBon)
        {
            _MetierDebit.AddModReg(_Contexte, Code, Montant, CodeBon);
            _AddAfficheurTotal();
            AfficheDebit();
        }

        public void Valider(bool Exterieure, string Email, bool ImpressionPhysique)
        {
            // Set before Sauvegarde so the flag is part of what is saved. The change is computed
            // after the save from the same rows.
            _MetierDebit.SetLigVteExterieur(Exterieure);
            _MetierDebit.Sauvegarde(_Contexte, false);
            RenduMonnaies = _MetierDebit.GetTotalReg(null) - _MetierDebit.GetTotalDetail();
            string url = null;
            FinImpressionTicket(_MetierDebit, _MetierDebit, false, ref url, Email, ImpressionPhysique);
        }
    }
}
