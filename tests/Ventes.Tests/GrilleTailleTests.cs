/*
 * Exercises MetierGrilleTaille, a grid of size labels, against the database: saving and reloading
 * by number, tag or meta tag, editing labels and orders, the checks made before saving, the order
 * given to sizes, the compatibility index, and export and import. The assembly attribute below
 * turns off parallel runs for the whole test assembly, so these tests and CaisseTests, which share
 * static options and files, run one at a time. Saved grids are not removed, so lookups rely on
 * unique tags or on the grid's own number. Labels come back in lower case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using RepGestionBase;
using ralrifen_Systeme;
using norteRo.Metier.BaseSetup;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ventes.Tests
{
    public class GrilleTailleTests : IDisposable
    {
        private readonly ContexteMetier _Contexte = new ContexteMetier();

        public void Dispose()
        {
            _Contexte.Dispose();
        }

        private MetierGrilleTaille NouvelleGrille(string libelle, params string[] tailles)
        {
            // Built from the user parameters, labelled, then filled. It is not saved, so callers
            // choose whether to call Sauvegarde.
            MetierGrilleTaille grille = new MetierGrilleTaille(_Contexte.UserParams);
            grille.SetGrilleTailleLibelle(libelle);
            grille.CompleteGrille(_Contexte, tailles.ToList());
            return grille;
        }

        private static List<string> Tailles(MetierGrilleTaille grille)
        {
            // Drops empty labels, which is how a size blanked in
            // ModificationRenommeAjouteSupprimeEtReordonne disappears, and sorts by Ordre.
            return grille.GetLibTailles().Where(t => t.Libelle != "").OrderBy(t => t.Ordre).Select(t => t.Libelle).ToList();
        }

        [Fact]
        public void CreationSauvegardeEtChargement()
        {
            // The tag is unique for each run, so LoadFromTag and LoadFromTagMeta can only find
            // this grid.
            string tag = "t" + Guid.NewGuid().ToString("N");
            MetierGrilleTaille grille = NouvelleGrille("Hauts", "M", "S", "L");
            grille.SetGrilleTailleTag(tag);
            grille.SetGrilleTailleTagMeta("meta" + tag);
            grille.Sauvegarde(_Contexte, false);
            Assert.False(grille.IsCreation());

            foreach (MetierGrilleTaille relue in new[] { MetierGrilleTaille.LoadFromGrilleTaille(_Contexte, grille.GetGrilleTailleNoGrilleTaille()),
                MetierGrilleTaille.LoadFromTag(_Contexte, tag), MetierGrilleTaille.LoadFromTagMeta(_Contexte, "meta" + tag) })
            {
                Assert.Equal("hauts", relue.GetGrilleTailleLibelle());
                // Each of the three loaders must give the same grid. "M", "S", "L" come back as s,
                // m, l: in lower case and in size order, not input order.
                Assert.Equal(new[] { "s", "m", "l" }, Tailles(relue));
            }
            // An unknown tag gives null.
            Assert.Null(MetierGrilleTaille.LoadFromTag(_Contexte, "absent" + tag));
        }

        [Fact]
        public void ModificationRenommeAjouteSupprimeEtReordonne()
        {
            MetierGrilleTaille grille = NouvelleGrille("Bas", "s", "m", "l");
            grille.Sauvegarde(_Contexte, false);
            grille = MetierGrilleTaille.LoadFromGrilleTaille(_Contexte, grille.GetGrilleTailleNoGrilleTaille());
            var tailles = grille.GetLibTaillesExiste().OrderBy(t => t.Ordre).ToList();

            grille.SetGrilleTailleLibelle("Pantalons");
            // Starting from s, m, l: s is blanked, l moves to order 1, m to 3, and XL is added at
            // 2. Tailles then gives l, xl, m.
            grille.SetLibTailleLibelle(tailles[0].MagicRef, "");
            grille.SetLibTailleOrdre(tailles[2].MagicRef, 1);
            grille.SetLibTailleOrdre(tailles[1].MagicRef, 3);
            grille.AddLibTaille("XL", 2);
            grille.Sauvegarde(_Contexte, false);

            MetierGrilleTaille relue = MetierGrilleTaille.LoadFromGrilleTaille(_Contexte, grille.GetGrilleTailleNoGrilleTaille());
            Assert.Equal("pantalons", relue.GetGrilleTailleLibelle());
            Assert.Equal(new[] { "l", "xl", "m" }, Tailles(relue));
        }

        [Fact]
        public void ControlesAvantSauvegarde()
        {
            // The saves are refused for an empty label, for a grid with no size and for a
            // protected grid. Each error message must contain the asserted code.
            Assert.Contains("1", Assert.Throws<UEG_Exception>(() => NouvelleGrille("", "s").Sauvegarde(_Contexte, false)).Message);
            Assert.Contains("6", Assert.Throws<UEG_Exception>(() => NouvelleGrille("vide").Sauvegarde(_Contexte, false)).Message);
            MetierGrilleTaille protegee = NouvelleGrille("protégée", "s");
            protegee.SetGrilleTailleProtected(true);
            Assert.Contains("7", Assert.Throws<UEG_Exception>(() => protegee.Sauvegarde(_Contexte, false)).Message);
            // A refused save leaves the grid unsaved.
            Assert.True(protegee.IsCreation());

            int max = _Contexte.UserParams.LocalComportement.NombreMaxTaille;
            MetierGrilleTaille grille = NouvelleGrille("ordres", "s");
            // Valid orders run from 1 to NombreMaxTaille, so 0 and max + 1 are refused.
            Assert.Throws<UEG_Exception>(() => grille.AddLibTaille("m", 0));
            Assert.Throws<UEG_Exception>(() => grille.AddLibTaille("m", max + 1));
            var trop = Enumerable.Range(1, max + 1).Select(i => i.ToString()).ToList();
            // max + 1 sizes are refused by CompleteGrille itself, inside NouvelleGrille, before
            // any save.
            Assert.Equal("Débordement de taille", Assert.Throws<UEG_Exception>(() => NouvelleGrille("trop", trop.ToArray())).Message);
        }

        [Fact]
        public void OrdreNaturelDesTailles()
        {
            // Letter sizes follow garment order (s < m < xl < xxl), not alphabetical order.
            Assert.Equal(new[] { "s", "m", "xl", "xxl" }, Tailles(NouvelleGrille("lettres", "xl", "s", "xxl", "m")));
            // Numbers sort by value: 2 < 10 < 38, where text order would give 10, 2, 38.
            Assert.Equal(new[] { "2", "10", "38" }, Tailles(NouvelleGrille("nombres", "38", "10", "2")));
            // Months come before years, so 18 mois comes before 2 ans.
            Assert.Equal(new[] { "6 mois", "18 mois", "2 ans", "4 ans" }, Tailles(NouvelleGrille("enfants", "4 ans", "2 ans", "18 mois", "6 mois")));
        }

        [Fact]
        public void IndiceDeCompatibilite()
        {
            MetierGrilleTaille grille = NouvelleGrille("compatibilité", "s", "m", "l", "xl");
            grille.Sauvegarde(_Contexte, false);
            grille = MetierGrilleTaille.LoadFromGrilleTaille(_Contexte, grille.GetGrilleTailleNoGrilleTaille());

            // Every given size is in the grid, in any order, and the index is 1.
            Assert.Equal(1m, grille.IndiceCompatibilite(_Contexte, new List<string> { "l", "s", "m" }, false));
            Assert.Equal(-1000m, grille.IndiceCompatibilite(_Contexte, new List<string>(), false));
            Assert.Equal(-1000m, grille.IndiceCompatibilite(_Contexte, new List<string> { "38", "40" }, false));
            // An empty list, unknown sizes, or a single size missing from the grid (xxxl) each
            // give -1000.
            Assert.Equal(-1000m, grille.IndiceCompatibilite(_Contexte, new List<string> { "s", "m", "xxxl" }, false));
        }

        [Fact]
        public void ExportEtImportation()
        {
            // Starts 2 s back so the grid saved just after is counted as changed since depuis.
            DateTime depuis = DateTime.UtcNow.AddSeconds(-2);
            MetierGrilleTaille grille = NouvelleGrille("Export", "s", "m");
            grille.Sauvegarde(_Contexte, false);

            var export = MetierGrilleTaille.GrilleTaille.Load(_Contexte, depuis);
            var exportee = export.Single(g => g.NoGrilleTaille == grille.GetGrilleTailleNoGrilleTaille());
            Assert.Equal(new[] { "s", "m" }, exportee.Tailles.Select(t => t.Libelle));
            Assert.Null(exportee.GroupeClassification);
            // A start date 5 minutes ahead excludes the grid.
            Assert.DoesNotContain(MetierGrilleTaille.GrilleTaille.Load(_Contexte, DateTime.UtcNow.AddMinutes(5)), g => g.NoGrilleTaille == exportee.NoGrilleTaille);

            var etat = new MetaCentral.EtatServeur { ServeurLicenceID = Guid.NewGuid().ToString("N") };
            etat.MetaComportement.Prefix = "C-";
            // The meta tag of the imported copy is derived from the exported number and the
            // licence id. It is used below to find that copy.
            string tag = MetaCentral.GetTag(exportee.NoGrilleTaille, etat.ServeurLicenceID);
            Assert.False(MetierGrilleTaille.GrilleTaille.Importation(_Contexte, new List<MetierGrilleTaille.GrilleTaille> { exportee }, etat));
            MetierGrilleTaille importee = MetierGrilleTaille.LoadFromTagMeta(_Contexte, tag);
            Assert.True(importee.GetGrilleTailleProtected());
            // The imported copy is protected, and its label takes the "C-" prefix and is stored in
            // lower case.
            Assert.Equal("c-export", importee.GetGrilleTailleLibelle());

            exportee.Tailles[1].Libelle = "l";
            Assert.False(MetierGrilleTaille.GrilleTaille.Importation(_Contexte, new List<MetierGrilleTaille.GrilleTaille> { exportee }, etat));
            MetierGrilleTaille miseAJour = MetierGrilleTaille.LoadFromTagMeta(_Contexte, tag);
            // Importing again with a changed size updates the same grid, with the same number,
            // instead of creating a second one.
            Assert.Equal(importee.GetGrilleTailleNoGrilleTaille(), miseAJour.GetGrilleTailleNoGrilleTaille());
            Assert.Equal(new[] { "s", "l" }, Tailles(miseAJour));
        }
    }
}
