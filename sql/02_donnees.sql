-- Un magasin et de quoi vendre tout de suite
INSERT INTO magasin (no_magasin, nom, ville, ordrecheque, symbolemonnaie)
    VALUES (1, 'Boutique du Port', 'La Rochelle', 'SARL Boutique du Port', '€') ON CONFLICT DO NOTHING;

INSERT INTO ticketservice (no_ticketservice, no_tsparams, suivi, nombredecopy) VALUES
    (1, 1, false, 1),
    (2, 2, true, 2) ON CONFLICT DO NOTHING;

INSERT INTO article (no_article, code, libelle, pvs, no_ticketservice, messagedefectueux, cartecp) VALUES
    (1, 'TSHIRT', 'T-shirt coton', 15.00, NULL, false, false),
    (2, 'OURLET', 'Retouche ourlet', 8.00, 1, false, false),
    (3, 'REPARATION', 'Réparation fermeture', 12.00, 2, false, false),
    (4, 'CARTE', 'Carte prépayée', 50.00, NULL, false, true),
    (5, 'CHAUSSURES', 'Chaussures cuir', 60.00, NULL, true, false) ON CONFLICT DO NOTHING;

-- typereglement : 1 espèces, 2 chèque, 3 chèque imprimé, 4 carte bancaire, 5 bon, 6 compte ; comportement 1 = CP (différé)
INSERT INTO typereglement (no_typereglement, code, libelle, typereglement, comportement) VALUES
    (1, 'es', 'Espèces', 1, 0),
    (2, 'ch', 'Chèque', 2, 0),
    (3, 'fc', 'Chèque imprimé', 3, 0),
    (4, 'cb', 'Carte bancaire', 4, 0),
    (5, 'bon', 'Bon d''achat', 5, 0),
    (6, 'ec', 'En compte', 6, 1) ON CONFLICT DO NOTHING;

INSERT INTO carteclient (no_carteclient, no_membre, nom) VALUES (1, 1001, 'Client membre') ON CONFLICT DO NOTHING;
