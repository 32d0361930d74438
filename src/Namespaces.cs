//Espaces de noms importés par les sources et qui ne contiennent encore aucun type
namespace RepGestionBase.Replication { }
namespace RALRIFEN_Clients { }
