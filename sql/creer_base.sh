#!/bin/sh
# Crée le rôle et la base "ventes" s'ils manquent, puis charge sql/ (PostgreSQL 15 démarré sur cette machine)
cd "$(dirname "$0")"
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='ventes'\"" | grep -q 1 ||
    su postgres -c "psql -c \"CREATE ROLE ventes LOGIN PASSWORD 'ventes'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='ventes'\"" | grep -q 1 ||
    su postgres -c "createdb -O ventes ventes"
for f in *.sql; do
    PGPASSWORD=ventes PGOPTIONS='-c client_min_messages=warning' psql -q -v ON_ERROR_STOP=1 -h localhost -U ventes -d ventes -f "$f" || exit 1
done
