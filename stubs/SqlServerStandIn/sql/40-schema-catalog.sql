-- SQL Server stand-in: the SQL Server catalog views the Schema Inspector reads - sys.schemas, sys.objects, sys.tables,
-- sys.columns, sys.types, sys.indexes, sys.index_columns, sys.foreign_keys, sys.foreign_key_columns and the legacy
-- dbo.sysobjects - answered from PostgreSQL's own catalog (pg_namespace, pg_class, pg_attribute, pg_index,
-- pg_constraint) for the database's own schemas, with names spelled as the DDL spells them.
-- object_id is the pg_class (or pg_constraint) oid, schema_id the pg_namespace oid, as tsql.object_id answers.
-- PostgreSQL types are reported under the SQL Server type they stand for (see the header of 10-schema.sql).
-- Indexes: the primary key is the clustered index (index_id 1); a table without one is a heap (index_id 0);
-- the other indexes follow from index_id 2.
CREATE SCHEMA IF NOT EXISTS sys;

-- schemas the program's objects live in (not PostgreSQL's, nor the stand-in's own)
CREATE VIEW sys.schemas AS
    SELECT n.nspname::varchar(128) AS name, n.oid::bigint::integer AS schema_id, 1 AS principal_id
    FROM pg_namespace n
    WHERE n.nspname NOT LIKE 'pg\_%' AND n.nspname NOT IN ('information_schema', 'INFORMATION_SCHEMA', 'tsql', 'sys');

-- SCHEMA_ID(name): that schema's schema_id (without a name, the default schema dbo's)
CREATE FUNCTION tsql.schema_id(text DEFAULT NULL) RETURNS integer STABLE LANGUAGE sql AS $$
    SELECT schema_id FROM sys.schemas WHERE lower(name) = lower(coalesce($1, 'dbo')) $$;

-- tables and views of those schemas, but for views marked 'SQL Server system view' (dbo.sysobjects below)
CREATE VIEW sys.pg_relations AS
    SELECT c.oid, c.relname, c.relkind, c.relnamespace
    FROM pg_class c JOIN sys.schemas s ON s.schema_id = c.relnamespace::bigint::integer
    WHERE c.relkind IN ('r', 'p', 'v')
      AND obj_description(c.oid, 'pg_class') IS DISTINCT FROM 'SQL Server system view';

CREATE VIEW sys.objects AS
    SELECT r.relname::varchar(128) AS name, r.oid::bigint::integer AS object_id, NULL::integer AS principal_id,
           r.relnamespace::bigint::integer AS schema_id, 0 AS parent_object_id,
           (CASE WHEN r.relkind = 'v' THEN 'V' ELSE 'U' END)::char(2) AS type,
           (CASE WHEN r.relkind = 'v' THEN 'VIEW' ELSE 'USER_TABLE' END)::varchar(60) AS type_desc,
           false AS is_ms_shipped, false AS is_published, false AS is_schema_published
    FROM sys.pg_relations r
    UNION ALL
    SELECT k.conname::varchar(128), k.oid::bigint::integer, NULL::integer,
           k.connamespace::bigint::integer, k.conrelid::bigint::integer,
           (CASE k.contype WHEN 'p' THEN 'PK' WHEN 'u' THEN 'UQ' WHEN 'f' THEN 'F' ELSE 'C' END)::char(2),
           (CASE k.contype WHEN 'p' THEN 'PRIMARY_KEY_CONSTRAINT' WHEN 'u' THEN 'UNIQUE_CONSTRAINT'
                           WHEN 'f' THEN 'FOREIGN_KEY_CONSTRAINT' ELSE 'CHECK_CONSTRAINT' END)::varchar(60),
           false, false, false
    FROM pg_constraint k JOIN sys.pg_relations r ON r.oid = k.conrelid
    WHERE k.contype IN ('p', 'u', 'f', 'c');

CREATE VIEW sys.tables AS
    SELECT o.name, o.object_id, o.principal_id, o.schema_id, o.parent_object_id, o.type, o.type_desc,
           o.is_ms_shipped, o.is_published, o.is_schema_published
    FROM sys.objects o
    WHERE o.type = 'U';

-- SQL Server's built-in types, and the alias type sysname over nvarchar (its own user_type_id)
CREATE VIEW sys.types AS
    SELECT t.name::varchar(128) AS name, t.system_type_id,
           (CASE t.name WHEN 'sysname' THEN 256 ELSE t.system_type_id END) AS user_type_id, 4 AS schema_id,
           NULL::integer AS principal_id, t.max_length::smallint AS max_length, t.precision::smallint AS precision,
           t.scale::smallint AS scale, true AS is_nullable, false AS is_user_defined, false AS is_assembly_type
    FROM (VALUES ('image', 34, 16, 0, 0), ('text', 35, 16, 0, 0), ('uniqueidentifier', 36, 16, 0, 0),
                 ('date', 40, 3, 10, 0), ('time', 41, 5, 16, 7), ('datetime2', 42, 8, 27, 7),
                 ('datetimeoffset', 43, 10, 34, 7), ('tinyint', 48, 1, 3, 0), ('smallint', 52, 2, 5, 0),
                 ('int', 56, 4, 10, 0), ('smalldatetime', 58, 4, 16, 0), ('real', 59, 4, 24, 0),
                 ('money', 60, 8, 19, 4), ('datetime', 61, 8, 23, 3), ('float', 62, 8, 53, 0),
                 ('sql_variant', 98, 8016, 0, 0), ('ntext', 99, 16, 0, 0), ('bit', 104, 1, 1, 0),
                 ('decimal', 106, 17, 38, 38), ('numeric', 108, 17, 38, 38), ('smallmoney', 122, 4, 10, 4),
                 ('bigint', 127, 8, 19, 0), ('varbinary', 165, 8000, 0, 0), ('varchar', 167, 8000, 0, 0),
                 ('binary', 173, 8000, 0, 0), ('char', 175, 8000, 0, 0), ('timestamp', 189, 8, 0, 0),
                 ('nvarchar', 231, 8000, 0, 0), ('nchar', 239, 8000, 0, 0), ('xml', 241, -1, 0, 0),
                 ('sysname', 231, 256, 0, 0))
         AS t(name, system_type_id, max_length, precision, scale);

-- columns of tables and views, each PostgreSQL type as the SQL Server type it stands for
CREATE VIEW sys.columns AS
    SELECT a.attrelid::bigint::integer AS object_id, a.attname::varchar(128) AS name, a.attnum::integer AS column_id,
           m.system_type_id, m.system_type_id AS user_type_id, m.max_length::smallint AS max_length,
           m.precision::smallint AS precision, m.scale::smallint AS scale,
           NOT a.attnotnull AS is_nullable, a.attidentity <> '' AS is_identity, a.attgenerated <> '' AS is_computed
    FROM pg_attribute a
    JOIN sys.pg_relations r ON r.oid = a.attrelid
    JOIN pg_type t ON t.oid = a.atttypid
    CROSS JOIN LATERAL (SELECT
        CASE WHEN t.typname = 'numeric' AND a.atttypmod > 0 THEN ((a.atttypmod - 4) >> 16) & 65535 ELSE 18 END AS p,
        CASE WHEN t.typname = 'numeric' AND a.atttypmod > 0 THEN (a.atttypmod - 4) & 65535 ELSE 0 END AS s) n
    CROSS JOIN LATERAL (SELECT * FROM (VALUES (CASE t.typname
        WHEN 'uuid' THEN 36 WHEN 'int4' THEN 56 WHEN 'int8' THEN 127 WHEN 'int2' THEN 52 WHEN 'bool' THEN 104
        WHEN 'numeric' THEN 106 WHEN 'float8' THEN 62 WHEN 'float4' THEN 59 WHEN 'date' THEN 40 WHEN 'time' THEN 41
        WHEN 'timestamp' THEN CASE a.atttypmod WHEN 3 THEN 61 WHEN 0 THEN 58 ELSE 42 END
        WHEN 'timestamptz' THEN 43 WHEN 'varchar' THEN 231 WHEN 'text' THEN 231 WHEN 'bpchar' THEN 239
        WHEN 'bytea' THEN 165 WHEN 'xml' THEN 241 ELSE 98 END,
        CASE WHEN t.typname IN ('varchar', 'bpchar') AND a.atttypmod > 0 THEN (a.atttypmod - 4) * 2
             WHEN t.typname IN ('varchar', 'text', 'bytea', 'xml') THEN -1
             WHEN t.typname = 'numeric' THEN CASE WHEN n.p <= 9 THEN 5 WHEN n.p <= 19 THEN 9 WHEN n.p <= 28 THEN 13 ELSE 17 END
             WHEN t.typname = 'timestamp' AND a.atttypmod = 0 THEN 4
             WHEN t.typname = 'timestamptz' THEN 10 WHEN t.typname = 'date' THEN 3 WHEN t.typname = 'time' THEN 5
             WHEN t.typname = 'uuid' THEN 16 WHEN t.typname = 'bool' THEN 1 WHEN t.typlen > 0 THEN t.typlen ELSE 8016 END,
        CASE WHEN t.typname = 'numeric' THEN n.p WHEN t.typname = 'int4' THEN 10 WHEN t.typname = 'int8' THEN 19
             WHEN t.typname = 'int2' THEN 5 WHEN t.typname = 'bool' THEN 1 WHEN t.typname = 'float8' THEN 53
             WHEN t.typname = 'float4' THEN 24 WHEN t.typname = 'date' THEN 10
             WHEN t.typname = 'timestamp' THEN CASE a.atttypmod WHEN 3 THEN 23 WHEN 0 THEN 16 ELSE 27 END
             WHEN t.typname = 'timestamptz' THEN 34 WHEN t.typname = 'time' THEN 16 ELSE 0 END,
        CASE WHEN t.typname = 'numeric' THEN n.s
             WHEN t.typname = 'timestamp' THEN CASE a.atttypmod WHEN 3 THEN 3 WHEN 0 THEN 0 ELSE 7 END
             WHEN t.typname IN ('timestamptz', 'time') THEN 7 ELSE 0 END))
        AS v(system_type_id, max_length, precision, scale)) m
    WHERE a.attnum > 0 AND NOT a.attisdropped;

-- the indexes of those tables with the index_id SQL Server would give them
CREATE VIEW sys.pg_indexes AS
    SELECT i.indrelid, i.indexrelid, i.indisunique, i.indisprimary, i.indpred, i.indkey, i.indoption, i.indnkeyatts,
           k.contype,
           CASE WHEN i.indisprimary THEN 1
                ELSE 1 + row_number() OVER (PARTITION BY i.indrelid, i.indisprimary ORDER BY i.indexrelid) END AS index_id
    FROM pg_index i
    JOIN sys.pg_relations r ON r.oid = i.indrelid
    LEFT JOIN pg_constraint k ON k.conindid = i.indexrelid AND k.conrelid = i.indrelid AND k.contype IN ('p', 'u');

CREATE VIEW sys.indexes AS
    SELECT x.indrelid::bigint::integer AS object_id, c.relname::varchar(128) AS name, x.index_id::integer AS index_id,
           (CASE WHEN x.indisprimary THEN 1 ELSE 2 END)::smallint AS type,
           (CASE WHEN x.indisprimary THEN 'CLUSTERED' ELSE 'NONCLUSTERED' END)::varchar(60) AS type_desc,
           x.indisunique AS is_unique, 1 AS data_space_id, false AS ignore_dup_key,
           x.indisprimary AS is_primary_key, coalesce(x.contype = 'u', false) AS is_unique_constraint,
           0::smallint AS fill_factor, false AS is_padded, false AS is_disabled, false AS is_hypothetical,
           true AS allow_row_locks, true AS allow_page_locks,
           x.indpred IS NOT NULL AS has_filter, pg_get_expr(x.indpred, x.indrelid)::varchar(4000) AS filter_definition
    FROM sys.pg_indexes x JOIN pg_class c ON c.oid = x.indexrelid
    UNION ALL
    SELECT r.oid::bigint::integer, NULL, 0, 0::smallint, 'HEAP', false, 1, false, false, false, 0::smallint,
           false, false, false, true, true, false, NULL
    FROM sys.pg_relations r
    WHERE r.relkind IN ('r', 'p') AND NOT EXISTS (SELECT 1 FROM pg_index i WHERE i.indrelid = r.oid AND i.indisprimary);

CREATE VIEW sys.index_columns AS
    SELECT x.indrelid::bigint::integer AS object_id, x.index_id::integer AS index_id, k.ord::integer AS index_column_id,
           k.attnum::integer AS column_id,
           (CASE WHEN k.ord <= x.indnkeyatts THEN k.ord ELSE 0 END)::smallint AS key_ordinal,
           0::smallint AS partition_ordinal,
           (k.ord <= x.indnkeyatts AND (x.indoption[k.ord - 1] & 1) = 1) AS is_descending_key,
           k.ord > x.indnkeyatts AS is_included_column
    FROM sys.pg_indexes x
    CROSS JOIN LATERAL unnest(x.indkey::int2[]) WITH ORDINALITY AS k(attnum, ord)
    WHERE k.attnum > 0;

CREATE VIEW sys.foreign_keys AS
    SELECT k.conname::varchar(128) AS name, k.oid::bigint::integer AS object_id, NULL::integer AS principal_id,
           k.connamespace::bigint::integer AS schema_id, k.conrelid::bigint::integer AS parent_object_id,
           'F'::char(2) AS type, 'FOREIGN_KEY_CONSTRAINT'::varchar(60) AS type_desc,
           k.confrelid::bigint::integer AS referenced_object_id, x.index_id::integer AS key_index_id,
           false AS is_disabled, NOT k.convalidated AS is_not_trusted,
           a.del AS delete_referential_action,
           (CASE a.del WHEN 1 THEN 'CASCADE' WHEN 2 THEN 'SET_NULL' WHEN 3 THEN 'SET_DEFAULT' ELSE 'NO_ACTION' END)::varchar(60)
               AS delete_referential_action_desc,
           a.upd AS update_referential_action,
           (CASE a.upd WHEN 1 THEN 'CASCADE' WHEN 2 THEN 'SET_NULL' WHEN 3 THEN 'SET_DEFAULT' ELSE 'NO_ACTION' END)::varchar(60)
               AS update_referential_action_desc
    FROM pg_constraint k
    JOIN sys.pg_relations r ON r.oid = k.conrelid
    CROSS JOIN LATERAL (SELECT (CASE k.confdeltype WHEN 'c' THEN 1 WHEN 'n' THEN 2 WHEN 'd' THEN 3 ELSE 0 END)::smallint AS del,
                               (CASE k.confupdtype WHEN 'c' THEN 1 WHEN 'n' THEN 2 WHEN 'd' THEN 3 ELSE 0 END)::smallint AS upd) a
    LEFT JOIN sys.pg_indexes x ON x.indexrelid = k.conindid
    WHERE k.contype = 'f';

CREATE VIEW sys.foreign_key_columns AS
    SELECT k.oid::bigint::integer AS constraint_object_id, c.ord::integer AS constraint_column_id,
           k.conrelid::bigint::integer AS parent_object_id, c.parent_column::integer AS parent_column_id,
           k.confrelid::bigint::integer AS referenced_object_id, c.referenced_column::integer AS referenced_column_id
    FROM pg_constraint k
    JOIN sys.pg_relations r ON r.oid = k.conrelid
    CROSS JOIN LATERAL unnest(k.conkey, k.confkey) WITH ORDINALITY AS c(parent_column, referenced_column, ord)
    WHERE k.contype = 'f';

-- SQL Server 2000's sysobjects, still readable as dbo.sysobjects
CREATE VIEW dbo.sysobjects AS
    SELECT o.name, o.object_id AS id, o.type AS xtype, o.schema_id AS uid, o.parent_object_id AS parent_obj,
           o.type
    FROM sys.objects o;
COMMENT ON VIEW dbo.sysobjects IS 'SQL Server system view';

-- the keys between a bid's tables that RenvaLin's database declares, and indexes on them (the sample DDL above gives
-- only the primary keys); NOT VALID: rows loaded before are not checked, as WITH NOCHECK
ALTER TABLE dbo."Bid" ADD CONSTRAINT "FK_Bid_BidProject" FOREIGN KEY ("BidProjectUid") REFERENCES dbo."BidProject" ("Uid") NOT VALID;
ALTER TABLE dbo."BidTotal" ADD CONSTRAINT "FK_BidTotal_Bid" FOREIGN KEY ("BidUid") REFERENCES dbo."Bid" ("Uid") NOT VALID;
ALTER TABLE dbo."BidItem" ADD CONSTRAINT "FK_BidItem_Bid" FOREIGN KEY ("BidUid") REFERENCES dbo."Bid" ("Uid") NOT VALID;
ALTER TABLE dbo."BidItemLaborRow" ADD CONSTRAINT "FK_BidItemLaborRow_BidItem" FOREIGN KEY ("ItemUid") REFERENCES dbo."BidItem" ("Uid") NOT VALID;
ALTER TABLE dbo."BidGCItem" ADD CONSTRAINT "FK_BidGCItem_Bid" FOREIGN KEY ("BidUid") REFERENCES dbo."Bid" ("Uid") NOT VALID;
ALTER TABLE dbo."GCSettings" ADD CONSTRAINT "FK_GCSettings_Bid" FOREIGN KEY ("BidUid") REFERENCES dbo."Bid" ("Uid") NOT VALID;
ALTER TABLE dbo."BidLaborClass" ADD CONSTRAINT "FK_BidLaborClass_Bid" FOREIGN KEY ("BidUid") REFERENCES dbo."Bid" ("Uid") NOT VALID;
ALTER TABLE dbo."BidLaborClassItem" ADD CONSTRAINT "FK_BidLaborClassItem_BidLaborClass"
    FOREIGN KEY ("LaborClassUid") REFERENCES dbo."BidLaborClass" ("Uid") NOT VALID;
CREATE INDEX "IX_Bid_BidProjectUid" ON dbo."Bid" ("BidProjectUid");
CREATE INDEX "IX_BidItem_BidUid" ON dbo."BidItem" ("BidUid");
CREATE INDEX "IX_BidGCItem_BidUid_Order" ON dbo."BidGCItem" ("BidUid", "Order");
