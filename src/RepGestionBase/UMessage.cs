/*
 * Builds an email from a subject, a body, recipients and file attachments. Send drops it as a file
 * into the pickup folder named by the "Mail" setting instead of sending it over the network. Tag
 * values from Balises replace their keys in the sender name and the body, but not in the subject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text.RegularExpressions;
using RepGestionBase.Utilitaire.IMessage;

namespace RepGestionBase.Utilitaire
{
    public static class FormatString
    {
        public static bool IsMail(string Adresse)
        {
            return Adresse != null && Regex.IsMatch(Adresse, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }

    //Un courriel ; les balises {{...}} de l'expéditeur et du corps sont remplacées à l'envoi
    public class UMessage
    {
        public string Subject;
        public string Corps = "";
        public readonly Dictionary<string, string> Balises = new Dictionary<string, string>();
        private readonly List<string> _Destinataires = new List<string>();
        private readonly List<Attachment> _PiecesJointes = new List<Attachment>();

        public void AddRecipient(string Adresse)
        {
            _Destinataires.Add(Adresse);
        }

        public void AddAttachment(UMessageAttachment PieceJointe, string Extension)
        {
            // The attachment's shown name is Nom followed by Extension, such as "facture" and
            // ".pdf" giving "facture.pdf".
            _PiecesJointes.Add(new Attachment(PieceJointe.Chemin) { Name = PieceJointe.Nom + Extension });
        }

        private string Remplace(string Texte)
        {
            // Keys are replaced word for word, so a key must include its braces, such as
            // "{{nom}}".
            foreach (var balise in Balises)
                Texte = Texte.Replace(balise.Key, balise.Value);
            return Texte;
        }

        //Envoi par SMTP ; le paramètre "Mail" est le dossier de dépôt des messages
        public void Send(ContexteMetier ContexteMetier, string Expediteur)
        {
            using (MailMessage message = new MailMessage())
            using (SmtpClient smtp = new SmtpClient())
            {
                message.From = new MailAddress(ContexteMetier.UserParams.GetString("MailExpediteur"), Remplace(Expediteur));
                _Destinataires.ForEach(message.To.Add);
                message.Subject = Subject;
                message.Body = Remplace(Corps);
                message.IsBodyHtml = true;
                _PiecesJointes.ForEach(message.Attachments.Add);
                smtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                smtp.PickupDirectoryLocation = Parametre.Chemin("Mail");
                // The folder is created if missing, since the pickup delivery needs it to exist.
                Directory.CreateDirectory(smtp.PickupDirectoryLocation);
                smtp.Send(message);
            }
        }
    }
}

namespace RepGestionBase.Utilitaire.IMessage
{
    public class UMessageAttachment
    {
        public string Chemin;
        public string Nom;

        public static UMessageAttachment CreateFromFile(string Chemin, string Nom)
        {
            return new UMessageAttachment { Chemin = Chemin, Nom = Nom };
        }
    }
}
