-- SQL Server stand-in: T-SQL compatibility layer for PostgreSQL (loaded into every database, master included).
-- Functions and operators that T-SQL has and PostgreSQL lacks live in schema tsql (on the stand-in's search path:
-- dbo, tsql, pg_catalog, public); INFORMATION_SCHEMA.TABLES/COLUMNS answer with SQL Server type names.
-- Catalog views (sys.*) can be added by further sql/0*.sql files the same way.
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS tsql;

-- string + string, and bit compared with 0/1
CREATE OPERATOR tsql.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = pg_catalog.textcat);
CREATE FUNCTION tsql.bool_eq_int(boolean, integer) RETURNS boolean IMMUTABLE LANGUAGE sql AS 'SELECT $1 = ($2 <> 0)';
CREATE FUNCTION tsql.int_eq_bool(integer, boolean) RETURNS boolean IMMUTABLE LANGUAGE sql AS 'SELECT $2 = ($1 <> 0)';
CREATE FUNCTION tsql.bool_ne_int(boolean, integer) RETURNS boolean IMMUTABLE LANGUAGE sql AS 'SELECT $1 <> ($2 <> 0)';
CREATE FUNCTION tsql.int_ne_bool(integer, boolean) RETURNS boolean IMMUTABLE LANGUAGE sql AS 'SELECT $2 <> ($1 <> 0)';
CREATE OPERATOR tsql.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql.bool_eq_int);
CREATE OPERATOR tsql.= (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql.int_eq_bool);
CREATE OPERATOR tsql.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql.bool_ne_int);
CREATE OPERATOR tsql.<> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = tsql.int_ne_bool);

-- 0/1 can be stored into a bit column (INSERT ... VALUES/SELECT, UPDATE ... SET) as in T-SQL
UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;

-- SUM over int stays int, as in T-SQL
CREATE AGGREGATE tsql.sum(integer) (SFUNC = int4pl, STYPE = integer);

CREATE FUNCTION tsql.len(text) RETURNS integer IMMUTABLE LANGUAGE sql AS 'SELECT length(rtrim($1))';
CREATE FUNCTION tsql.charindex(text, text, integer DEFAULT 1) RETURNS integer IMMUTABLE LANGUAGE sql
    AS 'SELECT CASE WHEN position(lower($1) in lower(substr($2, $3))) = 0 THEN 0 ELSE position(lower($1) in lower(substr($2, $3))) + $3 - 1 END';
CREATE FUNCTION tsql.round(double precision, integer) RETURNS double precision IMMUTABLE LANGUAGE sql
    AS 'SELECT round($1::numeric, $2)::double precision';

-- date parts as DATEADD / DATEDIFF / DATEPART name them
CREATE FUNCTION tsql.datepart_unit(text) RETURNS text IMMUTABLE LANGUAGE sql AS $$
    SELECT CASE lower($1)
        WHEN 'year' THEN 'year' WHEN 'yy' THEN 'year' WHEN 'yyyy' THEN 'year'
        WHEN 'quarter' THEN 'quarter' WHEN 'qq' THEN 'quarter' WHEN 'q' THEN 'quarter'
        WHEN 'month' THEN 'month' WHEN 'mm' THEN 'month' WHEN 'm' THEN 'month'
        WHEN 'dayofyear' THEN 'doy' WHEN 'dy' THEN 'doy' WHEN 'y' THEN 'doy'
        WHEN 'day' THEN 'day' WHEN 'dd' THEN 'day' WHEN 'd' THEN 'day'
        WHEN 'week' THEN 'week' WHEN 'wk' THEN 'week' WHEN 'ww' THEN 'week'
        WHEN 'weekday' THEN 'dow' WHEN 'dw' THEN 'dow'
        WHEN 'hour' THEN 'hour' WHEN 'hh' THEN 'hour'
        WHEN 'minute' THEN 'minute' WHEN 'mi' THEN 'minute' WHEN 'n' THEN 'minute'
        WHEN 'second' THEN 'second' WHEN 'ss' THEN 'second' WHEN 's' THEN 'second'
        WHEN 'millisecond' THEN 'milliseconds' WHEN 'ms' THEN 'milliseconds'
        ELSE lower($1) END $$;

CREATE FUNCTION tsql.dateadd(text, numeric, timestamp) RETURNS timestamp IMMUTABLE LANGUAGE sql AS $$
    SELECT CASE tsql.datepart_unit($1)
        WHEN 'quarter' THEN $3 + (trunc($2) * 3) * interval '1 month'
        WHEN 'doy' THEN $3 + trunc($2) * interval '1 day'
        WHEN 'dow' THEN $3 + trunc($2) * interval '1 day'
        ELSE $3 + trunc($2) * ('1 ' || tsql.datepart_unit($1))::interval END $$;

CREATE FUNCTION tsql.datediff(text, timestamp, timestamp) RETURNS integer IMMUTABLE LANGUAGE sql AS $$
    SELECT CASE tsql.datepart_unit($1)
        WHEN 'year' THEN extract(year FROM $3) - extract(year FROM $2)
        WHEN 'quarter' THEN (extract(year FROM $3) - extract(year FROM $2)) * 4 + extract(quarter FROM $3) - extract(quarter FROM $2)
        WHEN 'month' THEN (extract(year FROM $3) - extract(year FROM $2)) * 12 + extract(month FROM $3) - extract(month FROM $2)
        WHEN 'week' THEN (date_trunc('week', $3 + interval '1 day')::date - date_trunc('week', $2 + interval '1 day')::date) / 7
        WHEN 'hour' THEN extract(epoch FROM date_trunc('hour', $3) - date_trunc('hour', $2)) / 3600
        WHEN 'minute' THEN extract(epoch FROM date_trunc('minute', $3) - date_trunc('minute', $2)) / 60
        WHEN 'second' THEN extract(epoch FROM date_trunc('second', $3) - date_trunc('second', $2))
        WHEN 'milliseconds' THEN extract(epoch FROM $3 - $2) * 1000
        ELSE $3::date - $2::date END::integer $$;

CREATE FUNCTION tsql.datepart(text, timestamp) RETURNS integer IMMUTABLE LANGUAGE sql AS $$
    SELECT CASE tsql.datepart_unit($1)
        WHEN 'year' THEN extract(year FROM $2) WHEN 'quarter' THEN extract(quarter FROM $2)
        WHEN 'month' THEN extract(month FROM $2) WHEN 'doy' THEN extract(doy FROM $2)
        WHEN 'day' THEN extract(day FROM $2) WHEN 'week' THEN extract(week FROM $2)
        WHEN 'dow' THEN extract(dow FROM $2) + 1 WHEN 'hour' THEN extract(hour FROM $2)
        WHEN 'minute' THEN extract(minute FROM $2) WHEN 'second' THEN floor(extract(second FROM $2))
        ELSE extract(milliseconds FROM $2) END::integer $$;

CREATE FUNCTION tsql.datename(text, timestamp) RETURNS text IMMUTABLE LANGUAGE sql AS $$
    SELECT CASE tsql.datepart_unit($1) WHEN 'month' THEN to_char($2, 'FMMonth') WHEN 'dow' THEN to_char($2, 'FMDay')
        ELSE tsql.datepart($1, $2)::text END $$;

-- FORMAT(value, .NET format string)
CREATE FUNCTION tsql.format(timestamp, text) RETURNS text IMMUTABLE LANGUAGE sql AS $$
    SELECT to_char($1,
        replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(replace(
            CASE $2 WHEN 'd' THEN 'MM/dd/yyyy' WHEN 'D' THEN 'dddd, MMMM d, yyyy' WHEN 'g' THEN 'MM/dd/yyyy h:mm tt' ELSE $2 END,
            'yyyy', 'YYYY'), 'yy', 'YY'), 'MMMM', 'FMMonth'), 'MMM', 'Mon'), 'dddd', 'FMDay'), 'ddd', 'Dy'),
            'dd', 'DD'), 'HH', 'HH24'), 'hh', 'HH12'), 'mm', 'MI'), 'ss', 'SS'), 'tt', 'AM'), 'h:', 'FMHH12:')) $$;

CREATE FUNCTION tsql.format(numeric, text) RETURNS text IMMUTABLE LANGUAGE sql AS $$
    SELECT CASE
        WHEN $2 ~ '^[NnCcPpFf][0-9]*$' THEN
            (CASE WHEN upper(left($2, 1)) = 'C' THEN '$' ELSE '' END) ||
            trim(to_char(CASE WHEN upper(left($2, 1)) = 'P' THEN $1 * 100 ELSE $1 END,
                CASE WHEN upper(left($2, 1)) = 'F' THEN 'FM999999999999990' ELSE 'FM999,999,999,999,990' END ||
                CASE WHEN coalesce(nullif(substr($2, 2), ''), CASE WHEN upper(left($2, 1)) = 'P' THEN '2' ELSE '2' END)::int > 0
                     THEN '.' || repeat('0', coalesce(nullif(substr($2, 2), ''), '2')::int) ELSE '' END)) ||
            (CASE WHEN upper(left($2, 1)) = 'P' THEN ' %' ELSE '' END)
        ELSE trim(to_char($1, 'FM' || replace(replace($2, '#', '9'), ',', ','))) END $$;
CREATE FUNCTION tsql.format(double precision, text) RETURNS text IMMUTABLE LANGUAGE sql AS 'SELECT tsql.format($1::numeric, $2)';
CREATE FUNCTION tsql.format(bigint, text) RETURNS text IMMUTABLE LANGUAGE sql AS 'SELECT tsql.format($1::numeric, $2)';

-- CONVERT(type, value, style)
CREATE FUNCTION tsql.convert_style(timestamp, integer) RETURNS text IMMUTABLE LANGUAGE sql AS $$
    SELECT to_char($1, CASE $2
        WHEN 101 THEN 'MM/DD/YYYY' WHEN 1 THEN 'MM/DD/YY' WHEN 103 THEN 'DD/MM/YYYY' WHEN 3 THEN 'DD/MM/YY'
        WHEN 110 THEN 'MM-DD-YYYY' WHEN 112 THEN 'YYYYMMDD' WHEN 23 THEN 'YYYY-MM-DD' WHEN 108 THEN 'HH24:MI:SS'
        WHEN 120 THEN 'YYYY-MM-DD HH24:MI:SS' WHEN 20 THEN 'YYYY-MM-DD HH24:MI:SS'
        WHEN 121 THEN 'YYYY-MM-DD HH24:MI:SS.MS' WHEN 126 THEN 'YYYY-MM-DD"T"HH24:MI:SS.MS'
        ELSE 'Mon DD YYYY HH12:MIAM' END) $$;
CREATE FUNCTION tsql.convert_style(numeric, integer) RETURNS text IMMUTABLE LANGUAGE sql AS 'SELECT $1::text';
CREATE FUNCTION tsql.convert_style(text, integer) RETURNS text IMMUTABLE LANGUAGE sql AS 'SELECT $1';

-- metadata functions
CREATE FUNCTION tsql.object_id(text, text DEFAULT NULL) RETURNS integer STABLE LANGUAGE sql AS $$
    SELECT c.oid::bigint::integer
    FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace,
         (SELECT replace(replace($1, '[', ''), ']', '') AS full) f
    WHERE lower(c.relname) = lower(split_part(f.full, '.', CASE WHEN f.full LIKE '%.%' THEN 2 ELSE 1 END))
      AND lower(n.nspname) = lower(CASE WHEN f.full LIKE '%.%' THEN split_part(f.full, '.', 1) ELSE 'dbo' END)
      AND (CASE upper(trim(coalesce($2, ''))) WHEN 'U' THEN c.relkind IN ('r', 'p') WHEN 'V' THEN c.relkind = 'v'
           WHEN '' THEN c.relkind IN ('r', 'p', 'v', 'm', 'i', 'S') ELSE false END)
    LIMIT 1 $$;

CREATE FUNCTION tsql.col_length(text, text) RETURNS integer STABLE LANGUAGE sql AS $$
    SELECT (CASE
        WHEN t.typname IN ('varchar', 'bpchar') AND a.atttypmod > 0 THEN (a.atttypmod - 4) * 2
        WHEN t.typname IN ('text', 'bytea', 'varchar') THEN -1
        WHEN t.typname = 'uuid' THEN 16 WHEN t.typname = 'bool' THEN 1 WHEN t.typname = 'date' THEN 3
        WHEN t.typname = 'numeric' THEN 9
        ELSE t.typlen END)::integer
    FROM pg_attribute a JOIN pg_type t ON t.oid = a.atttypid
    WHERE a.attrelid = tsql.object_id($1)::oid AND lower(a.attname) = lower($2) AND a.attnum > 0 AND NOT a.attisdropped $$;

-- a stand-in may keep its databases under a prefix (tsql.database_prefix); SQL Server names leave it out
CREATE FUNCTION tsql.db_name(integer DEFAULT NULL) RETURNS text STABLE LANGUAGE sql AS $$
    SELECT CASE WHEN $1 IS NULL THEN coalesce(nullif(current_setting('tsql.database_name', true), ''), current_database())
        ELSE (SELECT substr(datname, length(coalesce(current_setting('tsql.database_prefix', true), '')) + 1)
              FROM pg_database WHERE oid = $1::oid) END $$;
CREATE FUNCTION tsql.db_id(text DEFAULT NULL) RETURNS integer STABLE LANGUAGE sql AS $$
    SELECT oid::bigint::integer FROM pg_database
    WHERE CASE WHEN $1 IS NULL THEN datname = current_database()
          ELSE lower(datname) = lower(coalesce(current_setting('tsql.database_prefix', true), '') || $1) END $$;

CREATE FUNCTION tsql.serverproperty(text) RETURNS text STABLE LANGUAGE sql AS $$
    SELECT CASE lower($1)
        WHEN 'productversion' THEN '16.0.2000.5' WHEN 'productlevel' THEN 'RTM'
        WHEN 'productmajorversion' THEN '16'
        WHEN 'edition' THEN 'Developer Edition (64-bit)'
        WHEN 'engineedition' THEN CASE WHEN current_setting('server_version_num')::int >= 120000 THEN '3' ELSE '2' END   -- online rebuilds: REINDEX CONCURRENTLY
        WHEN 'machinename' THEN 'SQLSTANDIN' WHEN 'servername' THEN 'SQLSTANDIN'
        WHEN 'collation' THEN 'SQL_Latin1_General_CP1_CI_AS' WHEN 'ishadrenabled' THEN '0'
        WHEN 'isclustered' THEN '0' WHEN 'isfulltextinstalled' THEN '0'
        ELSE NULL END $$;

-- INFORMATION_SCHEMA with SQL Server type names
CREATE SCHEMA "INFORMATION_SCHEMA";
CREATE VIEW "INFORMATION_SCHEMA"."TABLES" AS
    SELECT tsql.db_name()::varchar(128) AS "TABLE_CATALOG", table_schema::varchar(128) AS "TABLE_SCHEMA",
           table_name::varchar(128) AS "TABLE_NAME",
           (CASE table_type WHEN 'VIEW' THEN 'VIEW' ELSE 'BASE TABLE' END)::varchar(10) AS "TABLE_TYPE"
    FROM information_schema.tables
    WHERE table_schema NOT IN ('pg_catalog', 'information_schema', 'tsql', 'INFORMATION_SCHEMA', 'sys');

CREATE VIEW "INFORMATION_SCHEMA"."COLUMNS" AS
    SELECT tsql.db_name()::varchar(128) AS "TABLE_CATALOG", table_schema::varchar(128) AS "TABLE_SCHEMA",
           table_name::varchar(128) AS "TABLE_NAME", column_name::varchar(128) AS "COLUMN_NAME",
           ordinal_position::integer AS "ORDINAL_POSITION", column_default::varchar(4000) AS "COLUMN_DEFAULT",
           is_nullable::varchar(3) AS "IS_NULLABLE",
           (CASE udt_name
                WHEN 'uuid' THEN 'uniqueidentifier' WHEN 'bool' THEN 'bit' WHEN 'int2' THEN 'smallint'
                WHEN 'int4' THEN 'int' WHEN 'int8' THEN 'bigint' WHEN 'numeric' THEN 'decimal'
                WHEN 'float8' THEN 'float' WHEN 'float4' THEN 'real' WHEN 'varchar' THEN 'nvarchar'
                WHEN 'text' THEN 'nvarchar' WHEN 'bpchar' THEN 'nchar' WHEN 'date' THEN 'date'
                WHEN 'timestamp' THEN 'datetime2' WHEN 'timestamptz' THEN 'datetimeoffset'
                WHEN 'bytea' THEN 'varbinary' WHEN 'time' THEN 'time' ELSE udt_name END)::varchar(128) AS "DATA_TYPE",
           (CASE WHEN udt_name IN ('text', 'bytea') THEN -1 ELSE character_maximum_length END)::integer AS "CHARACTER_MAXIMUM_LENGTH",
           (CASE udt_name WHEN 'int2' THEN 5 WHEN 'int4' THEN 10 WHEN 'int8' THEN 19 WHEN 'float8' THEN 53 WHEN 'float4' THEN 24
                ELSE numeric_precision END)::smallint AS "NUMERIC_PRECISION",
           (CASE WHEN udt_name IN ('int2', 'int4', 'int8') THEN 0 ELSE numeric_scale END)::integer AS "NUMERIC_SCALE",
           (CASE WHEN udt_name IN ('varchar', 'text', 'bpchar') THEN 'SQL_Latin1_General_CP1_CI_AS' END)::varchar(128) AS "COLLATION_NAME"
    FROM information_schema.columns
    WHERE table_schema NOT IN ('pg_catalog', 'information_schema', 'tsql', 'INFORMATION_SCHEMA', 'sys');
