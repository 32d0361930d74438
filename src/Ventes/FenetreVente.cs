/*
 * Sale window with a top strip of inputs for the article, quantity, member card, payment and
 * validation options. Each button hands the current field values to the Ventes object. Every click
 * runs through Bouton, so an exception from parsing or from Ventes shows in a message box and the
 * window stays open. The owner redraws the sale with Affiche and resets the inputs between sales
 * with Init.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Ventes
{
    //La fenêtre de vente
    public class FenetreVente : Form
    {
        /// <summary>
        /// Assigned by OVentesNF525. The button actions call it directly, so while it is null every
        /// click only shows the resulting error.
        /// </summary>
        public IOVentesNF525 Ventes;
        private readonly TextBox _Code = new TextBox();
        /// <summary>
        /// NumericUpDown clamps to 1-999, so AjouteArticle never gets a zero or negative quantity
        /// from this control.
        /// </summary>
        private readonly NumericUpDown _Quantite = new NumericUpDown { Minimum = 1, Maximum = 999, Width = 50 };
        private readonly CheckBox _Defectueux = new CheckBox { Text = "défectueux" };
        private readonly TextBox _Carte = new TextBox { Width = 60 };
        private readonly TextBox _Reglement = new TextBox { Text = "es", Width = 40 };
        private readonly TextBox _Montant = new TextBox { Width = 70 };
        private readonly TextBox _CodeBon = new TextBox();
        private readonly CheckBox _Exterieure = new CheckBox { Text = "extérieure" };
        private readonly NumericUpDown _Ticket = new NumericUpDown { Maximum = 4, Value = 1, Width = 40 };
        private readonly TextBox _Email = new TextBox { Width = 180 };
        private readonly CheckBox _Physique = new CheckBox { Text = "impression physique", AutoSize = true };
        private readonly ListBox _Debit = new ListBox { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10) };
        private readonly Label _Total = new Label { Dock = DockStyle.Bottom, Height = 30, Font = new Font(FontFamily.GenericSansSerif, 14) };

        public FenetreVente()
        {
            Text = "Caisse";
            Size = new Size(820, 520);
            FlowLayoutPanel saisie = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 110 };
            // Each lambda reads the fields when the button is clicked. The card number goes
            // through Convert.ToInt64, and the amount has commas turned into dots before an
            // invariant-culture parse, so "12,50" and "12.50" both give 12.50. Non-numeric text
            // throws and ends in Bouton's message box.
            saisie.Controls.AddRange(new Control[]
            {
                Texte("Article"), _Code, Texte("Qté"), _Quantite, _Defectueux,
                Bouton("Ajouter", () => Ventes.AjouteArticle(_Code.Text, (int)_Quantite.Value, _Defectueux.Checked)),
                Texte("Carte membre"), _Carte, Bouton("Membre", () => Ventes.SetCarteClient(Convert.ToInt64(_Carte.Text))),
                Texte("Règlement"), _Reglement, Texte("Montant"), _Montant, Texte("Bon"), _CodeBon,
                Bouton("Régler", () => Ventes.AjouteReglement(_Reglement.Text, Convert.ToDecimal(_Montant.Text.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture), _CodeBon.Text)),
                _Exterieure, Texte("Ticket"), _Ticket, Texte("Email"), _Email, _Physique,
                Bouton("Valider", () => Ventes.Valider(_Exterieure.Checked, _Email.Text, _Physique.Checked))
            });
            // WinForms docks the most recently added controls first, so this Fill list, added
            // first, gets the space left between the top strip and the bottom total.
            Controls.Add(_Debit);
            Controls.Add(_Total);
            Controls.Add(saisie);
        }

        private static Label Texte(string Texte)
        {
            return new Label { Text = Texte, AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
        }

        /// <summary>
        /// Anything the action changed before throwing stays changed. Only the exception message
        /// reaches the user, not its type or stack.
        /// </summary>
        private Button Bouton(string Texte, Action Action)
        {
            Button bouton = new Button { Text = Texte };
            bouton.Click += delegate
            {
                try
                {
                    Action();
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, e.Message, LoadResources.LoadPack.Translate("Erreur"));
                }
            };
            return bouton;
        }

        //Mode ticket : 0 aucun, 1 un ticket, 2 facture du membre, 3 et 4 deux tickets
        public int Ticket
        {
            get { return (int)_Ticket.Value; }
            // A value outside 0-4 makes NumericUpDown throw ArgumentOutOfRangeException.
            set { _Ticket.Value = value; }
        }

        public Form GetForm()
        {
            return this;
        }

        /// <summary>
        /// A null card number leaves the card box empty. The payment code and ticket mode are not
        /// reset, so they carry over to the next sale.
        /// </summary>
        public void Init(long? NoCarteClient, string Email, bool Exterieure)
        {
            _Carte.Text = NoCarteClient?.ToString();
            _Email.Text = Email;
            _Exterieure.Checked = Exterieure;
            _Code.Text = _Montant.Text = _CodeBon.Text = "";
            _Quantite.Value = 1;
            _Defectueux.Checked = _Physique.Checked = false;
        }

        public void Affiche(IEnumerable<string> Lignes, string Total)
        {
            _Debit.Items.Clear();
            foreach (string ligne in Lignes)
                _Debit.Items.Add(ligne);
            _Total.Text = Total;
        }
    }
}
