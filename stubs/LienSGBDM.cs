// Stand-in : le lien du poste avec la base et l'environnement d'impression des éditions.
// SGBDM.Action exécute l'action hors du fil de la fenêtre, sur un contexte à elle ;
// VReporter envoie les pages du formateur au dossier "Spool" des paramètres.
using System;
using System.Threading;
using System.Windows.Forms;
using CustomReports;
using RepGestionBase;
using logger;

namespace LienSGBDM
{
    public static class SGBDM
    {
        public static void Action(Form Fenetre, Action<ContexteMetier> Action, object Attente = null, object Message = null)
        {
            ThreadPool.QueueUserWorkItem(etat =>
            {
                try
                {
                    using (ContexteMetier contexte = new ContexteMetier())
                        Action(contexte);
                }
                catch (Exception e)
                {
                    ULog.ThreadLog.Error(e);
                }
            });
        }
    }
}

namespace LienSGBDM.Impressions
{
    public static class VReporter
    {
        //Erreur dit si elle a traité l'exception
        public static void LoadPrintEnvAndLaunch(Form Fenetre, Func<ContexteMetier, CustomReportFormater> Edition, object Options, Func<Exception, bool> Erreur)
        {
            try
            {
                using (ContexteMetier contexte = new ContexteMetier())
                {
                    CustomReportFormater formater = Edition(contexte);
                    if (formater != null)
                        formater.Pages.ForEach(page => ImpressionDirect.Spool.Ecrire("edition", page));
                }
            }
            catch (Exception e)
            {
                if (Erreur == null || !Erreur(e))
                    throw;
            }
        }
    }
}
