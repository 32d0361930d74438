/*
 * Input window base: Saisie stacks the given controls top to bottom with OK and Annuler buttons,
 * and closing reactivates the owner before ApresParentReactive is raised.
 */
using System;
using System.Windows.Forms;

namespace AvForm
{
    //Fenêtre de saisie : ApresParentReactive suit sa fermeture, quand la fenêtre mère a repris la main
    public class VForm : Form
    {
        public event EventHandler ApresParentReactive;

        public void Saisie(params Control[] Controles)
        {
            FlowLayoutPanel panneau = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            // The button's DialogResult closes a modal window with that result when clicked; Enter
            // and Escape reach the same buttons through AcceptButton and CancelButton.
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button annuler = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel };
            panneau.Controls.AddRange(Controles);
            panneau.Controls.AddRange(new Control[] { ok, annuler });
            AcceptButton = ok;
            CancelButton = annuler;
            Controls.Add(panneau);
            Size = new System.Drawing.Size(360, 360);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            Owner?.Activate();
            ApresParentReactive?.Invoke(this, EventArgs.Empty);
        }
    }
}
