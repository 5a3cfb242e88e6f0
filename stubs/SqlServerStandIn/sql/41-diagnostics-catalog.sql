-- SQL Server stand-in: the files, storage, index-health, missing-index, wait and request views the Database Manager
-- and Diagnostics read, and the maintenance the Diagnostics repair tools run, answered from PostgreSQL's own catalog,
-- statistics and extensions (pg_freespacemap, pgstattuple, amcheck). Builds on sys.tables / sys.indexes /
-- sys.pg_indexes / sys.pg_relations of 40-schema-catalog.sql (same object_id and index_id).
--   sys.database_files      the database's files (ROWS) and the write-ahead log (LOG), sizes in 8 KB pages
--   FILEPROPERTY(f, 'SpaceUsed')  data pages not free in the free space map / log written since the last checkpoint
--   sys.partitions          one per index (heap or clustered = the table), rows = live rows of the table statistics
--   sys.allocation_units    the pages of the relations that hold each index (in-row data, LOB data = TOAST)
--   sys.dm_db_index_physical_stats  B-tree leaf fragmentation and pages (pgstatindex)
--   sys.dm_db_missing_index_*      foreign-key columns no index leads with, on tables read by sequential scans
--   sys.dm_os_wait_stats    I/O, log and checkpoint time of the cluster's statistics, and current lock waits
--   sys.dm_exec_requests / sys.dm_exec_sql_text  the active statements of pg_stat_activity
--   sp_updatestats          ANALYZE;  DBCC CHECKDB: amcheck over every table and B-tree index;  DBCC SHRINKFILE of the
--                           log: CHECKPOINT (the stand-in runs DBCC NAME as the function dbcc_name)
CREATE SCHEMA IF NOT EXISTS sys;
CREATE EXTENSION IF NOT EXISTS pg_freespacemap SCHEMA tsql;
CREATE EXTENSION IF NOT EXISTS pgstattuple SCHEMA tsql;
CREATE EXTENSION IF NOT EXISTS amcheck SCHEMA tsql;

-- read timings for dm_os_wait_stats
DO $$ BEGIN EXECUTE format('ALTER DATABASE %I SET track_io_timing = on', current_database()); END $$;

-- free 8 KB pages of a relation, as its free space map records them
CREATE FUNCTION tsql.free_pages(regclass) RETURNS bigint STABLE LANGUAGE sql AS $$
    SELECT coalesce(sum(avail), 0)::bigint / 8192 FROM tsql.pg_freespace($1) $$;

CREATE VIEW sys.database_files AS
    SELECT 1 AS file_id, tsql.db_name()::varchar(128) AS name,
           (current_setting('data_directory') || '/base/' || d.oid)::varchar(260) AS physical_name,
           0::smallint AS type, 'ROWS'::varchar(60) AS type_desc, 0::smallint AS state, 'ONLINE'::varchar(60) AS state_desc,
           (pg_database_size(d.oid) / 8192)::integer AS size, -1 AS max_size, 8192 AS growth, false AS is_percent_growth
    FROM pg_database d WHERE d.datname = current_database()
    UNION ALL
    SELECT 2, (tsql.db_name() || '_log')::varchar(128), (current_setting('data_directory') || '/pg_wal')::varchar(260),
           1::smallint, 'LOG', 0::smallint, 'ONLINE',
           (SELECT coalesce(sum(size), 0) / 8192 FROM pg_ls_waldir())::integer, -1, 8192, false;

-- FILEPROPERTY(file, 'SpaceUsed'): pages in use of a file of sys.database_files
CREATE FUNCTION tsql.fileproperty(text, text) RETURNS integer STABLE LANGUAGE sql AS $$
    SELECT CASE WHEN lower($2) <> 'spaceused' THEN NULL
                WHEN f.type = 0 THEN f.size - (SELECT coalesce(sum(tsql.free_pages(c.oid)), 0)
                                               FROM pg_class c WHERE c.relkind IN ('r', 'i', 't', 'm') AND c.relpersistence = 'p')::integer
                ELSE least(f.size, pg_wal_lsn_diff(pg_current_wal_lsn(), (pg_control_checkpoint()).redo_lsn)::bigint / 8192)::integer END
    FROM sys.database_files f WHERE lower(f.name) = lower($1) $$;

-- the PostgreSQL relations holding the pages of each index: a heap or clustered index is the table (and its TOAST
-- table as LOB data), a clustered index also its primary key's B-tree
CREATE VIEW sys.pg_index_relations AS
    SELECT i.object_id, i.index_id, r.oid AS relid, 1::smallint AS type
    FROM sys.indexes i JOIN sys.pg_relations r ON r.oid::bigint::integer = i.object_id
    WHERE i.index_id IN (0, 1) AND r.relkind IN ('r', 'p')
    UNION ALL
    SELECT i.object_id, i.index_id, c.reltoastrelid, 2::smallint
    FROM sys.indexes i JOIN pg_class c ON c.oid::bigint::integer = i.object_id
    WHERE i.index_id IN (0, 1) AND c.reltoastrelid <> 0
    UNION ALL
    SELECT x.indrelid::bigint::integer, x.index_id::integer, x.indexrelid, 1::smallint
    FROM sys.pg_indexes x;

CREATE VIEW sys.partitions AS
    SELECT ((i.object_id::bigint << 16) | i.index_id) AS partition_id, i.object_id, i.index_id, 1 AS partition_number,
           ((i.object_id::bigint << 16) | i.index_id) AS hobt_id, coalesce(s.n_live_tup, 0)::bigint AS rows,
           0::smallint AS data_compression, 'NONE'::varchar(60) AS data_compression_desc
    FROM sys.indexes i
    JOIN pg_class c ON c.oid::bigint::integer = i.object_id AND c.relkind IN ('r', 'p')
    LEFT JOIN pg_stat_user_tables s ON s.relid = c.oid;

CREATE VIEW sys.allocation_units AS
    SELECT ((p.partition_id << 2) | r.type) AS allocation_unit_id, r.type,
           (CASE r.type WHEN 1 THEN 'IN_ROW_DATA' ELSE 'LOB_DATA' END)::varchar(60) AS type_desc,
           p.partition_id AS container_id, 1 AS data_space_id,
           sum(g.total)::bigint AS total_pages, sum(g.total - g.free)::bigint AS used_pages,
           sum(CASE WHEN c.relkind = 'i' THEN 0 ELSE g.total - g.free END)::bigint AS data_pages
    FROM sys.partitions p
    JOIN sys.pg_index_relations r ON r.object_id = p.object_id AND r.index_id = p.index_id
    JOIN pg_class c ON c.oid = r.relid
    CROSS JOIN LATERAL (SELECT (pg_relation_size(r.relid, 'main') + pg_relation_size(r.relid, 'fsm')
                                + pg_relation_size(r.relid, 'vm')) / 8192 AS total,
                               least(tsql.free_pages(r.relid), pg_relation_size(r.relid, 'main') / 8192) AS free) g
    GROUP BY p.partition_id, r.type;

-- fragmentation of the B-trees (pgstatindex's leaf fragmentation); a heap has none
CREATE FUNCTION tsql.btree_stats(regclass) RETURNS TABLE (tree_level integer, leaf_pages bigint, leaf_fragmentation double precision)
STABLE LANGUAGE plpgsql AS $$
BEGIN
    IF EXISTS (SELECT 1 FROM pg_class c JOIN pg_am a ON a.oid = c.relam WHERE c.oid = $1 AND a.amname = 'btree') THEN
        RETURN QUERY SELECT s.tree_level, s.leaf_pages, s.leaf_fragmentation FROM tsql.pgstatindex($1) s;
    END IF;
END $$;

CREATE FUNCTION sys.dm_db_index_physical_stats(integer, integer, integer, integer, text)
RETURNS TABLE (database_id integer, object_id integer, index_id integer, partition_number integer,
               index_type_desc varchar(60), alloc_unit_type_desc varchar(60), index_depth smallint, index_level smallint,
               avg_fragmentation_in_percent double precision, fragment_count bigint,
               avg_fragment_size_in_pages double precision, page_count bigint)
STABLE LANGUAGE sql AS $$
    SELECT tsql.db_id(), i.object_id, i.index_id, 1, i.type_desc, 'IN_ROW_DATA'::varchar(60),
           coalesce(s.tree_level + 1, 1)::smallint, 0::smallint,
           coalesce(nullif(s.leaf_fragmentation, 'NaN'), 0),
           coalesce(s.leaf_pages, pg_relation_size(r.relid) / 8192),
           1::double precision,
           (pg_relation_size(r.relid) / 8192)::bigint
    FROM sys.indexes i
    JOIN sys.pg_index_relations r ON r.object_id = i.object_id AND r.index_id = i.index_id AND r.type = 1
    JOIN pg_class c ON c.oid = r.relid
    LEFT JOIN LATERAL tsql.btree_stats(r.relid) s ON true
    WHERE ($1 IS NULL OR $1 = tsql.db_id()) AND ($2 IS NULL OR i.object_id = $2) AND ($3 IS NULL OR i.index_id = $3)
      AND ($4 IS NULL OR $4 = 1)
      AND (c.relkind = 'i' OR NOT EXISTS (SELECT 1 FROM sys.pg_index_relations o
                                            WHERE o.object_id = i.object_id AND o.index_id = i.index_id AND o.relid <> r.relid
                                              AND o.type = 1)) $$;

-- missing indexes: foreign keys whose columns lead no index, on tables that sequential scans read
CREATE VIEW sys.pg_missing_indexes AS
    SELECT k.oid::bigint::integer AS index_handle, k.conrelid AS relid,
           string_agg('[' || a.attname || ']', ', ' ORDER BY c.ord) AS equality_columns,
           s.seq_scan, s.idx_scan, s.seq_tup_read, s.idx_tup_fetch
    FROM pg_constraint k
    JOIN sys.pg_relations r ON r.oid = k.conrelid
    JOIN pg_stat_user_tables s ON s.relid = k.conrelid
    CROSS JOIN LATERAL unnest(k.conkey) WITH ORDINALITY AS c(attnum, ord)
    JOIN pg_attribute a ON a.attrelid = k.conrelid AND a.attnum = c.attnum
    WHERE k.contype = 'f' AND s.seq_scan > 0
      AND NOT EXISTS (SELECT 1 FROM pg_index i WHERE i.indrelid = k.conrelid
                        AND (i.indkey::int2[])[0:cardinality(k.conkey) - 1] @> k.conkey
                        AND (i.indkey::int2[])[0:cardinality(k.conkey) - 1] <@ k.conkey)
    GROUP BY k.oid, k.conrelid, s.seq_scan, s.idx_scan, s.seq_tup_read, s.idx_tup_fetch;

CREATE VIEW sys.dm_db_missing_index_details AS
    SELECT m.index_handle, tsql.db_id() AS database_id, m.relid::bigint::integer AS object_id,
           ('[' || tsql.db_name() || '].[' || n.nspname || '].[' || c.relname || ']')::varchar(4000) AS statement,
           m.equality_columns::varchar(4000) AS equality_columns, NULL::varchar(4000) AS inequality_columns,
           NULL::varchar(4000) AS included_columns
    FROM sys.pg_missing_indexes m JOIN pg_class c ON c.oid = m.relid JOIN pg_namespace n ON n.oid = c.relnamespace;

CREATE VIEW sys.dm_db_missing_index_groups AS
    SELECT m.index_handle AS index_group_handle, m.index_handle FROM sys.pg_missing_indexes m;

CREATE VIEW sys.dm_db_missing_index_group_stats AS
    SELECT m.index_handle AS group_handle, m.seq_scan AS unique_compiles, 0::bigint AS user_seeks, m.seq_scan AS user_scans,
           NULL::timestamp AS last_user_seek, NULL::timestamp AS last_user_scan,
           (m.seq_tup_read::double precision / greatest(m.seq_scan, 1)) AS avg_total_user_cost,
           (100.0 * m.seq_tup_read / greatest(m.seq_tup_read + coalesce(m.idx_tup_fetch, 0), 1))::double precision AS avg_user_impact
    FROM sys.pg_missing_indexes m;

-- waits: time the cluster spent reading and writing data pages, writing the log and checkpointing, and the lock
-- waits going on now; only waits that took time
CREATE VIEW sys.dm_os_wait_stats AS
    SELECT w.wait_type::varchar(60) AS wait_type, w.tasks::bigint AS waiting_tasks_count, w.ms::bigint AS wait_time_ms,
           w.max_ms::bigint AS max_wait_time_ms, 0::bigint AS signal_wait_time_ms
    FROM (
        SELECT 'PAGEIOLATCH_SH' AS wait_type, sum(blks_read) AS tasks, sum(blk_read_time) AS ms, max(blk_read_time) AS max_ms
        FROM pg_stat_database
        UNION ALL
        SELECT 'PAGEIOLATCH_EX', (SELECT buffers_backend FROM pg_stat_bgwriter), sum(blk_write_time), max(blk_write_time)
        FROM pg_stat_database
        UNION ALL
        SELECT 'WRITELOG', wal_sync, wal_write_time + wal_sync_time, wal_write_time + wal_sync_time FROM pg_stat_wal
        UNION ALL
        SELECT 'IO_COMPLETION', checkpoints_timed + checkpoints_req, checkpoint_write_time + checkpoint_sync_time,
               checkpoint_write_time + checkpoint_sync_time
        FROM pg_stat_bgwriter
        UNION ALL
        SELECT 'LCK_M_X', count(*), sum(extract(epoch FROM now() - state_change) * 1000), max(extract(epoch FROM now() - state_change) * 1000)
        FROM pg_stat_activity WHERE wait_event_type = 'Lock'
    ) w
    WHERE w.ms::bigint > 0;

-- requests: the statements running now (a handle is the backend's process id)
CREATE VIEW sys.dm_exec_requests AS
    SELECT a.pid AS session_id, 0 AS request_id, a.query_start::timestamp AS start_time,
           (CASE WHEN a.wait_event_type IN ('Lock', 'LWLock', 'IO', 'IPC', 'Timeout') THEN 'suspended' ELSE 'running' END)::varchar(30) AS status,
           upper(split_part(ltrim(a.query), ' ', 1))::varchar(32) AS command,
           int4send(a.pid) AS sql_handle, 0 AS statement_start_offset, -1 AS statement_end_offset,
           a.datid::bigint::integer AS database_id,
           coalesce((pg_blocking_pids(a.pid))[1], 0) AS blocking_session_id,
           a.wait_event::varchar(60) AS wait_type,
           (CASE WHEN a.wait_event IS NULL THEN 0 ELSE extract(epoch FROM now() - a.state_change) * 1000 END)::integer AS wait_time,
           (extract(epoch FROM now() - a.query_start) * 1000)::integer AS cpu_time,
           (extract(epoch FROM now() - a.query_start) * 1000)::integer AS total_elapsed_time,
           0::bigint AS logical_reads, 0::bigint AS reads, 0::bigint AS writes
    FROM pg_stat_activity a
    WHERE a.state = 'active' AND a.backend_type = 'client backend';

CREATE FUNCTION sys.dm_exec_sql_text(bytea)
RETURNS TABLE (dbid integer, objectid integer, number smallint, encrypted boolean, text text)
STABLE LANGUAGE sql AS $$
    SELECT a.datid::bigint::integer, NULL::integer, NULL::smallint, false, a.query
    FROM pg_stat_activity a WHERE int4send(a.pid) = $1 $$;

-- QUOTENAME / SCHEMA_NAME / PARSENAME, for the object names the maintenance statements are built from
CREATE FUNCTION tsql.quotename(text) RETURNS text IMMUTABLE LANGUAGE sql AS $$ SELECT '[' || replace($1, ']', ']]') || ']' $$;
CREATE FUNCTION tsql.schema_name(integer) RETURNS varchar(128) STABLE LANGUAGE sql AS $$ SELECT name FROM sys.schemas WHERE schema_id = $1 $$;
CREATE FUNCTION tsql.parsename(text, integer) RETURNS text IMMUTABLE LANGUAGE sql
    AS $$ SELECT nullif(replace(replace(reverse(split_part(reverse($1), '.', $2)), '[', ''), ']', ''), '') $$;

-- DATALENGTH: bytes of an nvarchar value
CREATE OR REPLACE FUNCTION tsql.datalength(text) RETURNS integer IMMUTABLE LANGUAGE sql AS 'SELECT 2 * length($1)';

-- EXEC sp_updatestats
CREATE FUNCTION tsql.sp_updatestats() RETURNS void LANGUAGE plpgsql AS $$ BEGIN ANALYZE; END $$;

-- DBCC CHECKDB: every table's heap and every B-tree (with all heap tuples present in it) checked by amcheck
CREATE FUNCTION tsql.dbcc_checkdb() RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    r record;
    problem text;
BEGIN
    FOR r IN SELECT c.oid, c.relname FROM pg_class c JOIN sys.pg_relations p ON p.oid = c.oid WHERE c.relkind = 'r' LOOP
        SELECT string_agg(v.msg, '; ') INTO problem FROM tsql.verify_heapam(r.oid) v;
        IF problem IS NOT NULL THEN
            RAISE EXCEPTION 'Table error: table ''%'': %', r.relname, problem;
        END IF;
    END LOOP;
    FOR r IN SELECT i.indexrelid FROM pg_index i JOIN sys.pg_relations p ON p.oid = i.indrelid
             JOIN pg_class c ON c.oid = i.indexrelid JOIN pg_am a ON a.oid = c.relam WHERE a.amname = 'btree' LOOP
        PERFORM tsql.bt_index_check(r.indexrelid, true);
    END LOOP;
END $$;

-- DBCC SHRINKFILE (file [, option]): the log (the write-ahead log) is released by a checkpoint; a data file's free
-- pages only by VACUUM, which cannot run in a function, so it stays as it is. Answers the file's sizes afterwards.
CREATE FUNCTION tsql.dbcc_shrinkfile(text, text DEFAULT NULL)
RETURNS TABLE ("DbId" integer, "FileId" integer, "CurrentSize" integer, "MinimumSize" integer, "UsedPages" integer, "EstimatedPages" integer)
LANGUAGE plpgsql AS $$
BEGIN
    IF NOT EXISTS (SELECT 1 FROM sys.database_files f WHERE lower(f.name) = lower($1)) THEN
        RAISE EXCEPTION 'Could not locate file ''%'' for database ''%'' in sys.database_files.', $1, tsql.db_name();
    END IF;
    IF EXISTS (SELECT 1 FROM sys.database_files f WHERE lower(f.name) = lower($1) AND f.type = 1) THEN
        CHECKPOINT;
    END IF;
    RETURN QUERY SELECT tsql.db_id(), f.file_id, f.size, 0, tsql.fileproperty(f.name, 'SpaceUsed'), tsql.fileproperty(f.name, 'SpaceUsed')
                 FROM sys.database_files f WHERE lower(f.name) = lower($1);
END $$;
