-- Banco do hospital no PostgreSQL, por ODBC, no lugar do SAP MaxDB (e do Oracle ou do SQL Server):
-- só as tabelas e colunas que UtilService e DownloadService consultam.

-- documentos assinados: cdg_texto é o PKCS7 em base64 entre as linhas BEGIN/END
create table if not exists cdg (
    cdg_serie   integer not null,
    cdg_num     integer not null,
    cdg_pac_reg varchar(20),
    cdg_texto   text,
    cdg_formato varchar(10),
    cdg_titulo  varchar(100),
    cdg_cax_id  integer,
    primary key (cdg_serie, cdg_num)
);

-- outro banco onde está o texto de um documento (cdg_cax_id)
create table if not exists cax (
    cax_id         integer primary key,
    cax_servername varchar(100),
    cax_bd_name    varchar(100),
    cax_bd_usr     varchar(100),
    cax_bd_pwd     varchar(100),
    cax_dbparm     varchar(200),
    cax_dbms       varchar(10)
);

create table if not exists rcl (
    rcl_pac       integer,
    rcl_tpcod     varchar(10),
    rcl_cod       varchar(20),
    rcl_dthr      timestamp,
    rcl_cdg_serie integer,
    rcl_cdg_num   integer
);

create table if not exists apm (
    apm_pac       integer,
    apm_hsp       integer,
    apm_num       integer,
    apm_cdg_serie integer,
    apm_cdg_num   integer
);

create table if not exists pex (
    pex_pac       integer,
    pex_dthr      timestamp,
    pex_cdg_serie integer,
    pex_cdg_num   integer
);
