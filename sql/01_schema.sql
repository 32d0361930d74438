-- Schéma de la base : la table t a pour clé no_t, une table fille porte la clé de sa mère
CREATE OR REPLACE FUNCTION maj_t_lastmodif() RETURNS trigger AS $$
BEGIN
    NEW.t_lastmodif := now() AT TIME ZONE 'utc';
    RETURN NEW;
END $$ LANGUAGE plpgsql;

CREATE TABLE IF NOT EXISTS grille_taille (
    no_grille_taille bigserial PRIMARY KEY,
    libelle text NOT NULL DEFAULT '',
    groupeclassification text NOT NULL DEFAULT '',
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
