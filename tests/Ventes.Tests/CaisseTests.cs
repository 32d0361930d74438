/*
 * Drives a real sale window through the IOVentesNF525 interface it exposes and checks what the
 * sale leaves behind: the files written under Spool (one per print, named by port), the Journal
 * and Afficheur files and the Mail folder. xUnit builds a new instance for each test, so each test
 * gets its own context, window and OVentesNF525, and the constructor wipes those outputs so counts
 * start at zero. ParamIDirect.OptionIDirect is static, so any option a test changes must be put
 * back. Private members of OVentesNF525 are reached by reflection. A ticket mode is chosen through
 * _Fenetre.Ticket before Valider.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;
using RepGestionBase;
using ImpressionDirect;
using TemplateObjet.ParamsControl;
using norteRo.Metier.Vente;

namespace Ventes.Tests
{
    //La caisse telle que la fenêtre de vente la joint, sous xvfb-run
    public class CaisseTests : IDisposable
    {
        /// <summary>
        /// The same context is handed to OVentesNF525 and used by DateExigibilite and the SQL
        /// update, so the tests read what the sale wrote.
        /// </summary>
        private readonly ContexteMetier _Contexte = new ContexteMetier();
        private readonly FenetreVente _Fenetre = new FenetreVente();
        /// <summary>
        /// Kept only so private members can be reached by reflection.
        /// </summary>
        private readonly OVentesNF525 _OVentes;
        /// <summary>
        /// Read from the window only after OVentesNF525 has been built on it.
        /// </summary>
        private readonly IOVentesNF525 _Caisse;

        public CaisseTests()
        {
            // Clears outputs left by an earlier test, which Spool and Lire would otherwise count.
            Vider();
            // This option lives on a static object shared by every test, so each test sets it
            // again.
            ParamIDirect.OptionIDirect.EditeTicketCP_Carte = false;
            // Store 1, sale day today.
            _OVentes = new OVentesNF525(_Fenetre, _Contexte, MetierJourneeVente.LoadFromMagasin(_Contexte, 1, DateTime.Today));
            _Caisse = _Fenetre.Ventes;
        }

        private static void Vider()
        {
            // Spool and Mail are deleted with their contents. Spool is recreated on the next
            // print, so in VenteExterieureNImprimeRien its absence means nothing was printed.
            foreach (string dossier in new[] { "Spool", "Mail" })
                if (Directory.Exists(Parametre.Chemin(dossier)))
                    Directory.Delete(Parametre.Chemin(dossier), true);
            File.Delete(Parametre.Chemin("Journal"));
            File.Delete(Parametre.Chemin("Afficheur"));
        }

        public void Dispose()
        {
            _Fenetre.Dispose();
            _Contexte.Dispose();
        }

        private static string[] Spool(string Port)
        {
            // Spool file names start with a time stamp and a counter, so sorting by name gives the
            // order of printing. If the folder is missing, for example after Vider, the result is
            // empty.
            string dossier = Parametre.Chemin("Spool");
            return Directory.Exists(dossier) ? Directory.GetFiles(dossier, "*-" + Port + ".txt").OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        private static string Lire(string Fichier)
        {
            // A missing file reads as "", so a Contains check fails rather than throwing.
            return File.Exists(Parametre.Chemin(Fichier)) ? File.ReadAllText(Parametre.Chemin(Fichier)) : "";
        }

        /// <summary>
        /// One TSHIRT at 15.00 paid 15.00 with the given payment code. Ticket selects the ticket
        /// mode used by Valider.
        /// </summary>
        private void VenteSimple(int Ticket, string Email = "", bool Physique = false, bool Exterieure = false, string Reglement = "cb")
        {
            _Fenetre.Ticket = Ticket;
            _Caisse.AjouteArticle("TSHIRT", 1, false);
            _Caisse.AjouteReglement(Reglement, 15m, null);
            _Caisse.Valider(Exterieure, Email, Physique);
        }

        //Imprimante ticket sans paramétrage : ni ticket, ni question modale
        private static void SansParametrageTicket(Action Vente)
        {
            // Restored in finally so a failing sale does not leave the shared static port
            // unconfigured for later tests.
            ParamIDirect.OptionIDirect.PortTicket.IsParametrage = false;
            try
            {
                Vente();
            }
            finally
            {
                ParamIDirect.OptionIDirect.PortTicket.IsParametrage = true;
            }
        }

        [Fact]
        public void AfficheurClientSuitLaVente()
        {
            _Caisse.AjouteArticle("TSHIRT", 2, false);
            _Caisse.AjouteReglement("cb", 10m, null);
            // 2 x 15.00 gives a line total of 30.00. The total is shown first with 30.00 still
            // due, then after the 10.00 card payment with 20.00 due. Trim drops the last "\n"
            // before the split.
            Assert.Equal(new[] { "2 x T-shirt coton à 15.00 : 30.00 €", "Total du debit : 30.00 € reste 30.00", "Total du debit : 30.00 € reste 20.00" },
                Lire("Afficheur").Trim().Split('\n'));
        }

        [Fact]
        public void RenduMonnaieAfficheEtNouvelleVente()
        {
            _Caisse.AjouteArticle("TSHIRT", 1, false);
            _Caisse.AjouteReglement("es", 20m, null);
            _Caisse.Valider(false, "", false);
            // 20.00 cash for a 15.00 sale gives -5.00 change and nothing left due.
            Assert.EndsWith("Rendu monnaie : -5.00 € reste 0.00\n", Lire("Afficheur"));

            VenteSimple(1);
            // Two tickets means the first sale printed too. The single TSHIRT line on the second
            // shows that the new sale did not carry the first sale's article.
            Assert.Equal(2, Spool("ticket").Length);
            Assert.Single(Spool("ticket")[1].Split('\n'), l => l.StartsWith("TSHIRT"));
        }

        [Fact]
        public void ModesTicket()
        {
            // Mode 0 prints no ticket and logs the printer as unavailable and disabled.
            VenteSimple(0);
            Assert.Empty(Spool("ticket"));
            Assert.Contains("NF525 150 Imprimante indisponible : Impression ticket", Lire("Journal"));
            Assert.Contains("désactivée", Lire("Journal"));

            VenteSimple(1);
            Assert.Single(Spool("ticket"));
            // Vider between sales because counts would otherwise accumulate.
            Vider();
            VenteSimple(2);
            Assert.Single(Spool("ticket"));
            Vider();
            VenteSimple(3);
            // Mode 3 prints the original first, then a duplicata.
            Assert.Equal(new[] { false, true }, Spool("ticket").Select(t => t.StartsWith("Ticket duplicata")));
            Vider();
            VenteSimple(4, "client@exemple.test");
            Assert.Equal(new[] { "Envoyé à client@exemple.test", "Imprimé" }, Spool("ticket").Select(t => t.Split('\n')[2]));

            Vider();
            SansParametrageTicket(() => VenteSimple(1));
            Assert.Empty(Spool("ticket"));
            // With no ticket port configured, nothing is printed and the reason is logged.
            Assert.Contains("aucun paramétre", Lire("Journal"));
        }

        [Fact]
        public void FactureDuMembreImprimeeOuEnvoyee()
        {
            _Caisse.SetCarteClient(1);
            // A member card with mode 2 gives an invoice through the edition spool instead of a
            // ticket.
            VenteSimple(2);
            Assert.Empty(Spool("ticket"));
            string facture = Assert.Single(Spool("edition"));
            Assert.Contains("Client : Client membre", facture);
            Assert.Contains("1 x T-shirt coton 15.00", facture);

            // Card payment: the invoice has no due date.
            Assert.Null(DateExigibilite());

            //Envoyée par mail, avec une échéance pour un règlement en compte
            _Caisse.SetCarteClient(1);
            SansParametrageTicket(() => VenteSimple(2, "membre@exemple.test", Reglement: "ec"));
            string dossier = Parametre.Chemin("Mail");
            Func<string> message = () => Directory.Exists(dossier) ? String.Concat(Directory.GetFiles(dossier).Select(File.ReadAllText)) : "";
            // The mail arrives later than Valider, so the test waits up to 10 s (100 x 100 ms) for
            // a message holding a PDF part.
            for (int i = 0; i < 100 && !message().Contains("application/pdf"); i++)
                Thread.Sleep(100);
            Assert.Single(Directory.GetFiles(dossier));
            Assert.Contains("membre@exemple.test", message());
            Assert.Contains("application/pdf", message());
            // Still one edition, the invoice from the first sale, so the mailed invoice was not
            // also printed.
            Assert.Single(Spool("edition"));
            // Payment "ec" sets the due date 30 days after today.
            Assert.Equal(DateTime.Today.AddDays(30), DateExigibilite().Value.Date);
        }

        private DateTime? DateExigibilite()
        {
            DateTime? date = null;
            // Takes the invoice with the highest number. The result stays null when that column is
            // null or there is no row.
            _Contexte.SQLReader("SELECT dateexigibilite FROM facture ORDER BY no_facture DESC LIMIT 1",
                data => date = data.DataReader.IsDBNull(0) ? (DateTime?)null : data.DataReader.GetDateTime(0));
            return date;
        }

        [Fact]
        public void FacturePourUneVenteSansArticleRefusee()
        {
            // A sale with only a 5.00 cash payment and no article. Turning it into an invoice must
            // throw the asserted error id.
            MetierDebit debit = new MetierDebit(MetierJourneeVente.LoadFromMagasin(_Contexte, 1, DateTime.Today));
            debit.AddModReg(_Contexte, "es", 5m, null);
            debit.Sauvegarde(_Contexte, false);
            Assert.Equal(16777378, Assert.Throws<UEG_Exception>(() => MetierFacture.CreateOrFacture(_Contexte, debit.GetLigVteNoLigVte().ToString(), true, null)).UError.IdErr);
        }

        [Fact]
        public void TiroirBonsDefectueuxEtBande()
        {
            _Fenetre.Ticket = 1;
            _Caisse.AjouteArticle("CHAUSSURES", 1, true);
            _Caisse.AjouteArticle("TSHIRT", 1, true);
            // 85.00 cash and a -10.00 "bon" payment. The sale prints a voucher of 10.00, opens the
            // drawer once and prints the control band.
            _Caisse.AjouteReglement("es", 85m, null);
            _Caisse.AjouteReglement("bon", -10m, null);
            // Read before Valider so the reference is the debit of this sale.
            MetierDebit debit = (MetierDebit)typeof(OVentesNF525).GetField("_MetierDebit", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_OVentes);
            _Caisse.Valider(false, "", false);
            Assert.Single(Spool("tiroir"));
            Assert.Contains(" de 10.00 ", Assert.Single(Spool("bon")));
            Assert.Contains("CHAUSSURES", Assert.Single(Spool("defectueux")));
            Assert.Single(Spool("bande"));

            //Un bon marqué TYPE_EDITION ne s'imprime pas à la réédition de la vente
            _Contexte.SQLReader("UPDATE bon SET flag = 1 WHERE no_ligvte = " + debit.GetLigVteNoLigVte() + " RETURNING no_bon", data => { });
            Vider();
            // Positional arguments of the private FinImpressionTicket, with this sale's debit in
            // the first two places. The reprint is then checked to print the band but no voucher.
            object[] arguments = { debit, debit, true, null, "", false };
            typeof(OVentesNF525).GetMethod("FinImpressionTicket", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_OVentes, arguments);
            Assert.Empty(Spool("bon"));
            Assert.Single(Spool("bande"));
        }

        [Fact]
        public void CartePrepayeeInterne()
        {
            _Caisse.AjouteArticle("CARTE", 1, false);
            _Caisse.AjouteReglement("cb", 50m, null);
            _Caisse.Valider(false, "", false);
            // The card label reads "Carte <number>", so the second word is the card number. Its
            // balance must equal the 50.00 paid.
            long carte = Convert.ToInt64(Assert.Single(Spool("eltron")).Trim().Split(' ')[1]);
            Assert.Equal(50m, MetierCPCarte.LoadFromCPCarte(_Contexte, carte).GetCPCarteSolde());
        }

        [Fact]
        public void BonsReprisEnvoyesASiliconSalad()
        {
            // Edits the raw parameter values directly. The finally block puts both back, since the
            // parameters are shared by later tests.
            var valeurs = ((ParamsValues)Parametre.CurrentUser.Params).Valeurs;
            string serveur = valeurs["ParamsSiliconSaladAdresseServeur"];
            valeurs["ParamsSiliconSaladUse"] = "true";
            try
            {
                _Caisse.AjouteArticle("TSHIRT", 1, false);
                _Caisse.AjouteReglement("bon", 15m, "B123");
                _Caisse.Valider(false, "", false);
                // A voucher payment with code B123 must send that code in the call.
                Assert.Contains("B123", Assert.Single(Spool("siliconsalad")));

                // An empty server address makes the call throw. The test checks that this is only
                // logged as a warning and that the band is still printed, giving 2 bands for 2
                // sales.
                valeurs["ParamsSiliconSaladAdresseServeur"] = "";
                VenteSimple(1);
                Assert.Contains("WARNING erreur Silicon Salad", Lire("Journal"));
                Assert.Equal(2, Spool("bande").Length);
            }
            finally
            {
                valeurs["ParamsSiliconSaladUse"] = "false";
                valeurs["ParamsSiliconSaladAdresseServeur"] = serveur;
            }
        }

        [Fact]
        public void VenteExterieureNImprimeRien()
        {
            VenteSimple(1, Exterieure: true);
            // The folder does not exist, so no port wrote anything.
            Assert.False(Directory.Exists(Parametre.Chemin("Spool")));
            Assert.Contains("car la vente est extérieure", Lire("Journal"));
        }
    }
}
