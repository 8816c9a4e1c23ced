#!/usr/bin/env bash
# Banco de desenvolvimento: o PostgreSQL, por unixODBC e psqlODBC, no lugar do banco do hospital
# (SAP MaxDB por ODBC; o Oracle e o SQL Server pedem servidores próprios).
# Instala o que falta, inicia o PostgreSQL, cria o usuário qrcode e os bancos qrcode (o da setting
# Conexao) e qrcode_cax (onde uma linha de cax guarda um documento), carrega schema.sql nos dois
# e registra os DSNs ODBC de mesmo nome. Pode rodar de novo: mantém o que já existe.
set -euo pipefail
cd "$(dirname "$0")"

if ! dpkg -s postgresql unixodbc odbc-postgresql >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql unixodbc odbc-postgresql >/dev/null
fi

service postgresql start
until runuser -u postgres -- pg_isready -q; do sleep 1; done

postgres() { (cd / && runuser -u postgres -- psql -qAt -v ON_ERROR_STOP=1 -c "$1"); }

[ "$(postgres "select 1 from pg_roles where rolname = 'qrcode'")" = 1 ] ||
    postgres "create role qrcode login password 'qrcode'"

for db in qrcode qrcode_cax; do
    [ "$(postgres "select 1 from pg_database where datname = '$db'")" = 1 ] ||
        postgres "create database $db owner qrcode"
    PGPASSWORD=qrcode PGOPTIONS="-c client_min_messages=warning" psql -h localhost -U qrcode -d "$db" -q -v ON_ERROR_STOP=1 -f schema.sql
    odbcinst -i -s -l -r >/dev/null <<DSN
[$db]
Driver = PostgreSQL Unicode
Servername = localhost
Port = 5432
Database = $db
DSN
done
