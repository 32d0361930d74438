// Stand-in : le moteur d'éditions et son rendu PDF. Une édition est ici une liste de lignes de texte :
// BuildAndRenderToPDF les écrit dans un PDF d'une page, RenderInto les ajoute aux pages du formateur.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RepGestionBase;

namespace CustomReports
{
    public class CustomReportFormater
    {
        public readonly bool Specimen;
        public readonly string TexteSpecimen;
        public readonly List<List<string>> Pages = new List<List<string>>();

        public CustomReportFormater(bool Specimen, string TexteSpecimen)
        {
            this.Specimen = Specimen;
            this.TexteSpecimen = TexteSpecimen;
        }
    }

    public class CustomReport
    {
        private readonly List<string> _Lignes;

        public CustomReport(List<string> Lignes)
        {
            _Lignes = Lignes;
        }

        private List<string> Page(bool Specimen, string TexteSpecimen)
        {
            return (Specimen ? new[] { TexteSpecimen } : new string[0]).Concat(_Lignes).ToList();
        }

        public void RenderInto(ContexteMetier c, CustomReportFormater Formater)
        {
            Formater.Pages.Add(Page(Formater.Specimen, Formater.TexteSpecimen));
        }

        //Rend l'édition dans un fichier PDF et en donne le chemin
        public string BuildAndRenderToPDF(ContexteMetier c, object Imprimante, object Format, object Options, bool Couleur, bool Specimen, string TexteSpecimen, string Nom)
        {
            StringBuilder texte = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL");
            foreach (string ligne in Page(Specimen, TexteSpecimen))
                texte.AppendFormat(" ({0}) '", ligne.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)"));
            texte.Append(" ET");
            string[] objets =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                String.Format("<< /Length {0} >>\nstream\n{1}\nendstream", texte.Length, texte)
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> positions = new List<int>();
            for (int i = 0; i < objets.Length; i++)
            {
                positions.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objets[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objets.Length + 1);
            positions.ForEach(p => pdf.AppendFormat("{0:D10} 00000 n \n", p));
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objets.Length + 1, xref);

            string chemin = Path.Combine(Path.GetTempPath(), Nom + ".pdf");
            File.WriteAllBytes(chemin, Encoding.GetEncoding(1252).GetBytes(pdf.ToString()));
            return chemin;
        }
    }
}
