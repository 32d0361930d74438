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
        private readonly ContexteMetier _Contexte = new ContexteMetier();
        private readonly FenetreVente _Fenetre = new FenetreVente();
        private readonly OVentesNF525 _OVentes;
        private readonly IOVentesNF525 _Caisse;

        public CaisseTests()
        {
            foreach (string dossier in new[] { "Spool", "Mail" })
                if (Directory.Exists(Parametre.Chemin(dossier)))
                    Directory.Delete(Parametre.Chemin(dossier), true);
            File.Delete(Parametre.Chemin("Journal"));
            File.Delete(Parametre.Chemin("Afficheur"));
            ParamIDirect.OptionIDirect.EditeTicketCP_Carte = false;
            _OVentes = new OVentesNF525(_Fenetre, _Contexte, MetierJourneeVente.LoadFromMagasin(_Contexte, 1, DateTime.Today));
            _Caisse = _Fenetre.Ventes;
        }

        public void Dispose()
        {
            _Fenetre.Dispose();
            _Contexte.Dispose();
        }

        private static string[] Spool(string Port)
        {
            string dossier = Parametre.Chemin("Spool");
            return Directory.Exists(dossier) ? Directory.GetFiles(dossier, "*-" + Port + ".txt").OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        private static string Lire(string Fichier)
        {
            return File.Exists(Parametre.Chemin(Fichier)) ? File.ReadAllText(Parametre.Chemin(Fichier)) : "";
        }

        private void VenteSimple(int Ticket, string Email = "", bool Physique = false, bool Exterieure = false)
        {
            _Fenetre.Ticket = Ticket;
            _Caisse.AjouteArticle("TSHIRT", 1, false);
            _Caisse.AjouteReglement("cb", 15m, null);
            _Caisse.Valider(Exterieure, Email, Physique);
        }

        [Fact]
        public void AfficheurClientSuitLaVente()
        {
            _Caisse.AjouteArticle("TSHIRT", 2, false);
            _Caisse.AjouteReglement("cb", 10m, null);
            Assert.Equal(new[] { "2 x T-shirt coton à 15.00 : 30.00 €", "Total du debit : 30.00 € reste 30.00", "Total du debit : 30.00 € reste 20.00" },
                Lire("Afficheur").Trim().Split('\n'));
        }

        [Fact]
        public void RenduMonnaieAfficheEtNouvelleVente()
        {
            _Caisse.AjouteArticle("TSHIRT", 1, false);
            _Caisse.AjouteReglement("es", 20m, null);
            _Caisse.Valider(false, "", false);
            Assert.EndsWith("Rendu monnaie : -5.00 € reste 0.00\n", Lire("Afficheur"));

            VenteSimple(1);
            Assert.Equal(2, Spool("ticket").Length);
            Assert.Single(Spool("ticket")[1].Split('\n'), l => l.StartsWith("TSHIRT"));
        }
    }
}
