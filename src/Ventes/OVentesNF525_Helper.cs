/*
 * Finishes a sale on the till by printing or sending its documents and by feeding the customer
 * display. FinImpressionTicket runs in stages. First it handles service tickets. Then, unless the
 * sale is exterior, it handles cheque and deferred-payment prints, the ticket, vouchers, the cash
 * tape, prepaid-card tickets and the member invoice. Last it resets the current debit. Most print
 * work is handed to LienSGBDM.SGBDM.Action callbacks, and the caller waits up to 60 seconds on an
 * AutoResetEvent for each. _AddAfficheur queues one sale line for the display and then calls
 * _AddAfficheurTotal. _AddAfficheurTotal keeps the last total it queued in the debit's
 * "DonneeVente" local variable so an unchanged total is not queued twice.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;

using System.Windows.Forms;
using System.Data;

using RepGestionBase;
using RepGestionBase.Utilitaire;
using RepGestionBase.Match;
using RepGestionBase.ObjetsMetiers;
using RepGestionBase.ObjetsMetiers.Articles;
using RepGestionBase.ObjetsMetiers.Cartes;
using RepGestionBase.ObjetsMetiers.Divers;
using RepGestionBase.ObjetsMetiers.Mouvements;
using RepGestionBase.Listes;
using RepGestionBase.Repertoire;
using RepGestionBase.IConstructor;
using RepGestionBase.AccessData;
using RepGestionBase.AccessData.SqlServer;
using RepGestionBase.AccessData.SqlServer.RetailManager;
using RepGestionBase.Mockups;
using RepGestionBase.Services;

using logger;

using LienSGBDM;
using AvForm;
using Templates;
using TemplateRecord;
using TemplateRecord.RecordLink;
using TemplateRecord.RecordList;
using TemplateRecord.RecordControl;
using TemplateRecord.RecordMetier;
using TemplateRecord.RecordObjet;
using AvSaisie.Lieur;
using AvSaisie.Generateur;
using AvSaisie.RecordMetier;
using AvTextBox;
using Browse;
using AvControl;
using AvControl.ListeProprieteFilter;
using AvControl.ListeProprieteOptions;
using TemplateObjet.API;
using CustomReports;
using LectureCodeBarres;
using VegaControl.VegaControl;

using VegaCalculMonnaie;

using Listes;

using piu_ClientApi;
using piu_ClientApi.ExternalApi;
using piu_ClientApi.Impressions;
using piu_PortBase;
using piu_PortBase.Divers;
using piu_Systeme.IMail;

using piu_ChangePrices;
using piu_ChangePrices.Fenetres;

using piu_EditionsSpecFD.Fenetres;

using norteRo;
using norteRo.Metier;
using norteRo.Metier.Client;
using norteRo.Metier.Nomenclature;
using norteRo.Metier.Prestations;
using norteRo.Metier.Mouvement;
using norteRo.Metier.Photos;
using norteRo.Metier.Reservations;
using norteRo.Metier.Sav;
using norteRo.Metier.Speciaux;
using norteRo.Metier.Vente;
using norteRo.Metier.ZCommunes;

using piu_Ventes;
using piu_Ventes.Fenetres;
using piu_Ventes.Caisses;

using TemplateObjet.DAL;

using TemplateMetier.Base;
using TemplateMetier.Base.LigneEDI;

using Vega.Garant.AccessData;
using Vega.Garant.AccessData.Connexion;
using Vega.Garant.AccessData.Connexion.InterfaceApi;

using Vega.Garant.Facade;
using Vega.Garant.Facade.AbonnementVal;
using Vega.Garant.Facade.ApiGarant.Entity.Modele;
using Vega.Garant.Facade.ArticleGStock;
using Vega.Garant.Facade.Document;
using Vega.Garant.Facade.EchangeEDI;
using Vega.Garant.Facade.EntVenteVal;
using Vega.Garant.Facade.Fonctions;
using Vega.Garant.Facade.Init;
using Vega.Garant.Facade.InterfaceController;
using Vega.Garant.Facade.InterfacesDal;
using Vega.Garant.Facade.LgReglVal;
using Vega.Garant.Facade.LgVenteVal;
using Vega.Garant.Facade.MouvementVal;
using Vega.Garant.Facade.Referencement;
using Vega.Garant.Facade.Referentiels;
using Vega.Garant.Facade.Sav;

using Vega.Garant.Objets;
using Vega.Garant.Objets.Entity.Modele;
using Vega.Garant.Referentiels.PosteCaisse;

using ImpressionDirect;
using ImpressionDirect.Afficheur;

using Port;

using Table.dba;

using MetierSec;
using Table.sec;

using Impression;

using System.Threading;

namespace Ventes
{
	public partial class OVentesNF525 : IOVentesNF525
	{
        /// <summary>
        /// Prints every document tied to a finished debit, then starts a new debit. metierdebit
        /// drives the services, payments and ticket; metierdebitold is read only for internal
        /// prepaid-card lines and defective-item messages. url is not read or written here.
        /// </summary>
        private void FinImpressionTicket(MetierDebit metierdebit, MetierDebit metierdebitold, bool isclone, ref string url, string email, bool forcePhysique)
        {
            try
            {
                // Local lock object, so it only serializes the print callbacks started within this
                // one call. Each callback takes it around its printer calls so that two callbacks
                // never write to the ports at once.
                object _MutexEdition = new object();

                // Ticket mode copied from the sale window. 1, 3 and 4 always print the ticket, 2
                // prints it only for non-members, and 0 prints nothing. A member sale in mode 2
                // gets an invoice instead, further down. The local copy is set to 0 for exterior
                // sales.
                long Ticket = _FenetreVente.Ticket;
                // Filled from metierdebitold's internal prepaid-card lines. Read later both for
                // Eltron card labels and for the optional prepaid-card ticket.
                List<long> listCpCarte = new List<long>();

                foreach (MetierDebit.DetVte detvte in metierdebit.GetDetVtes())
                {
                    if (detvte.IsService())
                    {
                        MetierTicketService metierticketservice = detvte.GetMetierTicketService();
                        // One pass per unit sold, so a line with quantity 3 opens the dialog three
                        // times. A quantity below 1 gives no pass, which also keeps the division
                        // by QT_Vte further down from seeing zero.
                        for (Int32 i = 0; i < detvte.QT_Vte; i++)
                        {
                            // Untracked services get a plain print dialog. Tracked services (Suivi
                            // true) open the tracking window instead, and that path does not check
                            // isclone or the exterior flag.
                            if (metierticketservice.InfoService.Suivi == false)
                            {
                                // Clones and exterior sales skip the untracked-service print
                                // entirely.
                                if (!isclone && !metierdebit.GetLigVteExterieur())
                                {
                                    GestionVteBis.TicketService.ImpressionService Window = new GestionVteBis.TicketService.ImpressionService();
                                    Window.Init(metierticketservice);

                                    // Modal over the sale form, so the values read below are final
                                    // once it returns.
                                    Window.ShowDialog(_FenetreVente.GetForm());

                                    if (Window.DialogResult == DialogResult.OK)
                                    {
                                        // Dialog values are copied into locals before the callback
                                        // so the callback does not read the dialog's properties.
                                        // Window.GetDuplicata is still read inside the callback.
                                        string[] MessageB = Window.Message;
                                        DateTime? ValeurDatePrevisionnel = Window.DatePrevisionnel;
                                        Int32 NombreDeCopy = Window.NombreDeCopy;
                                        AutoResetEvent[] autoEvents = new AutoResetEvent[1];
                                        autoEvents[0] = new AutoResetEvent(false);
                                        // Set is called as soon as the callback holds the lock,
                                        // before the copies print. The wait below therefore only
                                        // waits for the callback to start, or for 60 seconds if it
                                        // never signals.
                                        LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                                            c =>
                                            {
                                                lock (_MutexEdition)
                                                {
                                                    autoEvents[0].Set();
                                                    // Copies are numbered 1..NombreDeCopy, and the
                                                    // number is passed on to TicketService. A requested
                                                    // duplicate is printed once more with copy number 2.
                                                    for (int j = 1; j <= NombreDeCopy; j++)
                                                        ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.TicketService(c, metierticketservice, email, metierdebit, MessageB, ValeurDatePrevisionnel, j, null, forcePhysique);
                                                    if (Window.GetDuplicata())
                                                        ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.TicketService(c, metierticketservice, email, metierdebit, MessageB, ValeurDatePrevisionnel, 2, null, forcePhysique);
                                                }
                                            }, null, null);
                                        // The return value is ignored, so after 60 seconds the
                                        // loop goes on whether or not the callback has signalled.
                                        WaitHandle.WaitAll(autoEvents, 60000, true);
                                    }
                                }
                            }
                            else
                            {
                                GestionVteBis.TicketService.ModifGestionService Window = new GestionVteBis.TicketService.ModifGestionService();
                                AvForm.VForm fenetre = Window.CreateRecordWindow(_FenetreVente.GetForm());
                                fenetre.Owner = _FenetreVente.GetForm();
                                long? noclient = null;
                                if (metierdebit.IsMembre())
                                    noclient = metierdebit.MetierCarteClient.GetCarteClientNoMembre();
                                // Browse context: the service parameter number, the shop number,
                                // the member number (null for non-members) and the unit price
                                // ×1000 truncated, then the sale line number. Example: PVTSaisie
                                // 25.50 with quantity 2 gives 12.75 × 1000 = 12750.
                                Window.SetBrowseContext(new long?[] { metierticketservice.GetTicketServiceNoTSParams(), _MetierJourneeVente.GetEntVteNoMagasin(), noclient,
									Convert.ToInt64(Math.Truncate(detvte.PVTSaisie / detvte.QT_Vte * 1000)), detvte.GetNoDetVte() });
                                Window.Init(metierticketservice);

                                Window.SetAgainFlag(false);
                                // The handler runs when the parent form is reactivated after the
                                // tracking window closes. It prints only on OK, using the copy
                                // count from the service info rather than from the window, and
                                // passes the tracking notes and tracking numbers of the saved
                                // MetierSuiviService.
                                fenetre.ApresParentReactive += (sender, e) =>
                                {
                                    if (fenetre.DialogResult == DialogResult.OK)
                                    {
                                        MetierSuiviService metiersuiviservice = (MetierSuiviService)Window.Metier;
                                        int NombreDeCopy = metierticketservice.InfoService.NombreDeCopy;
                                        AutoResetEvent[] autoEvents = new AutoResetEvent[1];
                                        autoEvents[0] = new AutoResetEvent(false);
                                        LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                                        c =>
                                        {
                                            lock (_MutexEdition)
                                            {
                                                autoEvents[0].Set();
                                                for (int j = 1; j <= NombreDeCopy; j++)
                                                    ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.TicketService(c, metierticketservice, email, metierdebit, metiersuiviservice.GetTSSuivieNoteClients(), null, j, metiersuiviservice.GetTSSuivieNoTSSuivis(), forcePhysique);
                                            }
                                        }, null, null);
                                        // Same 60-second wait as above, run inside the
                                        // reactivation handler.
                                        WaitHandle.WaitAll(autoEvents, 60000, true);
                                    }
                                };
                                // Called only after the handler is attached, so the OK result of
                                // this window is not missed.
                                Window.LoadData("");
                            }
                        }
                    }
                }

                // Exterior sale: the ticket is not printed. The NF525 audit log records this with
                // the document's formatted internal number. GetLigVteNoLigVte().Value requires the
                // sale line number to be set.
                if (metierdebit.GetLigVteExterieur())
                {
                    Ticket = 0;
                    ULog.ThreadLog.NF525.Audit150_ImprimanteIndisponible(string.Format("Impression ticket {0} désactivée, car la vente est extérieure", RepGestionBase.Signature.FormatNF525DocumentNoInterne(metierdebit.GetLigVteNoLigVte().Value)));
                }

                // Everything below, up to the display of change, applies only to sales that are
                // not exterior.
                if (!metierdebit.GetLigVteExterieur())
                {
                    // GetModRegs(true) supplies the payments. Each payment can trigger a cheque
                    // print, a deferred-payment voucher, or both.
                    foreach (MetierDebit.ModReg modreg in metierdebit.GetModRegs(true))
                    {
                        // Fast-cheque payments are printed only when the cheque port is configured
                        // and the cashier confirms the amount with OK.
                        if (modreg.TypeReglement == GTypeReglement.FASTCHEQUE && ParamIDirect.OptionIDirect.PortCheque.IsParametrage)
                        {
                            if (MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.StringFormat(_MetierJourneeVente.GetNumberFormatInfo(),
                                "Le chèque d'un montant de {0:c} va être imprimé.\nCliquer sur Ok pour continuer.",
                                modreg.Rg),
                                LoadResources.LoadPack.Translate("Demande d'impression"),
                                MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                            {
                                AutoResetEvent[] autoEvents = new AutoResetEvent[1];
                                autoEvents[0] = new AutoResetEvent(false);
                                // The cheque takes the sale day's date, the payment amount, the
                                // payee and the shop's town.
                                OptionCheque optionCheque = new OptionCheque();
                                optionCheque.Date = _MetierJourneeVente.GetEntVteDateVte();
                                optionCheque.Montant = modreg.Rg;
                                optionCheque.OrdreCheque = _MetierJourneeVente.GetOrdreCheque();
                                optionCheque.Ville = _MetierJourneeVente.GetVilleMagasin();
                                LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                                    (c) =>
                                    {
                                        lock (_MutexEdition)
                                        {
                                            autoEvents[0].Set();
                                            ImpressionDirect.ParamIDirect.OptionIDirect.PortCheque.PrintCheque(c, optionCheque);
                                        }
                                    });
                                WaitHandle.WaitAll(autoEvents, 60000, true);
                            }
                        }
                        // Bit test: any payment whose behaviour flags include CP offers a
                        // deferred-payment voucher, provided the ticket port is configured.
                        if ((modreg.ComportementReglement & GComportementReglement.CP) == GComportementReglement.CP && ParamIDirect.OptionIDirect.PortTicket.IsParametrage)
                        {
                            if (MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.StringFormat(_MetierJourneeVente.GetNumberFormatInfo(),
                                "Voulez-vous imprimer un bon pour le règlement différé de {0:c}?",
                                modreg.Rg),
                                LoadResources.LoadPack.Translate("Demande d'impression"),
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                            {
                                AutoResetEvent[] autoEvents = new AutoResetEvent[1];
                                autoEvents[0] = new AutoResetEvent(false);
                                LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(), c => { lock (_MutexEdition) { autoEvents[0].Set(); ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.PrintBonCD(c, modreg); } });
                                WaitHandle.WaitAll(autoEvents, 60000, true);
                            }
                        }
                    }

                    // Reads metierdebitold, not metierdebit. GetCPCarteNoCPCarte().Value requires
                    // every internal card line to carry a card number.
                    foreach (MetierDebit.DetVte detvte in metierdebitold.GetDetVtes())
                    {
                        if (detvte.IsDonneeCarteInterne)
                        {
                            lock (_MutexEdition)
                            {
                                listCpCarte.Add(detvte.DonneeCartePrePayer.ModReg.MetierCPCarte.GetCPCarteNoCPCarte().Value);
                            }
                        }
                    }

                    // Unlike the other events, this one is set in the finally block. The wait
                    // therefore covers the whole ticket stage, even when it throws, up to 60
                    // seconds.
                    AutoResetEvent[] autoEvents2 = new AutoResetEvent[1];
                    autoEvents2[0] = new AutoResetEvent(false);
                    LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                        c =>
                        {
                            try
                            {
                                // The cash drawer opens before any printing, when the debit asks
                                // for it.
                                if (metierdebit.IsOpenTiroir())
                                {
                                    lock (_MutexEdition)
                                        ImpressionDirect.ParamIDirect.OptionIDirect.PortTiroir.OpenTiroir(c);
                                }
                                // Modes 1, 3 and 4, or mode 2 for a non-member. Example: mode 2
                                // with a member skips this block and takes the invoice path
                                // further down.
                                if (Ticket == 1 || Ticket == 3 || Ticket == 4 || (Ticket == 2 && metierdebit.IsMembre() == false))
                                {
                                    lock (_MutexEdition)
                                    {
                                        // Without a configured ticket port, only an NF525 audit
                                        // entry is written. The vouchers and labels below still
                                        // run.
                                        if (ParamIDirect.OptionIDirect.PortTicket.IsParametrage)
                                        {
                                            ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.PrintTicket(c, metierdebit, false, "Demande automatique", email, forcePhysique);
                                        }
                                        else
                                        {
                                            ULog.ThreadLog.NF525.Audit150_ImprimanteIndisponible(string.Format("Impression ticket {0} aucun paramétre", RepGestionBase.Signature.FormatNF525DocumentNoInterne(metierdebit.GetLigVteNoLigVte().Value)));
                                        }
                                    }
                                    // Vouchers are fetched with this callback's context. Any
                                    // voucher whose flags carry TYPE_EDITION is left out.
                                    IList<MetierBon> listbon = metierdebit.GetBonDebit(c);
                                    foreach (MetierBon metierbon in listbon)
                                    {
                                        lock (_MutexEdition)
                                        {
                                            if ((metierbon.GetBonFlag() & GBonFlag.TYPE_EDITION) == 0)
                                                GestionVte.Bons.ListeBon.PrintBon(c, metierbon, metierdebit.MetierJourneeVente.GetEntVteNoMagasin().ToString(), email, metierdebit, forcePhysique);
                                        }
                                    }

                                    // Only when the user parameter is on: the codes of returned
                                    // vouchers are sent through SiliconSaladApi with the
                                    // configured server, login and password.
                                    if (c.UserParams.GetBool("ParamsSiliconSaladUse"))
                                    {
                                        var Customers = new List<string>();

                                        foreach (var metierbon in metierdebit.GetBonRetour())
                                        {
                                            lock (_MutexEdition)
                                                Customers.Add(metierbon.GetBonCode());
                                        }
                                        try
                                        {
                                            var siliconsaladapi = new SiliconSaladApi(c.UserParams.GetString("ParamsSiliconSaladAdresseServeur"), c.UserParams.GetString("ParamSiliconSaladLogin"), c.UserParams.GetString("ParamSiliconSaladPW"));
                                            siliconsaladapi.Customers(Customers.ToArray());
                                        }
                                        catch (Exception e)
                                        {
                                            c.Logs.Warning("erreur Silicon Salad " + e.ToString());
                                        }
                                    }

                                    foreach (MetierDebit.DetVte detvte in metierdebitold.GetDetVtes())
                                    {
                                        // A defective-item message is printed for each old-debit
                                        // line flagged both defective and to be announced.
                                        if (detvte.Defectueux && detvte.IsMessageDefectueux)
                                        {
                                            lock (_MutexEdition)
                                            {
                                                ParamIDirect.OptionIDirect.PortTicket.MessageDefectueur(c, detvte.Libelle, detvte.Code);
                                            }
                                        }
                                    }

                                    // One Eltron label per prepaid-card number collected earlier,
                                    // when the Eltron card option is on.
                                    if (ImpressionDirect.ParamIDirect.OptionIDirect.EltronCarte)
                                    {
                                        foreach (long noCarteInterne in listCpCarte)
                                        {
                                            lock (_MutexEdition)
                                                ImpressionDirect.ParamIDirect.OptionIDirect.PortEltronCarte.PrintEtiquetteCarteInterne(c, noCarteInterne.ToString());
                                        }
                                    }
                                }
                                if (Ticket == 0)
                                {
                                    ULog.ThreadLog.NF525.Audit150_ImprimanteIndisponible(string.Format("Impression ticket {0} désactivée", RepGestionBase.Signature.FormatNF525DocumentNoInterne(metierdebit.GetLigVteNoLigVte().Value)));
                                }
                                // Modes 3 and 4 print a second ticket after the first one. The
                                // third argument is true in mode 3, and in mode 4 physical
                                // printing is forced.
                                if (Ticket == 3 || Ticket == 4)
                                {
                                    ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.PrintTicket(c, metierdebit, Ticket == 3, "Demande automatique", email, Ticket == 4 || forcePhysique);
                                }
                                // The cash tape is printed for every non-exterior sale, whatever
                                // the ticket mode.
                                lock (_MutexEdition)
                                    ImpressionDirect.ParamIDirect.OptionIDirect.PortBand.PrintBandeCaisse(c, metierdebit);
                            }
                            finally
                            {
                                autoEvents2[0].Set();
                            }
                        }
                    );
                    WaitHandle.WaitAll(autoEvents2, 60000, true);

                    // Asked only after the ticket stage has signalled. Each card is reloaded by
                    // number with the callback's context before its ticket prints.
                    if (listCpCarte.Count > 0 && ImpressionDirect.ParamIDirect.OptionIDirect.EditeTicketCP_Carte)
                    {
                        if (MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.StringFormat(_MetierJourneeVente.GetNumberFormatInfo(),
                            "Voulez-vous imprimer le ticket de carte prépayée?"),
                            LoadResources.LoadPack.Translate("Demande d'impression"),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                        {
                            AutoResetEvent[] autoEvents = new AutoResetEvent[1];
                            autoEvents[0] = new AutoResetEvent(false);
                            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                                c =>
                                {
                                    lock (_MutexEdition)
                                    {
                                        autoEvents[0].Set();
                                        foreach (var noCarteInterne in listCpCarte)
                                        {
                                            MetierCPCarte metiercpcarte = MetierCPCarte.LoadFromCPCarte(c, noCarteInterne);
                                            ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.TicketCartePrePayer(c, metiercpcarte, email, metierdebit, forcePhysique);
                                        }
                                    }
                                });
                            WaitHandle.WaitAll(autoEvents, 60000, true);
                        }
                    }

                    // Reads the window's mode directly. Mode 2 for a member produces an invoice
                    // instead of a ticket.
                    if (_FenetreVente.Ticket == 2 && metierdebit.IsMembre())
                    {
                        // A non-empty, valid email with no forced physical print sends a PDF
                        // invoice by mail. Otherwise the invoice goes through the report printing
                        // environment.
                        if (email != "" && FormatString.IsMail(email) && forcePhysique == false)
                        {
                            bool modeecole = false;
                            AutoResetEvent[] autoEvents = new AutoResetEvent[1];
                            autoEvents[0] = new AutoResetEvent(false);
                            LienSGBDM.SGBDM.Action(_FenetreVente.GetForm(),
                                c =>
                                {
                                    lock (_MutexEdition)
                                    {
                                        DateTime? dateechance = null;
                                        // A payment found under "ec" gives a due date of now plus
                                        // FactDebitDelay days. Example: a delay of 30 on the 1st
                                        // gives the 31st. Without it the due date stays null.
                                        if (metierdebit.RechercherReg("ec") != null)
                                            dateechance = DateTime.Now.AddDays(Parametre.CurrentUser.Params.GetInt32("FactDebitDelay"));
                                        // The signal is given before the invoice is created, so
                                        // the wait ends once the callback starts, not once the
                                        // mail has gone.
                                        autoEvents[0].Set();
                                        // Creates or fetches the invoice for the sale line number.
                                        // A null result sends nothing.
                                        var metierfacture = MetierFacture.CreateOrFacture(c, metierdebit.GetLigVteNoLigVte().Value.ToString(), true, dateechance);
                                        if (metierfacture != null)
                                        {
                                            // modeecole is passed by ref. Together with isolated
                                            // mode and the till's training mode it decides whether
                                            // the PDF is stamped SPECIMEN.
                                            var listReport = MetierFacture.GetFacturesReports(c, new[] { metierfacture.GetFactureNoFacture().ToString() }, ref modeecole, "Demande automatique", null);
                                            if (listReport != null && listReport.Length > 0)
                                            {
                                                foreach (var CustomReport in listReport)
                                                {
                                                    UMessage Message = new UMessage();
                                                    // The PDF tags in the message are filled from the
                                                    // invoice amount, due date and number, using the
                                                    // facture.html template and the configured invoice
                                                    // message.
                                                    TOptionPort.BalisePDF(c, metierdebit, Message, metierfacture.MontantNet, false, metierfacture.GetFactureDateExigibilite(), metierfacture.GetFactureNumero(), "", "", "Facture", TOptionPort.ParametreHTML("facture.html", c.UserParams.LocalComportement.OptionVente.ParamsMessageFacturePDF));
                                                    // The subject comes from the configured title
                                                    // format, filled with the sale date and the shop
                                                    // name.
                                                    Message.Subject = LoadResources.LoadPack.StringFormat(c.UserParams.GetString("ParamsMessageFacturePDFtitre"), metierdebit.MetierJourneeVente.GetEntVteDateVte(), metierdebit.MetierJourneeVente.GetNomMagasin());
                                                    Message.AddRecipient(email);
                                                    // Each report is rendered to PDF and attached under
                                                    // the subject name. One message is sent per report
                                                    // returned.
                                                    Message.AddAttachment(RepGestionBase.Utilitaire.IMessage.UMessageAttachment.CreateFromFile(CustomReport.BuildAndRenderToPDF(c, null, null, null, true, c.IsolatedMode || c.ModeEcoleCaisse || modeecole, "SPECIMEN", metierfacture.GetFactureNoFacture().ToString()), Message.Subject), ".pdf");
                                                    Message.Send(c, "{{mag}}");
                                                }
                                            }
                                        }
                                    }
                                });
                            WaitHandle.WaitAll(autoEvents, 60000, true);
                        }
                        else
                        {
                            // The callback returns a formatter holding every rendered report, or
                            // null when no invoice or report exists. The error callback returns
                            // true only for error id 16777378, after showing the no-article
                            // message; any other error returns false.
                            LienSGBDM.Impressions.VReporter.LoadPrintEnvAndLaunch(_FenetreVente.GetForm(), ctx =>
                            {
                                DateTime? dateechance = null;
                                if (metierdebit.RechercherReg("ec") != null)
                                    dateechance = DateTime.Now.AddDays(Parametre.CurrentUser.Params.GetInt32("FactDebitDelay"));
                                var metierfacture = MetierFacture.CreateOrFacture(ctx, metierdebit.GetLigVteNoLigVte().Value.ToString(), true, dateechance);
                                if (metierfacture != null)
                                {
                                    bool modeecole = false;
                                    var listReport = MetierFacture.GetFacturesReports(ctx, new[] { metierfacture.GetFactureNoFacture().ToString() }, ref modeecole, "Demande automatique", null);
                                    if (listReport != null && listReport.Length > 0)
                                    {
                                        // One formatter collects all reports, with the same
                                        // SPECIMEN rule as the mail path.
                                        var customreportOption = new CustomReports.CustomReportFormater(ctx.IsolatedMode || ctx.ModeEcoleCaisse || modeecole, "SPECIMEN");
                                        foreach (var report in listReport)
                                        {
                                            report.RenderInto(ctx, customreportOption);
                                        }
                                        return customreportOption;
                                    }
                                }
                                return null;
                            }, null, e => { if (e is UEG_Exception ex && ex.UError.IdErr == 16777378) { MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Impossible de générer une facture pour une vente sans article !"), LoadResources.LoadPack.Translate("Erreur")); return true; } return false; });
                        }
                    }

                    // Change is shown as a negative total. Example: RenduMonnaies 5.00 shows
                    // -5.00, labelled as change due.
                    if (RenduMonnaies != 0 && _IsAfficheur())
                    {
                        ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.ModeVente = true;
                        ImpressionDirect.Afficheur.DonneeVente donnee = new DonneeVente();
                        donnee.Total = true;
                        donnee.Symbole = _MetierJourneeVente.GetSymboleMonnaire();
                        donnee.PrixTotal = -RenduMonnaies;
                        donnee.Text = LoadResources.LoadPack.Translate("Rendu monnaie");
                        ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(donnee);
                    }
                }

                // Starts a fresh debit and redraws it once all printing has been requested.
                InitNewDebit(null, null, false);
                AfficheDebit();
            }
            finally
            {
                // Runs after both normal and failed completion. If the current debit still has a
                // sale line number, it is reset and redrawn again.
                if (_MetierDebit != null && _MetierDebit.GetLigVteNoLigVte() != null)
                {
                    InitNewDebit(null, null, false);
                    AfficheDebit();
                }
            }
        }

        /// <summary>
        /// Queues one sale line on the customer display with its quantity, unit price and line
        /// total, then refreshes the total.
        /// </summary>
        private void _AddAfficheur(MetierDebit.DetVte DetVte)
        {
            if (_IsAfficheur())
            {
                ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.ModeVente = true;
                ImpressionDirect.Afficheur.DonneeVente donnee = new DonneeVente();
                donnee.Qte = DetVte.QT_Vte;
                donnee.Symbole = _MetierJourneeVente.GetSymboleMonnaire();
                donnee.Prix = DetVte.PVS;
                donnee.PrixTotal = DetVte.PVTSaisie;
                donnee.Text = DetVte.FormatDescriptifAfficheur();
                ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(donnee);
                // Clearing the stored total makes _AddAfficheurTotal always queue a total after a
                // new line.
                _MetierDebit.SetVariableLocal("DonneeVente", null);
                _AddAfficheurTotal();
            }
        }

        /// <summary>
        /// Queues the debit's total and the amount still to pay, and skips the push when both equal
        /// the last pushed values.
        /// </summary>
        private void _AddAfficheurTotal()
        {
            if (_IsAfficheur())
            {
                // The previous total is kept as a local variable on the debit. It is null when
                // nothing has been pushed yet or after _AddAfficheur.
                ImpressionDirect.Afficheur.DonneeVente donneeold = (ImpressionDirect.Afficheur.DonneeVente)_MetierDebit.GetVariableLocal("DonneeVente");
                ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.ModeVente = true;
                ImpressionDirect.Afficheur.DonneeVente donnee = new DonneeVente();
                donnee.Total = true;
                donnee.Symbole = _MetierJourneeVente.GetSymboleMonnaire();
                decimal TotalDetail = _MetierDebit.GetTotalDetail();
                donnee.PrixTotal = TotalDetail;
                // Remaining amount is the detail total minus all payments. Example: 50.00 total
                // with 20.00 paid leaves 30.00.
                donnee.RestTotal = TotalDetail - _MetierDebit.GetTotalReg(null);
                donnee.Text = LoadResources.LoadPack.Translate("Total du debit");
                // Queued when there is no previous total or when either amount changed. Repeating
                // the same total and remainder queues nothing.
                if (donneeold == null || donneeold.PrixTotal != donnee.PrixTotal || donneeold.RestTotal != donnee.RestTotal)
                    ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(donnee);
                // Stored even when not queued, so the next comparison uses the latest values.
                _MetierDebit.SetVariableLocal("DonneeVente", donnee);
            }
        }
	}
}
