/*
 * Runs a size grid through its cycle against the database. It builds a grid from the
 * comma-separated sizes in the first argument, saves it, reads it back by its number, and prints
 * its sizes by order. It then prints the compatibility index of the second argument's sizes.
 * Finally it exports the grids given by GrilleTaille.Load, imports them through a server state,
 * and prints each imported grid found by its tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RepGestionBase;
using ralrifen_Systeme;
using norteRo.Metier.BaseSetup;

namespace Exemples
{
    //mono GrilleTaille.exe "xl,s,xxl,m" "s,m,l"
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Taken one second before anything is saved, this time is the one passed to
            // GrilleTaille.Load below.
            DateTime depuis = DateTime.UtcNow.AddSeconds(-1);
            using (ContexteMetier contexte = new ContexteMetier())
            {
                MetierGrilleTaille grille = new MetierGrilleTaille(contexte.UserParams);
                // The label carries the local time, so a run at 14:03:07 names the grid "Exemple
                // 140307".
                grille.SetGrilleTailleLibelle("Exemple " + DateTime.Now.ToString("HHmmss"));
                grille.CompleteGrille(contexte, args[0].Split(',').ToList());
                grille.Sauvegarde(contexte, false);

                grille = MetierGrilleTaille.LoadFromGrilleTaille(contexte, grille.GetGrilleTailleNoGrilleTaille());
                Console.WriteLine("Grille {0} : {1}", grille.GetGrilleTailleNoGrilleTaille(),
                    String.Join(" ", grille.GetLibTaillesExiste().OrderBy(t => t.Ordre).Select(t => t.Libelle)));
                Console.WriteLine("Indice de compatibilité de {0} : {1}", args[1], grille.IndiceCompatibilite(contexte, args[1].Split(',').ToList(), false));

                List<MetierGrilleTaille.GrilleTaille> export = MetierGrilleTaille.GrilleTaille.Load(contexte, depuis);
                MetaCentral.EtatServeur etat = new MetaCentral.EtatServeur { ServeurLicenceID = "exemple" };
                etat.MetaComportement.Prefix = "central ";
                bool erreur = MetierGrilleTaille.GrilleTaille.Importation(contexte, export, etat);
                Console.WriteLine("{0} grille(s) exportée(s), importation {1}", export.Count, erreur ? "en erreur" : "réussie");
                foreach (MetierGrilleTaille.GrilleTaille exportee in export)
                {
                    MetierGrilleTaille importee = MetierGrilleTaille.LoadFromTagMeta(contexte, MetaCentral.GetTag(exportee.NoGrilleTaille, etat.ServeurLicenceID));
                    Console.WriteLine("Importée : {0} ({1}) : {2}", importee.GetGrilleTailleLibelle(), importee.GetGrilleTailleTagMeta(),
                        String.Join(" ", importee.GetLibTaillesExiste().OrderBy(t => t.Ordre).Select(t => t.Libelle)));
                }
            }
        }
    }
}
