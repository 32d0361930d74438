// Stand-in : le service web Silicon Salad, qui reçoit les bons repris. L'appel est noté dans le dossier
// "Spool" des paramètres (serveur, identifiant, codes) ; sans adresse de serveur, il échoue.
using System;
using System.Linq;

namespace piu_ClientApi.ExternalApi
{
    public class SiliconSaladApi
    {
        private readonly string _Serveur;
        private readonly string _Login;

        public SiliconSaladApi(string Serveur, string Login, string MotDePasse)
        {
            _Serveur = Serveur;
            _Login = Login;
        }

        public void Customers(string[] Codes)
        {
            if (String.IsNullOrEmpty(_Serveur))
                throw new InvalidOperationException("Silicon Salad : adresse du serveur vide");
            ImpressionDirect.Spool.Ecrire("siliconsalad", new[] { _Serveur, _Login }.Concat(Codes));
        }
    }
}
