/*
 * Finds or creates the invoice of a saved sale and builds printable invoice reports.
 * CreateOrFacture looks the invoice up by no_ligvte. Only when none exists and Creation is true
 * does it sum the sale's line totals, save a new row and reload it through the same lookup.
 * GetFacturesReports runs a header query and a line query per invoice number and joins them into
 * one CustomReport each, in the order given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CustomReports;
using LoadResources;
using RepGestionBase;

namespace norteRo.Metier.Vente
{
    //Facture d'une vente
    public class MetierFacture : MetierTable
    {
        protected override string NomTable
        {
            get { return "facture"; }
        }

        public decimal MontantNet
        {
            get { return (decimal)_Table["montantnet"]; }
        }

        public long GetFactureNoFacture()
        {
            return (long)_Table["no_facture"];
        }

        public string GetFactureNumero()
        {
            return (string)_Table["numero"];
        }

        public DateTime? GetFactureDateExigibilite()
        {
            return (DateTime?)_Table["dateexigibilite"];
        }

        //La facture de la vente, créée si besoin quand Creation est vrai
        public static MetierFacture CreateOrFacture(ContexteMetier ContexteMetier, string NoLigVte, bool Creation, DateTime? DateExigibilite)
        {
            // A non-numeric NoLigVte throws here, before any query runs.
            long noligvte = Convert.ToInt64(NoLigVte);
            string where = "facture.no_ligvte = " + noligvte;
            MetierFacture facture = LoadFrom<MetierFacture>(ContexteMetier, where);
            // An existing invoice is returned whatever Creation says. With no invoice and Creation
            // false, the result is null.
            if (facture != null || !Creation)
                return facture;

            decimal? montant = null;
            ContexteMetier.SQLReader("SELECT sum(pvtsaisie) FROM detvte WHERE no_ligvte = " + noligvte,
                data => montant = data.DataReader.IsDBNull(0) ? (decimal?)null : data.DataReader.GetDecimal(0));
            // SUM over no detvte rows yields NULL, so a sale without articles is refused instead
            // of getting a zero invoice.
            if (montant == null)
                throw new UEG_Exception(16777378, LoadPack.Translate("Impossible de générer une facture pour une vente sans article !"));

            facture = new MetierFacture();
            facture._Table["no_ligvte"] = noligvte;
            facture._Table["montantnet"] = montant.Value;
            facture._Table["dateexigibilite"] = DateExigibilite;
            facture.Sauvegarde(ContexteMetier, false);
            return LoadFrom<MetierFacture>(ContexteMetier, where);
        }

        //Une édition par facture : magasin, client, lignes, total et échéance
        public static CustomReport[] GetFacturesReports(ContexteMetier ContexteMetier, string[] NoFactures, ref bool ModeEcole, string Motif, object Options)
        {
            // OR-ed into the caller's flag through ref: once true it stays true, and
            // ContexteMetier.ModeEcoleCaisse can also turn it on.
            ModeEcole |= ContexteMetier.ModeEcoleCaisse;
            List<CustomReport> reports = new List<CustomReport>();
            foreach (string nofacture in NoFactures)
            {
                List<string> lignes = new List<string>();
                List<string> pied = new List<string>();
                // The header holds the store name and town, invoice number and date, the member
                // name (empty when the sale has no card) and the given Motif. The footer holds the
                // net total and, when set, the due date. An invoice number that matches nothing
                // adds no header or lines, so its report is empty.
                ContexteMetier.SQLReader(String.Format(@"SELECT m.nom, m.ville, f.numero, f.datefacture, coalesce(c.nom, ''), f.montantnet, f.dateexigibilite
FROM facture f JOIN ligvte l USING (no_ligvte) JOIN entvte e USING (no_entvte) JOIN magasin m USING (no_magasin)
LEFT JOIN carteclient c USING (no_carteclient) WHERE f.no_facture = {0}", Convert.ToInt64(nofacture)), data =>
                {
                    var r = data.DataReader;
                    lignes.Add(r.GetString(0) + " - " + r.GetString(1));
                    lignes.Add(LoadPack.StringFormat("Facture {0} du {1:d}", r.GetString(2), r.GetDateTime(3)));
                    lignes.Add(LoadPack.StringFormat("Client : {0}", r.GetString(4)));
                    lignes.Add(Motif);
                    pied.Add(LoadPack.StringFormat("Total net : {0:0.00}", r.GetDecimal(5)));
                    if (!r.IsDBNull(6))
                        pied.Add(LoadPack.StringFormat("Exigible le {0:d}", r.GetDateTime(6)));
                });
                // Article lines follow in no_detvte order, such as "2 x label 13.50", and the
                // footer is appended after them.
                ContexteMetier.SQLReader(String.Format(@"SELECT d.qt_vte, d.libelle, d.pvtsaisie FROM facture f JOIN detvte d USING (no_ligvte)
WHERE f.no_facture = {0} ORDER BY d.no_detvte", Convert.ToInt64(nofacture)), data =>
                    lignes.Add(String.Format("{0} x {1} {2:0.00}", data.DataReader.GetInt32(0), data.DataReader.GetString(1), data.DataReader.GetDecimal(2))));
                lignes.AddRange(pied);
                reports.Add(new CustomReport(lignes));
            }
            return reports.ToArray();
        }
    }
}
