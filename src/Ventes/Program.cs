using System;
using System.Windows.Forms;
using RepGestionBase;
using norteRo.Metier.Vente;

namespace Ventes
{
    public static class Program
    {
        //La caisse du magasin des paramètres, sur la journée de vente du jour
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            using (ContexteMetier contexte = new ContexteMetier())
            {
                FenetreVente fenetre = new FenetreVente();
                new OVentesNF525(fenetre, contexte, MetierJourneeVente.LoadFromMagasin(contexte, contexte.UserParams.GetInt32("Magasin"), DateTime.Today));
                Application.Run(fenetre);
            }
        }
    }
}
