#!/bin/bash
# Создаёт роль app_user и базу dbwork на локальном PostgreSQL 15 (старая база удаляется)
# и загружает db/schema.sql. Запуск от root. С --if-missing существующая база остаётся.
set -e
cd "$(dirname "$0")"
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q -d postgres "$@"; }
if [ "$1" = "--if-missing" ] && [ "$(as_postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'dbwork'")" = 1 ]; then
    exit 0
fi
as_postgres <<'SQL'
DO $$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'app_user') THEN
        CREATE ROLE app_user LOGIN PASSWORD 'zhkh_app';
    END IF;
END $$;
SET client_min_messages = warning;
DROP DATABASE IF EXISTS dbwork WITH (FORCE);
CREATE DATABASE dbwork OWNER app_user;
SQL
PGPASSWORD=zhkh_app psql -v ON_ERROR_STOP=1 -q -h localhost -U app_user -d dbwork -f schema.sql
