-- Schéma de la base : la table t a pour clé no_t, une table fille porte la clé de sa mère
CREATE OR REPLACE FUNCTION maj_t_lastmodif() RETURNS trigger AS $$
BEGIN
    NEW.t_lastmodif := now() AT TIME ZONE 'utc';
    RETURN NEW;
END $$ LANGUAGE plpgsql;

CREATE TABLE IF NOT EXISTS grille_taille (
    no_grille_taille bigserial PRIMARY KEY,
    libelle text NOT NULL DEFAULT '',
    groupeclassification text,
    tag text,
    tagmeta text,
    protected boolean NOT NULL DEFAULT false,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE IF NOT EXISTS libtaille (
    no_libtaille bigserial PRIMARY KEY,
    no_grille_taille bigint NOT NULL REFERENCES grille_taille ON DELETE CASCADE,
    libelle text NOT NULL DEFAULT '',
    ordre integer,
    tag text,
    tagmeta text,
    quarantaine integer NOT NULL DEFAULT 0,
    t_lastmodif timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc'),
    UNIQUE (no_grille_taille, ordre)
);

CREATE OR REPLACE TRIGGER grille_taille_lastmodif BEFORE INSERT OR UPDATE ON grille_taille
    FOR EACH ROW EXECUTE FUNCTION maj_t_lastmodif();
CREATE OR REPLACE TRIGGER libtaille_lastmodif BEFORE INSERT OR UPDATE ON libtaille
    FOR EACH ROW EXECUTE FUNCTION maj_t_lastmodif();

-- Ventes
CREATE TABLE IF NOT EXISTS magasin (
    no_magasin bigserial PRIMARY KEY,
    nom text NOT NULL,
    ville text NOT NULL DEFAULT '',
    ordrecheque text NOT NULL DEFAULT '',
    symbolemonnaie text NOT NULL DEFAULT '€'
);

CREATE TABLE IF NOT EXISTS entvte (
    no_entvte bigserial PRIMARY KEY,
    no_magasin bigint NOT NULL REFERENCES magasin,
    datevte date NOT NULL,
    UNIQUE (no_magasin, datevte)
);

CREATE TABLE IF NOT EXISTS ticketservice (
    no_ticketservice bigserial PRIMARY KEY,
    no_tsparams bigint NOT NULL,
    suivi boolean NOT NULL DEFAULT false,
    nombredecopy integer NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS article (
    no_article bigserial PRIMARY KEY,
    code text NOT NULL UNIQUE,
    libelle text NOT NULL,
    pvs numeric(12,2) NOT NULL,
    no_ticketservice bigint REFERENCES ticketservice,
    messagedefectueux boolean NOT NULL DEFAULT false,
    cartecp boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS typereglement (
    no_typereglement bigserial PRIMARY KEY,
    code text NOT NULL UNIQUE,
    libelle text NOT NULL,
    typereglement integer NOT NULL,
    comportement integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS carteclient (
    no_carteclient bigserial PRIMARY KEY,
    no_membre bigint NOT NULL,
    nom text NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS ligvte (
    no_ligvte bigserial PRIMARY KEY,
    no_entvte bigint NOT NULL REFERENCES entvte,
    no_carteclient bigint REFERENCES carteclient,
    exterieur boolean NOT NULL DEFAULT false,
    t_lastmodif timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc')
);

CREATE TABLE IF NOT EXISTS detvte (
    no_detvte bigserial PRIMARY KEY,
    no_ligvte bigint NOT NULL REFERENCES ligvte ON DELETE CASCADE,
    no_article bigint NOT NULL REFERENCES article,
    code text NOT NULL,
    libelle text NOT NULL,
    qt_vte integer NOT NULL,
    pvs numeric(12,2) NOT NULL,
    pvtsaisie numeric(12,2) NOT NULL,
    defectueux boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS cpcarte (
    no_cpcarte bigserial PRIMARY KEY,
    no_detvte bigint NOT NULL REFERENCES detvte ON DELETE CASCADE,
    solde numeric(12,2) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS modreg (
    no_modreg bigserial PRIMARY KEY,
    no_ligvte bigint NOT NULL REFERENCES ligvte ON DELETE CASCADE,
    no_typereglement bigint NOT NULL REFERENCES typereglement,
    code text NOT NULL,
    libelle text NOT NULL,
    typereglement integer NOT NULL,
    comportement integer NOT NULL DEFAULT 0,
    rg numeric(12,2) NOT NULL,
    codebon text
);

CREATE TABLE IF NOT EXISTS bon (
    no_bon bigserial PRIMARY KEY,
    no_ligvte bigint NOT NULL REFERENCES ligvte ON DELETE CASCADE,
    code text NOT NULL DEFAULT upper(substr(md5(random()::text), 1, 10)),
    montant numeric(12,2) NOT NULL,
    flag integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tssuivis (
    no_tssuivis bigserial PRIMARY KEY,
    no_tsparams bigint,
    no_magasin bigint REFERENCES magasin,
    no_membre bigint,
    prix bigint,
    no_detvte bigint REFERENCES detvte,
    noteclients text[]
);

CREATE SEQUENCE IF NOT EXISTS facture_numero_seq;
CREATE TABLE IF NOT EXISTS facture (
    no_facture bigserial PRIMARY KEY,
    no_ligvte bigint NOT NULL UNIQUE REFERENCES ligvte,
    numero text NOT NULL DEFAULT ('F' || lpad(nextval('facture_numero_seq')::text, 8, '0')),
    datefacture timestamp NOT NULL DEFAULT now(),
    dateexigibilite timestamp,
    montantnet numeric(12,2) NOT NULL
);

CREATE OR REPLACE TRIGGER ligvte_lastmodif BEFORE INSERT OR UPDATE ON ligvte
    FOR EACH ROW EXECUTE FUNCTION maj_t_lastmodif();
