// Stand-in : les périphériques de la caisse (imprimante ticket, imprimante chèque, tiroir-caisse,
// imprimante de cartes Eltron, bande de contrôle, afficheur client). Au lieu d'imprimer, chaque port
// écrit ce qu'il imprimerait dans le dossier "Spool" des paramètres (l'afficheur dans le fichier "Afficheur").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RepGestionBase;
using RepGestionBase.Utilitaire;
using norteRo.Metier.Vente;

namespace ImpressionDirect
{
    public class OptionCheque
    {
        public DateTime Date;
        public decimal Montant;
        public string OrdreCheque;
        public string Ville;
    }

    public static class ParamIDirect
    {
        public static readonly TOptionIDirect OptionIDirect = new TOptionIDirect();
    }

    public class TOptionIDirect
    {
        public readonly TPortTicket PortTicket = new TPortTicket();
        public readonly TPortCheque PortCheque = new TPortCheque();
        public readonly TPortTiroir PortTiroir = new TPortTiroir();
        public readonly TPortEltronCarte PortEltronCarte = new TPortEltronCarte();
        public readonly TPortBand PortBand = new TPortBand();
        public bool EltronCarte = Parametre.CurrentUser.Params.GetBool("EltronCarte");
        public bool EditeTicketCP_Carte = Parametre.CurrentUser.Params.GetBool("EditeTicketCP_Carte");
    }

    internal static class Spool
    {
        private static int _Numero;

        public static void Ecrire(string Port, IEnumerable<string> Lignes)
        {
            string dossier = Parametre.Chemin("Spool");
            Directory.CreateDirectory(dossier);
            File.WriteAllLines(Path.Combine(dossier, String.Format("{0:yyyyMMddHHmmssfff}-{1:D4}-{2}.txt", DateTime.Now, Interlocked.Increment(ref _Numero), Port)), Lignes);
        }

        public static IEnumerable<string> Entete(MetierDebit Debit, string Titre, string Email, bool ForcePhysique)
        {
            yield return String.Format("{0} {1}", Titre, Signature.FormatNF525DocumentNoInterne(Debit.GetLigVteNoLigVte().Value));
            yield return String.Format("{0} - {1} - {2:d}", Debit.MetierJourneeVente.GetNomMagasin(), Debit.MetierJourneeVente.GetVilleMagasin(), Debit.MetierJourneeVente.GetEntVteDateVte());
            yield return FormatString.IsMail(Email) && !ForcePhysique ? "Envoyé à " + Email : "Imprimé";
        }

        public static IEnumerable<string> Lignes(MetierDebit Debit)
        {
            foreach (MetierDebit.DetVte detvte in Debit.GetDetVtes())
                yield return String.Format("{0} {1} x {2} {3:0.00}", detvte.Code, detvte.QT_Vte, detvte.Libelle, detvte.PVTSaisie);
            yield return String.Format("Total {0:0.00}", Debit.GetTotalDetail());
            foreach (MetierDebit.ModReg modreg in Debit.GetModRegs(true))
                yield return String.Format("{0} {1:0.00}", modreg.Libelle, modreg.Rg);
        }
    }

    public class TPortTicket
    {
        public bool IsParametrage = Parametre.CurrentUser.Params.GetString("PortTicket") != "";

        public void PrintTicket(ContexteMetier c, MetierDebit Debit, bool Duplicata, string Motif, string Email, bool ForcePhysique)
        {
            Spool.Ecrire("ticket", Spool.Entete(Debit, Duplicata ? "Ticket duplicata" : "Ticket", Email, ForcePhysique).Concat(new[] { Motif }).Concat(Spool.Lignes(Debit)));
        }

        public void TicketService(ContexteMetier c, MetierTicketService TicketService, string Email, MetierDebit Debit, string[] Message, DateTime? DatePrevisionnel, int Copie, long? NoSuivi, bool ForcePhysique)
        {
            Spool.Ecrire("service", Spool.Entete(Debit, "Ticket de service", Email, ForcePhysique).Concat(new[]
            {
                String.Format("Service {0} copie {1} suivi {2}", TicketService.GetTicketServiceNoTSParams(), Copie, NoSuivi),
                String.Format("Prévu le {0:d}", DatePrevisionnel)
            }).Concat(Message ?? new string[0]));
        }

        public void PrintBonCD(ContexteMetier c, MetierDebit.ModReg ModReg)
        {
            Spool.Ecrire("boncd", new[] { "Bon de règlement différé", String.Format("{0} {1:0.00}", ModReg.Libelle, ModReg.Rg) });
        }

        public void MessageDefectueur(ContexteMetier c, string Libelle, string Code)
        {
            Spool.Ecrire("defectueux", new[] { "Article vendu défectueux, ni repris ni échangé", Code + " " + Libelle });
        }

        public void TicketCartePrePayer(ContexteMetier c, MetierCPCarte Carte, string Email, MetierDebit Debit, bool ForcePhysique)
        {
            Spool.Ecrire("cartecp", Spool.Entete(Debit, "Carte prépayée", Email, ForcePhysique)
                .Concat(new[] { String.Format("Carte {0} solde {1:0.00}", Carte.GetCPCarteNoCPCarte(), Carte.GetCPCarteSolde()) }));
        }
    }

    public class TPortCheque
    {
        public bool IsParametrage = Parametre.CurrentUser.Params.GetString("PortCheque") != "";

        public void PrintCheque(ContexteMetier c, OptionCheque Cheque)
        {
            Spool.Ecrire("cheque", new[] { String.Format("{0:0.00} à l'ordre de {1}", Cheque.Montant, Cheque.OrdreCheque), String.Format("À {0} le {1:d}", Cheque.Ville, Cheque.Date) });
        }
    }

    public class TPortTiroir
    {
        public void OpenTiroir(ContexteMetier c)
        {
            Spool.Ecrire("tiroir", new[] { "Ouverture du tiroir" });
        }
    }

    public class TPortEltronCarte
    {
        public void PrintEtiquetteCarteInterne(ContexteMetier c, string NoCarte)
        {
            Spool.Ecrire("eltron", new[] { "Carte " + NoCarte });
        }
    }

    public class TPortBand
    {
        public void PrintBandeCaisse(ContexteMetier c, MetierDebit Debit)
        {
            Spool.Ecrire("bande", Spool.Entete(Debit, "Vente", "", true).Concat(Spool.Lignes(Debit)));
        }
    }
}

namespace ImpressionDirect.Afficheur
{
    public class DonneeVente
    {
        public bool Total;
        public string Symbole;
        public decimal Prix;
        public decimal PrixTotal;
        public decimal RestTotal;
        public int Qte;
        public string Text;
    }

    public class GestionAfficheur
    {
        public static readonly GestionAfficheur AfficheurEnCours = new GestionAfficheur();
        public bool ModeVente;
        public readonly FileAfficheur QueueVente = new FileAfficheur();
    }

    public class FileAfficheur
    {
        public void Enqueue(DonneeVente Donnee)
        {
            File.AppendAllText(Parametre.Chemin("Afficheur"), (Donnee.Total
                ? String.Format("{0} : {1:0.00} {2} reste {3:0.00}", Donnee.Text, Donnee.PrixTotal, Donnee.Symbole, Donnee.RestTotal)
                : String.Format("{0} à {1:0.00} : {2:0.00} {3}", Donnee.Text, Donnee.Prix, Donnee.PrixTotal, Donnee.Symbole)) + "\n");
        }
    }
}

namespace GestionVte.Bons
{
    public static class ListeBon
    {
        public static void PrintBon(ContexteMetier c, MetierBon Bon, string NoMagasin, string Email, MetierDebit Debit, bool ForcePhysique)
        {
            ImpressionDirect.Spool.Ecrire("bon", ImpressionDirect.Spool.Entete(Debit, "Bon d'achat", Email, ForcePhysique)
                .Concat(new[] { String.Format("Bon {0} de {1:0.00} magasin {2}", Bon.GetBonCode(), Bon.GetBonMontant(), NoMagasin) }));
        }
    }
}

namespace Port
{
    //Corps des messages : les balises {{...}} du modèle sont remplacées à l'envoi
    public static class TOptionPort
    {
        public static void BalisePDF(ContexteMetier c, MetierDebit Debit, UMessage Message, decimal Montant, bool Relance, DateTime? Date, string Numero, string Reference, string Commentaire, string Type, string Modele)
        {
            Message.Balises["{{mag}}"] = Debit.MetierJourneeVente.GetNomMagasin();
            Message.Balises["{{montant}}"] = Montant.ToString("c", Debit.MetierJourneeVente.GetNumberFormatInfo());
            Message.Balises["{{date}}"] = String.Format("{0:d}", Date);
            Message.Balises["{{numero}}"] = Numero;
            Message.Balises["{{type}}"] = Type;
            Message.Corps = Modele;
        }

        public static string ParametreHTML(string Fichier, string Parametre)
        {
            return String.IsNullOrEmpty(Parametre) && File.Exists(Fichier) ? File.ReadAllText(Fichier) : Parametre;
        }
    }
}
