-- Stand-in for the POS database (Sybase SQL Anywhere, Oracle or MS SQL Server, none of which
-- can be had here): MariaDB, reached through unixODBC and the "MariaDB Unicode" driver.
-- Load it as root: mysql < stubs/pos-db.sql. Loading it again does no harm.

-- The database that the connection opens, and a login for it.
CREATE DATABASE IF NOT EXISTS pos;
CREATE USER IF NOT EXISTS 'selderio'@'%' IDENTIFIED BY 'selderio';
GRANT ALL ON pos.* TO 'selderio'@'%';

-- The catalog views that the code reads on connect: sysobjects (OdbcDb, MsSqlDb) and
-- DBA_TABLES (OracleDb).
CREATE OR REPLACE VIEW pos.sysobjects AS
    SELECT TABLE_NAME AS name, 'U' AS type, 'U' AS xtype
    FROM information_schema.TABLES WHERE TABLE_TYPE = 'BASE TABLE';
CREATE OR REPLACE VIEW pos.DBA_TABLES AS
    SELECT TABLE_NAME, TABLE_SCHEMA AS OWNER
    FROM information_schema.TABLES WHERE TABLE_TYPE = 'BASE TABLE';

-- The tables that OdbcDb's and OracleDb's own CREATE statements would make, in their shape.
CREATE DATABASE IF NOT EXISTS custom;
GRANT ALL ON custom.* TO 'selderio'@'%';
CREATE TABLE IF NOT EXISTS custom.galvoto_barcode_egais (
    egais_seq INT AUTO_INCREMENT PRIMARY KEY,
    rvc INT,
    uws INT,
    empl INT,
    datetime DATETIME DEFAULT CURRENT_TIMESTAMP,
    excise_code VARCHAR(150));

CREATE DATABASE IF NOT EXISTS GALVOTO_DEV;
GRANT ALL ON GALVOTO_DEV.* TO 'selderio'@'%';
CREATE TABLE IF NOT EXISTS GALVOTO_DEV.GALVOTO_BARCODE_EGAIS (
    EGAIS_SEQ INT AUTO_INCREMENT PRIMARY KEY,
    RVC INT NOT NULL,
    UWS INT NOT NULL,
    EMPL INT NOT NULL,
    DATETIME TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
    EXCISE_CODE VARCHAR(150));
