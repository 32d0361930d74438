/*
 * Two WinForms dialogs for a ticket service. ImpressionService is an input window whose properties
 * read back the message lines, the optional date, the copy count and the duplicate box.
 * ModifGestionService builds a notes window around a MetierSuiviService record. CreateRecordWindow
 * must come first and SetBrowseContext must come before LoadData. Pressing OK saves through
 * Enregistre, which keeps the window open on error or when another record is asked for.
 */
using System;
using System.Windows.Forms;
using AvForm;
using RepGestionBase;
using RepMetier;
using norteRo.Metier.Vente;

namespace GestionVteBis.TicketService
{
    //Demande d'impression des tickets d'un service sans suivi
    public class ImpressionService : VForm
    {
        private readonly TextBox _Message = new TextBox { Multiline = true, Width = 300, Height = 80 };
        private readonly DateTimePicker _Date = new DateTimePicker { ShowCheckBox = true, Checked = false };
        private readonly NumericUpDown _Copies = new NumericUpDown { Minimum = 0, Maximum = 10 };
        private readonly CheckBox _Duplicata = new CheckBox { Text = "Duplicata" };

        public ImpressionService()
        {
            Text = "Ticket de service";
            Saisie(new Label { Text = "Message" }, _Message, new Label { Text = "Date prévue" }, _Date, new Label { Text = "Copies" }, _Copies, _Duplicata);
        }

        public void Init(MetierTicketService TicketService)
        {
            // NumericUpDown refuses values outside 0 to 10, so a stored copy count above 10 makes
            // this assignment throw.
            _Copies.Value = TicketService.InfoService.NombreDeCopy;
        }

        public string[] Message
        {
            get { return _Message.Lines; }
        }

        public DateTime? DatePrevisionnel
        {
            // An unchecked date gives null; a checked one gives only its date part, without the
            // time.
            get { return _Date.Checked ? _Date.Value.Date : (DateTime?)null; }
        }

        public int NombreDeCopy
        {
            get { return (int)_Copies.Value; }
        }

        public bool GetDuplicata()
        {
            return _Duplicata.Checked;
        }
    }

    //Fenêtre d'enregistrement du suivi d'un service vendu ; OK le sauvegarde
    public class ModifGestionService
    {
        private VForm _Fenetre;
        private readonly TextBox _Notes = new TextBox { Multiline = true, Width = 300, Height = 100 };
        private long?[] _BrowseContext;
        private bool _Again;
        public CMetier Metier { get; private set; }

        public VForm CreateRecordWindow(Form Parent)
        {
            _Fenetre = new VForm { Text = "Suivi de service" };
            _Fenetre.Saisie(new Label { Text = "Notes client" }, _Notes);
            // Closing with OK is cancelled when the save fails or when it starts a new record;
            // Annuler closes without saving.
            _Fenetre.FormClosing += (sender, e) => e.Cancel = _Fenetre.DialogResult == DialogResult.OK && !Enregistre();
            return _Fenetre;
        }

        //Service, magasin, membre, prix unitaire en millièmes, ligne de vente
        public void SetBrowseContext(long?[] BrowseContext)
        {
            _BrowseContext = BrowseContext;
        }

        public void Init(MetierTicketService TicketService)
        {
            _Fenetre.Text = LoadResources.LoadPack.StringFormat("Suivi du service {0}", TicketService.GetTicketServiceNoTSParams());
        }

        //Saisir un nouveau suivi après l'enregistrement
        public void SetAgainFlag(bool Again)
        {
            _Again = Again;
        }

        private void Nouveau()
        {
            MetierSuiviService suivi = new MetierSuiviService();
            suivi.SetTSSuivieContexte(_BrowseContext);
            Metier = suivi;
            _Notes.Text = "";
        }

        public void LoadData(string Filtre)
        {
            Nouveau();
            _Fenetre.ShowDialog(_Fenetre.Owner);
        }

        /// <summary>
        /// Returns whether the window may close: true after a single save, false after a save with
        /// the again flag, which leaves a fresh empty record, and false after an error, which is
        /// shown in a message box.
        /// </summary>
        private bool Enregistre()
        {
            try
            {
                ((MetierSuiviService)Metier).SetTSSuivieNoteClients(_Notes.Lines);
                using (ContexteMetier contexte = new ContexteMetier())
                    Metier.Sauvegarde(contexte, false);
                if (_Again)
                    Nouveau();
                return !_Again;
            }
            catch (Exception e)
            {
                MessageBox.Show(_Fenetre, e.Message, LoadResources.LoadPack.Translate("Erreur"));
                return false;
            }
        }
    }
}
