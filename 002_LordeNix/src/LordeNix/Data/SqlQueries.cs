/*
 * Keeps the program's SQL Server statements as string constants on one static class. They fall
 * into dashboard aggregates, server and index diagnostics, G.C. item pricing, labor rate grids
 * with their insert, update, sync and region-copy writes, material pricing, project and bid
 * detail, and report breakdowns. Nothing here opens a connection or runs a query. Callers bind the
 * named parameters the text uses, such as @bidUid, @uid, @regionUid, @classUid and @materialId.
 * Many bid queries drop soft-deleted bids with IsDeleted=0 and wrap SUM in ISNULL so an empty set
 * yields 0 instead of NULL. Bid type labels are spelled out separately in several queries, so
 * changing one label does not change the others.
 */
using System;
using System.Linq;

namespace LordeNix.Data
{
    // ═══════════════════════════════════════════════════════════════
    //  SQL QUERIES FOR RENVALIN FORMDB
    //
    //  BidTotal column names (sp_GetGrandTotalForBid source):
    //    LRealTotalAmount / LTotalAmount = Labor
    //    MRealTotalAmount / MTotalAmount = Material
    //    ERealTotalAmount / ETotalAmount = Equipment
    //    SRealTotalAmount / STotalAmount = Subcontractor
    //    ORealTotalAmount / OTotalAmount = Other
    //    RealTotalAmount  / TotalAmount  = Grand Total
    //  (NO separate Burden columns - burden is inside Labor)
    //
    //  BidGCItem container format:
    //    IsReoccurring=1 + GroupUid + SectionUid → Recurring
    //    IsReoccurring=0 + GroupUid only         → Non-Recurring
    //
    //  GCExpenseCalculationMethod:
    //    5 = Monthly (multiply by WorkDuration)
    //   Other = Quantity × UnitPrice directly
    // ═══════════════════════════════════════════════════════════════

    public static class SqlQueries
    {
        // ── GC RATES FOR BID — labor rates for a bid's regions + classes ──
        // Used by the GC renderer to look up G.C. Labor rates per class per region.
        // Joins the bid's labor regions with Base Labor Rate items.
        public const string CrewRatesForBid = @"
        SELECT
            blc.Uid                  AS ClassUid,
            blc.Name                 AS ClassName,
            blc.[Order]              AS ClassOrder,
            blc.IsOverTimeEnabled    AS OTEnabled,
            ISNULL(lr.Uid,  '00000000-0000-0000-0000-000000000000') AS RegionUid,
            ISNULL(lr.Name, '')      AS Region,
            ISNULL(lr.[Order], 999)  AS RegionOrder,
            ISNULL(base_r.RegularTimeVal, 0) AS RTRate,
            ISNULL(base_r.OverTimeVal,    0) AS OTRate,
            ISNULL(base_r.DoubleTimeVal,  0) AS DTRate,
            ISNULL(burden_r.Rate,         0) AS BurdenRate
        FROM dbo.BidLaborClass blc
        OUTER APPLY (
            SELECT TOP 1
                   RegularTimeVal, OverTimeVal, DoubleTimeVal, LaborRegionUid
            FROM   dbo.BidLaborClassItem
            WHERE  LaborClassUid = blc.Uid
              AND  ItemName      = 'Base Labor Rate'
            ORDER BY [Order]
        ) base_r
        LEFT JOIN dbo.LaborRegions lr ON lr.Uid = base_r.LaborRegionUid
        OUTER APPLY (
            SELECT TOP 1 Rate
            FROM   dbo.BidLaborClassItem
            WHERE  LaborClassUid = blc.Uid
              AND  ItemType      = 2          -- Burden row
            ORDER BY [Order]
        ) burden_r
        WHERE blc.BidUid = @bidUid
        ORDER BY ISNULL(lr.[Order], 999), blc.[Order]";
        // ── CREW / BID HEADER for GC crew summary ─────────────────────
        // Top-level bid info used by the GC renderer's "crew summary" matrix
        public const string CrewBidHeader = @"
        SELECT b.BidNo, b.BidName AS Name, b.IsActive
        FROM   dbo.Bid b
        WHERE  b.Uid = @bidUid";

        // ── DASHBOARD ─────────────────────────────────────────────
        public const string ProjectCount = "SELECT COUNT(*) FROM dbo.BidProject";
        /// <summary>
        /// Counts non-deleted bids whether or not they are active. ActiveBidCount adds IsActive=1
        /// to the same filter, and ProjectCount counts projects with no delete filter at all.
        /// </summary>
        public const string BidCount     = "SELECT COUNT(*) FROM dbo.Bid WHERE IsDeleted=0";
        /// <summary>
        /// Sums the grand-total column over non-deleted bids. SUM over no rows is NULL, so ISNULL
        /// turns an empty database into 0. A bid with no BidTotal row drops out of the inner join
        /// and adds nothing.
        /// </summary>
        public const string TotalBidValue= "SELECT ISNULL(SUM(bt.RealTotalAmount),0) FROM dbo.BidTotal bt JOIN dbo.Bid b ON bt.BidUid=b.Uid WHERE b.IsDeleted=0";
        /// <summary>
        /// A bid counts as won through its status row's IsWon flag, not through a column on the bid
        /// itself. The inner join to BidStatus leaves out bids whose status Uid matches no status
        /// row.
        /// </summary>
        public const string WonBidCount  = "SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid WHERE b.IsDeleted=0 AND bs.IsWon=1";
        /// <summary>
        /// Uses the same won filter as WonBidCount with the BidTotal join added. A won bid with no
        /// total row therefore counts in WonBidCount but adds nothing here.
        /// </summary>
        public const string WonBidValue  = "SELECT ISNULL(SUM(bt.RealTotalAmount),0) FROM dbo.BidTotal bt JOIN dbo.Bid b ON bt.BidUid=b.Uid JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid WHERE b.IsDeleted=0 AND bs.IsWon=1";
        /// <summary>
        /// Lost bids come from the IsLost status flag. A status with neither flag set is counted by
        /// neither this query nor WonBidCount; TopActiveBids uses that same both-flags-zero test to
        /// pick open bids.
        /// </summary>
        public const string LostBidCount = "SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid WHERE b.IsDeleted=0 AND bs.IsLost=1";
        /// <summary>
        /// Active is the bid's own IsActive flag and is independent of its status, so an active bid
        /// can also be counted as won or lost.
        /// </summary>
        public const string ActiveBidCount= "SELECT COUNT(*) FROM dbo.Bid WHERE IsDeleted=0 AND IsActive=1";
        /// <summary>
        /// Value side of ActiveBidCount: the grand totals of non-deleted active bids, or 0 when
        /// none match.
        /// </summary>
        public const string ActiveBidValue= "SELECT ISNULL(SUM(bt.RealTotalAmount),0) FROM dbo.BidTotal bt JOIN dbo.Bid b ON bt.BidUid=b.Uid WHERE b.IsDeleted=0 AND b.IsActive=1";
        /// <summary>
        /// The cutoff is declared as a date, so GETDATE() loses its time of day and the boundary
        /// falls at midnight 180 days back. A row edited 181 days ago counts; one edited 179 days
        /// ago does not. Only active rows of non-deleted bids count, which matches the filter and
        /// cutoff of StaleMaterials, the query that lists up to 200 of these rows.
        /// </summary>
        public const string StaleMaterialCount =
            "DECLARE @c date=DATEADD(DAY,-180,GETDATE()); " +
            "SELECT COUNT(*) FROM dbo.BidItemMaterialRow bmr JOIN dbo.BidItem bi ON bmr.ItemUid=bi.Uid JOIN dbo.Bid b ON bi.BidUid=b.Uid " +
            "WHERE b.IsDeleted=0 AND bmr.IsActive=1 AND bmr.EditDate<@c";
        /// <summary>
        /// Returns one row with three columns built from scalar subqueries, so no join can fan out
        /// the counts. Unlike TotalBidValue, V sums every BidTotal row without checking IsDeleted,
        /// so it can exceed that figure when deleted bids have totals.
        /// </summary>
        public const string DatabaseStats = "SELECT (SELECT COUNT(*) FROM dbo.BidProject) AS P, (SELECT COUNT(*) FROM dbo.Bid WHERE IsDeleted=0) AS B, (SELECT ISNULL(SUM(RealTotalAmount),0) FROM dbo.BidTotal) AS V";
        /// <summary>
        /// Returns one row of five category sums over non-deleted bids, each wrapped in ISNULL so
        /// an empty result gives zeros. It reads the same Real total columns that BidRecapDetail
        /// uses for its per-bid split.
        /// </summary>
        public const string CostBreakdown = @"SELECT
        ISNULL(SUM(bt.LRealTotalAmount),0) AS Labor,
        ISNULL(SUM(bt.MRealTotalAmount),0) AS Material,
        ISNULL(SUM(bt.ERealTotalAmount),0) AS Equipment,
        ISNULL(SUM(bt.SRealTotalAmount),0) AS Subcontract,
        ISNULL(SUM(bt.ORealTotalAmount),0) AS Other
        FROM dbo.BidTotal bt JOIN dbo.Bid b ON bt.BidUid=b.Uid WHERE b.IsDeleted=0";
        /// <summary>
        /// Groups by status name plus its won and lost flags, so two statuses sharing a name but
        /// differing in flags come out as separate rows with the same label. BidTotal is a left
        /// join, so a bid without totals still adds 1 to Count and 0 to Value. Bids whose status
        /// Uid matches no status row are left out.
        /// </summary>
        public const string BidsByStatus = "SELECT bs.Name AS Status, COUNT(*) AS Count,\n"
          + "        ISNULL(SUM(bt.RealTotalAmount),0) AS Value\n"
          + "        FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid\n"
          + "        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid\n"
          + "        WHERE b.IsDeleted=0 GROUP BY bs.Name, bs.IsWon, bs.IsLost ORDER BY bs.Name";
        /// <summary>
        /// Groups by the numeric BidTypeId, so each id gives one row. Ids 0–8 get fixed labels and
        /// any other id n is labelled 'Other (n)'; for example, id 12 gives 'Other (12)'. Rows sort
        /// by value, largest first. A bid without totals still counts toward Count, with value 0.
        /// </summary>
        public const string BidsByType = @"SELECT
        CASE b.BidTypeId WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
             WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
             WHEN 6 THEN 'Deduct Alt' WHEN 7 THEN 'Bid Item' WHEN 8 THEN 'Allowance'
             ELSE 'Other (' + CAST(b.BidTypeId AS VARCHAR) + ')' END AS Type,
        COUNT(*) AS Count, ISNULL(SUM(bt.RealTotalAmount),0) AS Value
        FROM dbo.Bid b LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
        WHERE b.IsDeleted=0 GROUP BY b.BidTypeId ORDER BY ISNULL(SUM(bt.RealTotalAmount),0) DESC";
        /// <summary>
        /// Starts from projects, so a sector whose projects have no live bids still appears with 0
        /// bids and value 0. The IsDeleted test sits in the join condition rather than in WHERE so
        /// those projects survive the left join. Projects with no class, or an unmatched class,
        /// fall into one 'Uncategorized' row because GROUP BY puts NULL names together.
        /// COUNT(DISTINCT b.Uid) ignores the NULL bid of an empty project. Only the ten largest
        /// sectors by value are returned.
        /// </summary>
        public const string BidsBySector = "SELECT TOP 10 ISNULL(bpc.Name,'Uncategorized') AS Sector,\n"
          + "        COUNT(DISTINCT b.Uid) AS Bids, ISNULL(SUM(bt.RealTotalAmount),0) AS Value\n"
          + "        FROM dbo.BidProject bp\n"
          + "        LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid\n"
          + "        LEFT JOIN dbo.Bid b ON bp.Uid=b.BidProjectUid AND b.IsDeleted=0\n"
          + "        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid\n"
          + "        GROUP BY bpc.Name ORDER BY ISNULL(SUM(bt.RealTotalAmount),0) DESC";
        /// <summary>
        /// Months come from the project's CreatedDate, not the bid's, so every bid is filed under
        /// the month its project was created. The window is the last 24 months from now, and a
        /// month with no such project is absent rather than zero. Grouping and sorting on the
        /// 'yyyy-MM' text gives chronological order because the year leads and the month is
        /// zero-padded. The inner join to Bid drops projects that have no live bid.
        /// </summary>
        public const string MonthlyTrend = "SELECT FORMAT(bp.CreatedDate,'yyyy-MM') AS Month,\n"
          + "        COUNT(DISTINCT b.Uid) AS Bids, ISNULL(SUM(bt.RealTotalAmount),0) AS Value\n"
          + "        FROM dbo.BidProject bp\n"
          + "        JOIN dbo.Bid b ON bp.Uid=b.BidProjectUid AND b.IsDeleted=0\n"
          + "        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid\n"
          + "        WHERE bp.CreatedDate >= DATEADD(month,-24,GETDATE())\n"
          + "        GROUP BY FORMAT(bp.CreatedDate,'yyyy-MM') ORDER BY FORMAT(bp.CreatedDate,'yyyy-MM')";

        /// <summary>
        /// Uses the same month buckets, 24-month window and project-creation dating as
        /// MonthlyTrend, without the BidTotal join. Since that join does not change a distinct bid
        /// count, the Bids figure here matches MonthlyTrend's for each month.
        /// </summary>
        public const string MonthlyBidCount = "SELECT FORMAT(bp.CreatedDate,'yyyy-MM') AS Month,\n"
          + "        COUNT(DISTINCT b.Uid) AS Bids\n"
          + "        FROM dbo.BidProject bp JOIN dbo.Bid b ON bp.Uid=b.BidProjectUid AND b.IsDeleted=0\n"
          + "        WHERE bp.CreatedDate >= DATEADD(month,-24,GETDATE())\n"
          + "        GROUP BY FORMAT(bp.CreatedDate,'yyyy-MM') ORDER BY FORMAT(bp.CreatedDate,'yyyy-MM')";
        /// <summary>
        /// Open bids are those whose status is neither won nor lost. The five largest by grand
        /// total are returned, and a missing BidTotal row is read as 0 for both display and
        /// ordering. The inner joins leave out bids lacking a project or a matching status row.
        /// </summary>
        public const string TopActiveBids = "SELECT TOP 5 b.Name AS Bid, bp.Name AS Project,\n"
          + "        bs.Name AS Status, ISNULL(bt.RealTotalAmount,0) AS Value\n"
          + "        FROM dbo.Bid b JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid\n"
          + "        JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid\n"
          + "        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid\n"
          + "        WHERE b.IsDeleted=0 AND bs.IsLost=0 AND bs.IsWon=0\n"
          + "        ORDER BY ISNULL(bt.RealTotalAmount,0) DESC";
        /// <summary>
        /// Returns the eight earliest due dates among non-deleted bids that have a due date set.
        /// There is no lower bound, so past due dates sort ahead of future ones. BidStatus is a
        /// left join here, so a bid without a matching status still appears, with a NULL Status.
        /// </summary>
        public const string UpcomingBids = "SELECT TOP 8 b.BidDueDate AS [Due],\n"
          + "        bp.Name AS Project, bs.Name AS Status, ISNULL(bt.RealTotalAmount,0) AS Value\n"
          + "        FROM dbo.Bid b JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid\n"
          + "        LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid\n"
          + "        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid\n"
          + "        WHERE b.IsDeleted=0 AND b.BidDueDate IS NOT NULL ORDER BY b.BidDueDate ASC";
        /// <summary>
        /// Both per-project figures are correlated subqueries rather than joins, so bid count and
        /// value cannot multiply each other. Bids counts every non-deleted bid; Active Value counts
        /// only active ones. Under the default null-concatenation behaviour, a missing first or
        /// last name, or no estimator at all, makes the joined name NULL, and ISNULL shows an empty
        /// string instead. The eight highest ProjectNum values are listed.
        /// </summary>
        public const string RecentProjects = "SELECT TOP 8 bp.ProjectNum AS [#], bp.Name AS Project,\n"
          + "        ISNULL(e.FirstName+' '+e.LastName,'') AS Estimator,\n"
          + "        (SELECT COUNT(*) FROM dbo.Bid b WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0) AS Bids,\n"
          + "        (SELECT ISNULL(SUM(bt.RealTotalAmount),0) FROM dbo.Bid b JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid\n"
          + "         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 AND b.IsActive=1) AS [Active Value]\n"
          + "        FROM dbo.BidProject bp LEFT JOIN dbo.Employee e ON bp.LeadEstimatorUid=e.Uid\n"
          + "        ORDER BY bp.ProjectNum DESC";

        /// <summary>
        /// Win % divides won bids by decided bids (won plus lost), not by all bids. For example, 3
        /// won and 1 lost gives ROUND(100.0*3/4) = 75, and an estimator with nothing decided gets 0
        /// instead of a divide-by-zero. The WHERE test on e.FirstName removes bids whose project
        /// has no matched estimator or a NULL first name, even though Employee is left-joined. Rows
        /// group by first and last name, so two employees with the same name share a row. The eight
        /// largest pipelines are returned.
        /// </summary>
        public const string EstimatorTable = @"SELECT TOP 8
        e.FirstName+' '+e.LastName AS Estimator,
        COUNT(DISTINCT b.Uid) AS Bids,
        SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
        SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
        CASE WHEN SUM(CASE WHEN bs.IsWon=1 OR bs.IsLost=1 THEN 1 ELSE 0 END)>0
            THEN CAST(ROUND(100.0*SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END)
                /SUM(CASE WHEN bs.IsWon=1 OR bs.IsLost=1 THEN 1 ELSE 0 END),0) AS int)
            ELSE 0 END AS [Win %],
        ISNULL(SUM(bt.RealTotalAmount),0) AS [Pipeline]
        FROM dbo.Bid b JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
        JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
        LEFT JOIN dbo.Employee e ON bp.LeadEstimatorUid=e.Uid
        WHERE b.IsDeleted=0 AND e.FirstName IS NOT NULL
        GROUP BY e.FirstName, e.LastName
        ORDER BY ISNULL(SUM(bt.RealTotalAmount),0) DESC";

        /// <summary>
        /// The IF checks that BidProject has a CompanyInfoUid column and that a CompanyInfo user
        /// table exists before querying. When either is absent, the batch produces no result set at
        /// all rather than an empty one. Otherwise it groups by company name, so companies sharing
        /// a name merge into one row, and keeps the ten largest by value. Projects without live
        /// bids still contribute a company row with 0 bids.
        /// </summary>
        public const string BidsByCompany = @"
        IF COL_LENGTH('dbo.BidProject','CompanyInfoUid') IS NOT NULL
          AND OBJECT_ID('dbo.CompanyInfo','U') IS NOT NULL
        BEGIN
            SELECT TOP 10 c.Name AS Company,
                COUNT(DISTINCT b.Uid) AS Bids,
                ISNULL(SUM(bt.RealTotalAmount),0) AS Value
            FROM dbo.BidProject bp
            JOIN dbo.CompanyInfo c ON bp.CompanyInfoUid=c.Uid
            LEFT JOIN dbo.Bid b ON bp.Uid=b.BidProjectUid AND b.IsDeleted=0
            LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
            WHERE bp.CompanyInfoUid IS NOT NULL
            GROUP BY c.Name ORDER BY ISNULL(SUM(bt.RealTotalAmount),0) DESC
        END";
        /// <summary>
        /// Sizes in sys.database_files are counts of 8 KB pages, so multiplying by 8.0 and dividing
        /// by 1024 gives MB; for example, 12,800 pages becomes 100.0 MB. Free space is allocated
        /// size minus FILEPROPERTY's SpaceUsed. Only the current database's files are covered, one
        /// row per file, with data and log files ordered by type.
        /// </summary>
        public const string DbSizeInfo = @"SELECT
        name AS [File], physical_name AS [Path],
        CAST(size * 8.0 / 1024 AS DECIMAL(10,1)) AS [Size MB],
        CAST(FILEPROPERTY(name,'SpaceUsed') * 8.0 / 1024 AS DECIMAL(10,1)) AS [Used MB],
        CAST((size - FILEPROPERTY(name,'SpaceUsed')) * 8.0 / 1024 AS DECIMAL(10,1)) AS [Free MB],
        type_desc AS [Type]
        FROM sys.database_files ORDER BY type";
        /// <summary>
        /// Sums total and used pages over every allocation unit of every index or heap of each user
        /// table (is_ms_shipped=0), then converts pages to MB as DbSizeInfo does; 256 pages is 2.00
        /// MB. Grouping is by table name together with the partition row count, and rows are listed
        /// by largest total size first.
        /// </summary>
        public const string TableSizes = @"SELECT
        t.name AS [Table],
        p.rows AS [Rows],
        CAST(SUM(a.total_pages) * 8.0 / 1024 AS DECIMAL(10,2)) AS [Total MB],
        CAST(SUM(a.used_pages)  * 8.0 / 1024 AS DECIMAL(10,2)) AS [Used MB]
        FROM sys.tables t
        JOIN sys.indexes i ON t.object_id=i.object_id
        JOIN sys.partitions p ON i.object_id=p.object_id AND i.index_id=p.index_id
        JOIN sys.allocation_units a ON p.partition_id=a.container_id
        WHERE t.is_ms_shipped=0
        GROUP BY t.name, p.rows
        ORDER BY SUM(a.total_pages) DESC";
        /// <summary>
        /// Uses the LIMITED scan mode of sys.dm_db_index_physical_stats on the current database.
        /// Only indexes over 5% fragmented and more than 100 pages appear, and heaps are left out
        /// because their index name is NULL. The advice reads 'REBUILD' above 30%, 'REORGANIZE'
        /// above 10% and 'OK' otherwise, so a 22.4% index shows REORGANIZE and a 7% one shows OK.
        /// The worst indexes come first.
        /// </summary>
        public const string IndexFragmentation = @"SELECT
        t.name AS [Table],
        i.name AS [Index],
        CAST(s.avg_fragmentation_in_percent AS DECIMAL(5,1)) AS [Frag %],
        s.page_count AS [Pages],
        CASE WHEN s.avg_fragmentation_in_percent > 30 THEN 'REBUILD'
             WHEN s.avg_fragmentation_in_percent > 10 THEN 'REORGANIZE'
             ELSE 'OK' END AS [Action]
        FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') s
        JOIN sys.tables t ON s.object_id=t.object_id
        JOIN sys.indexes i ON s.object_id=i.object_id AND s.index_id=i.index_id
        WHERE s.avg_fragmentation_in_percent > 5 AND s.page_count > 100
          AND i.name IS NOT NULL
        ORDER BY s.avg_fragmentation_in_percent DESC";
        /// <summary>
        /// Joins the three missing-index DMVs and builds a readable CREATE INDEX text for each
        /// suggestion. The index name is IX_ plus the last part of the statement's object name
        /// (PARSENAME part 1) plus the index handle, wrapped by QUOTENAME. Equality columns come
        /// first, and a comma is added only when both lists exist: [A] and [B] give ([A],[B]),
        /// while [B] alone gives ([B]). A NULL included_columns makes the INCLUDE clause NULL, and
        /// ISNULL then drops it. The top 20 by average impact are returned.
        /// </summary>
        public const string MissingIndexes = @"SELECT TOP 20
        mid.statement AS [Table],
        mid.equality_columns AS [Equality Cols],
        mid.inequality_columns AS [Inequality Cols],
        mid.included_columns AS [Include Cols],
        CAST(migs.avg_user_impact AS DECIMAL(5,1)) AS [Avg Impact %],
        migs.user_seeks AS [Seeks], migs.user_scans AS [Scans],
        'CREATE INDEX ' + QUOTENAME('IX_' + PARSENAME(mid.statement,1) + '_' + CAST(mid.index_handle AS VARCHAR(12)))
            + ' ON ' + mid.statement
            + ' (' + ISNULL(mid.equality_columns,'')
            + CASE WHEN mid.inequality_columns IS NOT NULL THEN
                CASE WHEN mid.equality_columns IS NOT NULL THEN ',' ELSE '' END
                + mid.inequality_columns ELSE '' END + ')'
            + ISNULL(' INCLUDE ('+mid.included_columns+')','') AS [Create Statement]
        FROM sys.dm_db_missing_index_groups mig
        JOIN sys.dm_db_missing_index_group_stats migs ON mig.index_group_handle=migs.group_handle
        JOIN sys.dm_db_missing_index_details mid ON mig.index_handle=mid.index_handle
        ORDER BY migs.avg_user_impact DESC";
        /// <summary>
        /// Lists running requests in the current database, excluding this query's own session,
        /// longest elapsed first. Elapsed and CPU times are milliseconds divided by 1000. The
        /// statement offsets are byte positions into Unicode text, hence the division by 2, and an
        /// end offset of -1 means the statement runs to the end of the batch. A start of 0 and an
        /// end of 38 yield the first 20 characters.
        /// </summary>
        public const string ActiveQueries = @"SELECT TOP 20
        r.session_id AS [SPID],
        CAST(r.total_elapsed_time/1000.0 AS DECIMAL(10,1)) AS [Elapsed Sec],
        CAST(r.cpu_time/1000.0 AS DECIMAL(10,1)) AS [CPU Sec],
        r.logical_reads AS [Logical Reads],
        r.status AS [Status],
        DB_NAME(r.database_id) AS [Database],
        SUBSTRING(qt.text, (r.statement_start_offset/2)+1,
            ((CASE r.statement_end_offset WHEN -1 THEN DATALENGTH(qt.text)
              ELSE r.statement_end_offset END - r.statement_start_offset)/2)+1) AS [Query]
        FROM sys.dm_exec_requests r
        CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) qt
        WHERE r.session_id <> @@SPID AND r.database_id = DB_ID()
        ORDER BY r.total_elapsed_time DESC";
        /// <summary>
        /// Reports server-wide wait totals accumulated since the counters were last cleared, with a
        /// fixed list of idle and background wait types removed. The window SUM is computed over
        /// every remaining row before TOP 15 applies. Pct is therefore each wait's share of all
        /// non-excluded waits, and the fifteen rows shown can add up to less than 100. Multiplying
        /// by 100.0 first keeps the division out of integer arithmetic.
        /// </summary>
        public const string WaitStats = @"SELECT TOP 15
        wait_type AS [Wait Type],
        CAST(wait_time_ms/1000.0 AS DECIMAL(12,1)) AS [Total Wait Sec],
        CAST(signal_wait_time_ms/1000.0 AS DECIMAL(12,1)) AS [Signal Wait Sec],
        waiting_tasks_count AS [Tasks],
        CAST(wait_time_ms * 100.0 / SUM(wait_time_ms) OVER() AS DECIMAL(5,1)) AS [Pct]
        FROM sys.dm_os_wait_stats
        WHERE wait_type NOT IN ('SLEEP_TASK','BROKER_TO_FLUSH','BROKER_TASK_STOP',
            'CLR_AUTO_EVENT','DISPATCHER_QUEUE_SEMAPHORE','FT_IFTS_SCHEDULER_IDLE_WAIT',
            'HADR_WORK_QUEUE','HADR_FILESTREAM_IOMGR_IOCOMPLETION','LAZYWRITER_SLEEP',
            'LOGMGR_QUEUE','ONDEMAND_TASK_QUEUE','REQUEST_FOR_DEADLOCK_SEARCH',
            'RESOURCE_QUEUE','SERVER_IDLE_CHECK','SLEEP_DBSTARTUP','SLEEP_DBRECOVER',
            'SLEEP_MASTERDBREADY','SLEEP_MASTERMDREADY','SLEEP_MASTERUPGRADED',
            'SLEEP_MSDBSTARTUP','SLEEP_SYSTEMTASK','SLEEP_TEMPDBSTARTUP',
            'SNI_HTTP_ACCEPT','SP_SERVER_DIAGNOSTICS_SLEEP','SQLTRACE_BUFFER_FLUSH',
            'SQLTRACE_INCREMENTAL_FLUSH_SLEEP','WAITFOR','XE_DISPATCHER_WAIT',
            'XE_TIMER_EVENT','BROKER_EVENTHANDLER','CHECKPOINT_QUEUE',
            'DBMIRROR_EVENTS_QUEUE','SQLTRACE_WAIT_ENTRIES','WAIT_XTP_OFFLINE_CKPT_NEW_LOG')
        ORDER BY wait_time_ms DESC";
        // Sync: read all existing rate cells (class × region × item)
        public const string SyncGetLaborRates = @"SELECT
        r.Name AS Region, mc.Name AS Class,
        i.ItemName AS RateItem, i.[Order] AS ItemOrder,
        i.RegularTimeVal AS Regular, i.OverTimeVal AS OT, i.DoubleTimeVal AS DT,
        i.Rate, mc.Uid AS ClassUid, r.Uid AS RegionUid
        FROM dbo.LaborRegions r
        CROSS JOIN dbo.MasterLaborClass mc
        LEFT JOIN dbo.MasterLaborClassItem i ON i.LaborClassUid=mc.Uid AND i.LaborRegionUid=r.Uid
        WHERE i.Uid IS NOT NULL
        ORDER BY r.Name, mc.Name, i.[Order]";
        // Sync: upsert one rate cell (insert or update)
        public const string SyncUpsertLaborRate = @"IF EXISTS (SELECT 1 FROM dbo.MasterLaborClassItem
            WHERE LaborClassUid=@classUid AND LaborRegionUid=@regionUid AND ItemName=@itemName)
        UPDATE dbo.MasterLaborClassItem
            SET RegularTimeVal=@regular, OverTimeVal=@ot, DoubleTimeVal=@dt, Rate=@rate
        WHERE LaborClassUid=@classUid AND LaborRegionUid=@regionUid AND ItemName=@itemName
        ELSE
        INSERT INTO dbo.MasterLaborClassItem
            (Uid, LaborClassUid, LaborRegionUid, ItemName, [Order], RegularTimeVal, OverTimeVal, DoubleTimeVal, Rate)
        VALUES (NEWID(), @classUid, @regionUid, @itemName, @itemOrder, @regular, @ot, @dt, @rate)";
        /// <summary>
        /// Returns one row per user database on the instance, with the four system databases
        /// excluded. Size sums every file of the database, data and log, from sys.master_files
        /// pages converted to whole MB. The left join keeps a database even if no file rows match,
        /// in which case its size is NULL.
        /// </summary>
        public const string ServerDatabases = @"SELECT
        d.name AS [Database],
        d.state_desc AS [State],
        CAST(SUM(mf.size) * 8.0 / 1024 AS DECIMAL(10,0)) AS [Size MB],
        d.recovery_model_desc AS [Recovery],
        d.create_date AS [Created]
        FROM sys.databases d
        LEFT JOIN sys.master_files mf ON d.database_id=mf.database_id
        WHERE d.name NOT IN ('master','tempdb','model','msdb')
        GROUP BY d.name, d.state_desc, d.recovery_model_desc, d.create_date
        ORDER BY d.name";
        /// <summary>
        /// Returns one row per column of each dbo base table, in table order and then ordinal
        /// order. RowCount is a correlated subquery over partitions with index_id 0 or 1, meaning
        /// the heap or clustered index, so each data row is counted once rather than once per
        /// nonclustered index. The same count repeats on every column row of that table. MaxLen is
        /// NULL for non-character types.
        /// </summary>
        public const string SchemaDump = @"
        SELECT
            t.TABLE_NAME                                AS TableName,
            c.COLUMN_NAME                               AS ColumnName,
            c.DATA_TYPE                                 AS DataType,
            c.CHARACTER_MAXIMUM_LENGTH                  AS MaxLen,
            c.ORDINAL_POSITION                          AS OrdPos,
            (SELECT SUM(p.rows)
             FROM sys.tables st
             JOIN sys.partitions p ON st.object_id=p.object_id AND p.index_id IN (0,1)
             WHERE st.name=t.TABLE_NAME AND st.schema_id=SCHEMA_ID('dbo')) AS [RowCount]
        FROM INFORMATION_SCHEMA.TABLES t
        JOIN INFORMATION_SCHEMA.COLUMNS c ON c.TABLE_NAME=t.TABLE_NAME AND c.TABLE_SCHEMA=t.TABLE_SCHEMA
        WHERE t.TABLE_SCHEMA='dbo' AND t.TABLE_TYPE='BASE TABLE'
        ORDER BY t.TABLE_NAME, c.ORDINAL_POSITION";
        /// <summary>
        /// Returns one row per dbo table with its row count, column count and a comma-separated
        /// column list in ordinal order. Row totals are pre-aggregated per object in a derived
        /// table over heap or clustered partitions before the columns are joined, so that join
        /// cannot multiply them. Columns are matched to their table by name within dbo. Largest
        /// tables come first.
        /// </summary>
        public const string TableInventory = @"
        SELECT
            st.name                                     AS TableName,
            p.RowTotal                                  AS [RowCount],
            COUNT(c.COLUMN_NAME)                        AS ColumnCount,
            STRING_AGG(c.COLUMN_NAME, ', ')
                WITHIN GROUP (ORDER BY c.ORDINAL_POSITION) AS Columns
        FROM sys.tables st
        JOIN (SELECT object_id, SUM(rows) AS RowTotal FROM sys.partitions WHERE index_id IN (0,1) GROUP BY object_id) p ON st.object_id=p.object_id
        JOIN INFORMATION_SCHEMA.COLUMNS c ON c.TABLE_NAME=st.name AND c.TABLE_SCHEMA='dbo'
        WHERE st.schema_id=SCHEMA_ID('dbo')
        GROUP BY st.name, p.RowTotal
        ORDER BY p.RowTotal DESC";
        // ═══════════════════════════════════════════════════════════════
        //  G.C. ITEMS
        // ═══════════════════════════════════════════════════════════════

        public const string GCSettingsForBid = @"SELECT TOP 1
        ISNULL(gs.Mobilication,     0) AS Mobilization,
        ISNULL(gs.WorkDuration,     0) AS WorkDuration,
        ISNULL(gs.CloseOutDuration, 0) AS CloseOut,
        ISNULL(NULLIF(gs.WorkWeek,  0), 5) AS WorkWeek,
        ISNULL(gs.Mobilication,0) + ISNULL(gs.WorkDuration,0)
            + ISNULL(gs.CloseOutDuration,0) AS TotalDuration
        FROM dbo.GCSettings gs WHERE gs.BidUid = @bidUid";

        public const string GCItemsForBid = @"SELECT
        gi.Uid,
        gi.IsReoccurring,
        ISNULL(grp.GroupName,  'Items') AS GroupName,
        ISNULL(grp.GroupOrder, 999)     AS GroupOrder,
        ISNULL(gi.[Order],     999)     AS ItemOrder,
        gi.GCLaborCalculationMethod     AS CalcMethod,
        gi.GCExpenseCalculationMethod   AS ExpMethod,
        gi.ExpenseDurationUOM           AS ExpDurUOM,
        -- Section code: BidFormatSection first, fall back to BidConditionGroup
        ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(bfs.SectionCode,''))), ''),
               NULLIF(LTRIM(RTRIM(ISNULL(bcg.SectionCaption,''))), '')) AS Code,
        ISNULL(gi.Description, '')      AS Item,
        ISNULL(gi.LaborQty, 0)            AS Qty,   -- RenvaLin uses LaborQty for ALL items
        ISNULL(uom.UOMName,   '')       AS UOM,
        -- Computed effective duration (RenvaLin shows 21.50 WK not raw 1)
        ISNULL(gi.LaborQty, 0)
          * CASE gi.LaborDurationUOM
              WHEN 0 THEN ISNULL(gs.WorkDuration,0) * ISNULL(NULLIF(gs.WorkWeek,0),5) * 4.3
              WHEN 1 THEN ISNULL(gs.WorkDuration,0) * 4.3
              WHEN 2 THEN ISNULL(gs.WorkDuration,0)
              WHEN 3 THEN ISNULL(gs.WorkDuration,0) / 12.0
              ELSE         ISNULL(gs.WorkDuration,0) * 4.3
            END                         AS DurQty,
        CASE gi.LaborDurationUOM
            WHEN 0 THEN 'Day' WHEN 1 THEN 'WK'
            WHEN 2 THEN 'MO'  WHEN 3 THEN 'Year' ELSE '' END AS DurUOM,
        ISNULL(gi.LaborHoursPer, 0)     AS HrsPerUOM,
        -- Non-Recurring fields
        ISNULL(gi.NonReocurringValueLaborAmount, 0) AS NRValue,
        ISNULL(gi.NonReocurringLaborPercent,     0) AS NRPctDays,
        ISNULL(gi.NonReocurringLaborDays,        0) AS NRDays,
        ISNULL(lc.LaborClassName, '')   AS LaborClass,
        ISNULL(lc.HourlyRate,     0)    AS Hourly,

        -- ── LABOR AMOUNT ──────────────────────────────────────────────────────
        CASE
          WHEN gi.IsReoccurring = 1
            THEN ISNULL(gi.LaborQty,0)
                 * CASE gi.LaborDurationUOM
                     WHEN 0 THEN ISNULL(gs.WorkDuration,0) * ISNULL(NULLIF(gs.WorkWeek,0),5) * 4.3
                     WHEN 1 THEN ISNULL(gs.WorkDuration,0) * 4.3
                     WHEN 2 THEN ISNULL(gs.WorkDuration,0)
                     WHEN 3 THEN ISNULL(gs.WorkDuration,0) / 12.0
                     ELSE        ISNULL(gs.WorkDuration,0) * 4.3
                   END
                 * ISNULL(gi.LaborHoursPer,0) * ISNULL(lc.HourlyRate,0)
          -- NR: LaborQty × NRValue (NRValue is the dollar amount per unit)
          ELSE ISNULL(gi.LaborQty,0) * ISNULL(gi.NonReocurringValueLaborAmount,0)
        END AS LAmt,

        -- ── EXPENSE UNIT PRICES ───────────────────────────────────────────────
        CASE WHEN gi.IsReoccurring=1 THEN ISNULL(gi.MaterialPrice, 0) ELSE ISNULL(gi.NonReocMaterialPrice, 0) END AS MUnit,
        CASE WHEN gi.IsReoccurring=1 THEN ISNULL(gi.EquipmentPrice,0) ELSE ISNULL(gi.NonReocEquipmentPrice,0) END AS EUnit,
        CASE WHEN gi.IsReoccurring=1 THEN ISNULL(gi.SubsPrice,     0) ELSE ISNULL(gi.NonReocSubsPrice,     0) END AS SUnit,
        CASE WHEN gi.IsReoccurring=1 THEN ISNULL(gi.OtherPrice,    0) ELSE ISNULL(gi.NonReocOtherPrice,    0) END AS OUnit,

        -- ── EXPENSE AMOUNTS ────────────────────────────────────────────────────
        -- Recurring Method=5: apply ExpenseDurationUOM duration multiplier
        --   (same UOM ladder as labor: Day=WorkDuration×WorkWeek×4.3, WK=×4.333, MO=×1, Year=÷12)
        -- Recurring other methods (rare): QtyAmount × UnitPrice flat
        -- Non-Recurring: use NonReoc* price columns, multiplied per GCExpenseCalculationMethod
        CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.MaterialPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             -- NR: LaborQty × NonReocPrice (LaborQty=0 means item not yet filled in)
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocMaterialPrice,0) END AS MAmt,

        CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.EquipmentPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocEquipmentPrice,0) END AS EAmt,

        CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.SubsPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocSubsPrice,0) END AS SAmt,

        CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.OtherPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocOtherPrice,0) END AS OAmt,

        -- ── ROW TOTAL = LAmt + MAmt + EAmt + SAmt + OAmt ──────────────────────
        -- LAmt (repeated inline to avoid SQL subquery ref limitations)
        CASE
          WHEN gi.IsReoccurring = 1
            THEN ISNULL(gi.LaborQty,0)
                 * CASE gi.LaborDurationUOM
                     WHEN 0 THEN ISNULL(gs.WorkDuration,0) * ISNULL(NULLIF(gs.WorkWeek,0),5) * 4.3
                     WHEN 1 THEN ISNULL(gs.WorkDuration,0) * 4.3
                     WHEN 2 THEN ISNULL(gs.WorkDuration,0)
                     WHEN 3 THEN ISNULL(gs.WorkDuration,0) / 12.0
                     ELSE        ISNULL(gs.WorkDuration,0) * 4.3
                   END
                 * ISNULL(gi.LaborHoursPer,0) * ISNULL(lc.HourlyRate,0)
          -- NR: LaborQty × NRValue (same as LAmt formula)
          ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocurringValueLaborAmount,0)
        END
        -- MAmt inline
        + CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.MaterialPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocMaterialPrice,0) END
        -- EAmt inline
        + CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.EquipmentPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocEquipmentPrice,0) END
        -- SAmt inline
        + CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.SubsPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocSubsPrice,0) END
        -- OAmt inline
        + CASE WHEN gi.IsReoccurring=1
               THEN ISNULL(gi.LaborQty,0)*ISNULL(gi.OtherPrice,0)
                    * CASE WHEN gi.GCExpenseCalculationMethod=5
                           THEN CASE gi.ExpenseDurationUOM
                                WHEN 0 THEN gs.WorkDuration * gs.WorkWeek * 4.3
                                WHEN 1 THEN gs.WorkDuration * 4.3
                                WHEN 2 THEN gs.WorkDuration
                                WHEN 3 THEN gs.WorkDuration / 12.0
                                ELSE 1.0 END
                           ELSE 1.0 END
             ELSE ISNULL(gi.LaborQty,0)*ISNULL(gi.NonReocOtherPrice,0) END
        AS Total

        FROM dbo.BidGCItem gi
        -- Every lookup is OUTER APPLY TOP 1 - zero risk of row multiplication
        OUTER APPLY (SELECT TOP 1 grp0.Name AS GroupName, grp0.[Order] AS GroupOrder
                     FROM dbo.BidGCItemGroup grp0 WHERE grp0.Uid=gi.GroupUid) grp
        OUTER APPLY (SELECT TOP 1 bfs0.Code AS SectionCode
                     FROM dbo.BidFormatSection bfs0 WHERE bfs0.Uid=gi.SectionUid) bfs
        OUTER APPLY (SELECT TOP 1 ISNULL(bcg0.Caption,bcg0.Name) AS SectionCaption
                     FROM dbo.BidConditionGroup bcg0 WHERE bcg0.Uid=gi.SectionUid) bcg
        OUTER APPLY (SELECT TOP 1 uom0.Name AS UOMName
                     FROM dbo.BidGCItemUOM uom0 WHERE uom0.Uid=gi.ExpenseUOMUid) uom
        OUTER APPLY (SELECT TOP 1
                         ISNULL(blc0.Name, ISNULL(mlc0.Name,'')) AS LaborClassName,
                         ISNULL((SELECT TOP 1 li.RegularTimeVal FROM dbo.BidLaborClassItem li
                                 WHERE li.LaborClassUid=gi.LaborClassUid ORDER BY li.[Order]),0) AS HourlyRate
                     FROM (SELECT 1 x) _
                     LEFT JOIN dbo.BidLaborClass blc0 ON blc0.Uid=gi.LaborClassUid
                     LEFT JOIN dbo.MasterLaborClass mlc0 ON mlc0.Uid=gi.LaborClassUid) lc
        OUTER APPLY (SELECT TOP 1
                         ISNULL(gs0.WorkDuration,0) AS WorkDuration,
                         ISNULL(NULLIF(gs0.WorkWeek,0),5) AS WorkWeek
                     FROM dbo.GCSettings gs0 WHERE gs0.BidUid=gi.BidUid) gs
        OUTER APPLY (SELECT ISNULL(SUM(c.Cost),0) AS LaborAmt
                     FROM dbo.BidGCItemCategoryCost c WHERE c.ItemUid=gi.Uid) cc
        WHERE gi.BidUid = @bidUid
        ORDER BY CASE WHEN gi.IsReoccurring=1 THEN 0 ELSE 1 END,
                 ISNULL(grp.GroupOrder,999), ISNULL(gi.[Order],999)";
        // ═══════════════════════════════════════════════════════════════
        //  G.C. LABOR / BILLING RATE MANAGEMENT
        // ═══════════════════════════════════════════════════════════════

        // Grid: one row per class × region combination with all rate items
        public const string LaborRegions = @"SELECT
        r.Name AS Region, r.[Order] AS RegionOrder,
        mc.Name AS [Labor Class], mc.[Order] AS ClassOrder,
        i.ItemName AS [Rate Item], i.[Order] AS ItemOrder,
        i.Rate, i.RegularTimeVal AS [Regular], i.OverTimeVal AS [OT], i.DoubleTimeVal AS [DT]
        FROM dbo.LaborRegions r
        CROSS JOIN dbo.MasterLaborClass mc
        LEFT JOIN dbo.MasterLaborClassItem i ON i.LaborClassUid=mc.Uid AND i.LaborRegionUid=r.Uid
        WHERE i.Uid IS NOT NULL
        ORDER BY r.[Order], mc.[Order], i.[Order]";

        public const string AllLaborRegions = @"SELECT Uid, Name, [Order]
        FROM dbo.LaborRegions ORDER BY [Order]";

        public const string AllLaborClasses = @"SELECT Uid, Name, [Order]
        FROM dbo.MasterLaborClass ORDER BY [Order]";

        // Rates for a specific class — pivot: one row per region, all items
        public const string LaborRatesForRegion = @"SELECT
        mc.Uid AS ClassUid, mc.Name AS Class,
        ISNULL(i.Uid, '00000000-0000-0000-0000-000000000000') AS ItemUid,
        ISNULL(i.ItemName, '') AS RateItem,
        ISNULL(i.[Order], 0) AS ItemOrder,
        ISNULL(i.RegularTimeVal, 0) AS Regular,
        ISNULL(i.OverTimeVal,    0) AS OT,
        ISNULL(i.DoubleTimeVal,  0) AS DT,
        ISNULL(i.Rate, 0) AS Rate
        FROM dbo.MasterLaborClass mc
        LEFT JOIN dbo.MasterLaborClassItem i
            ON i.LaborClassUid=mc.Uid AND i.LaborRegionUid=@regionUid
        ORDER BY mc.[Order], ISNULL(i.[Order],0)";

        /// <summary>
        /// Changes the regular, overtime and double-time values of one rate item, found by its own
        /// Uid. Rate, item name and order are left as they were. A Uid that matches no row updates
        /// nothing and raises no error. Item Uids come from the ItemUid column of
        /// LaborRatesForRegion or LaborRatesForClass, or from the value InsertLaborRate returns.
        /// </summary>
        public const string UpdateLaborRate = @"UPDATE dbo.MasterLaborClassItem
        SET RegularTimeVal=@regular, OverTimeVal=@ot, DoubleTimeVal=@dt
        WHERE Uid=@uid";

        /// <summary>
        /// Generates the new Uid into a variable first, so the same value is both inserted and
        /// returned by the final SELECT. The caller can read it as a scalar and later address the
        /// row through UpdateLaborRate. Rate is always inserted as 0, so only the three time values
        /// come from parameters. Unlike SyncUpsertLaborRate, it inserts without looking for an
        /// existing row with the same class, region and item name.
        /// </summary>
        public const string InsertLaborRate = @"
        DECLARE @newUid uniqueidentifier = NEWID();
        INSERT INTO dbo.MasterLaborClassItem
            (Uid, LaborClassUid, LaborRegionUid, ItemName, [Order], RegularTimeVal, OverTimeVal, DoubleTimeVal, Rate)
        VALUES (@newUid, @classUid, @regionUid, @itemName, @itemOrder, @regular, @ot, @dt, 0);
        SELECT @newUid;";
        // Per-class × region matrix for a single labor class (full grid)
        public const string LaborRatesForClass = @"
        SELECT
            r.Uid   AS RegionUid,
            r.Name  AS RegionName,
            r.[Order] AS RegionOrder,
            ISNULL(i.Uid,'00000000-0000-0000-0000-000000000000') AS ItemUid,
            ISNULL(i.ItemName,'')      AS RateItem,
            ISNULL(i.[Order],0)        AS ItemOrder,
            ISNULL(i.RegularTimeVal,0) AS Regular,
            ISNULL(i.OverTimeVal,0)    AS OT,
            ISNULL(i.DoubleTimeVal,0)  AS DT,
            ISNULL(i.Rate,0)           AS RatePct
        FROM dbo.LaborRegions r
        CROSS JOIN (
            SELECT DISTINCT ItemName, [Order]
            FROM dbo.MasterLaborClassItem
            WHERE LaborClassUid = @classUid
        ) items
        LEFT JOIN dbo.MasterLaborClassItem i
            ON i.LaborClassUid=@classUid
            AND i.LaborRegionUid=r.Uid
            AND i.ItemName=items.ItemName
        ORDER BY r.[Order], items.[Order]";

        // Copy all rates for a class from one region to another (upserts)
        // STEP 1: Update rows that already have a RateItem on target+class
        public const string CopyLaborRegionUpdate = @"
        UPDATE target
        SET   RegularTimeVal = src.RegularTimeVal,
              OverTimeVal    = src.OverTimeVal,
              DoubleTimeVal  = src.DoubleTimeVal,
              Rate           = src.Rate
        FROM  dbo.MasterLaborClassItem target
        JOIN  dbo.MasterLaborClassItem src
              ON  src.LaborClassUid  = target.LaborClassUid
              AND src.ItemName       = target.ItemName
              AND src.LaborRegionUid = @fromRegionUid
        WHERE target.LaborClassUid  = @classUid
          AND target.LaborRegionUid = @toRegionUid";

        // STEP 2: Insert rows on SOURCE that don't exist on TARGET
        public const string CopyLaborRegionInsert = @"
        INSERT INTO dbo.MasterLaborClassItem
            (Uid, LaborClassUid, LaborRegionUid, ItemName, [Order],
             RegularTimeVal, OverTimeVal, DoubleTimeVal, Rate)
        SELECT
            NEWID(),
            src.LaborClassUid,
            @toRegionUid,
            src.ItemName,
            src.[Order],
            src.RegularTimeVal,
            src.OverTimeVal,
            src.DoubleTimeVal,
            src.Rate
        FROM  dbo.MasterLaborClassItem src
        WHERE src.LaborClassUid  = @classUid
          AND src.LaborRegionUid = @fromRegionUid
          AND NOT EXISTS (
              SELECT 1
              FROM   dbo.MasterLaborClassItem t
              WHERE  t.LaborClassUid  = @classUid
                AND  t.LaborRegionUid = @toRegionUid
                AND  t.ItemName       = src.ItemName
          )";


        /// <summary>
        /// Returns one row per employee, including those who lead no projects; their counts come
        /// out as 0 because every join is a left join. Projects and Bids use COUNT DISTINCT, so a
        /// project with several bids counts once. The Bid join keeps IsDeleted=0 in its ON clause,
        /// so projects whose bids are all deleted still count. Won, Lost and Total Value add up
        /// over the joined rows. There is no ORDER BY, so row order is left to the server.
        /// </summary>
        public const string AllEstimators = @"SELECT
        e.FirstName+' '+e.LastName AS Name, e.EMail AS Email, e.Position,
        COUNT(DISTINCT bp.Uid) AS Projects, COUNT(DISTINCT b.Uid) AS Bids,
        SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
        SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
        ISNULL(SUM(bt.RealTotalAmount),0) AS [Total Value]
        FROM dbo.Employee e
        LEFT JOIN dbo.BidProject bp ON e.Uid=bp.LeadEstimatorUid
        LEFT JOIN dbo.Bid b ON bp.Uid=b.BidProjectUid AND b.IsDeleted=0
        LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
        GROUP BY e.Uid, e.FirstName, e.LastName, e.EMail, e.Position";

        /// <summary>
        /// Unlike EstimatorTable, WinRate divides won bids by all of the estimator's bids, open
        /// ones included: 3 won out of 10 bids gives 3.0/10×100 = 30.0. The 1.0 in the won sum
        /// keeps the division decimal. HAVING removes employees with no live bids, so the CASE's 0
        /// branch only acts as a guard. The ten largest by summed value are returned.
        /// </summary>
        public const string EstimatorSummary = @"SELECT TOP 10
        e.FirstName+' '+e.LastName AS Name,
        COUNT(DISTINCT b.Uid) AS Bids,
        SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
        SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
        ISNULL(SUM(bt.RealTotalAmount),0) AS TotalValue,
        CASE WHEN COUNT(DISTINCT b.Uid)>0
            THEN CAST(SUM(CASE WHEN bs.IsWon=1 THEN 1.0 ELSE 0 END)/COUNT(DISTINCT b.Uid)*100 AS DECIMAL(5,1))
            ELSE 0 END AS WinRate
        FROM dbo.Employee e
        LEFT JOIN dbo.BidProject bp ON e.Uid=bp.LeadEstimatorUid
        LEFT JOIN dbo.Bid b ON bp.Uid=b.BidProjectUid AND b.IsDeleted=0
        LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
        GROUP BY e.Uid, e.FirstName, e.LastName
        HAVING COUNT(DISTINCT b.Uid)>0
        ORDER BY ISNULL(SUM(bt.RealTotalAmount),0) DESC";
        // ═══════════════════════════════════════════════════════════════
        //  MATERIAL MANAGEMENT
        // ═══════════════════════════════════════════════════════════════

        public const string StaleMaterials = @"
        DECLARE @cutoff date = DATEADD(DAY, -180, GETDATE());
        SELECT TOP 200
            bmr.MaterialID AS ID,
            bmr.Name AS Material,
            bi.Code AS [Cost Code],
            bp.Name AS Project,
            b.BidName AS Bid,
            bmr.Price AS [Current Price],
            bmr.[Count] AS Qty,
            CASE WHEN bmr.Price>0 AND bmr.[Count]>0 THEN bmr.Price*bmr.[Count] ELSE 0 END AS Total,
            DATEDIFF(DAY, bmr.EditDate, GETDATE()) AS [Days Old],
            CASE WHEN bmr.EditDate < DATEADD(DAY,-365,GETDATE()) THEN 'CRITICAL'
                 ELSE 'WARNING' END AS Status,
            bmr.EditDate AS [Last Updated]
        FROM dbo.BidItemMaterialRow bmr
        JOIN dbo.BidItem bi ON bmr.ItemUid = bi.Uid
        JOIN dbo.Bid b      ON bi.BidUid   = b.Uid
        JOIN dbo.BidProject bp ON b.BidProjectUid = bp.Uid
        WHERE b.IsDeleted = 0
          AND bmr.IsActive = 1
          AND bmr.EditDate < @cutoff
        ORDER BY bmr.EditDate ASC";

        /// <summary>
        /// Groups active material rows of non-deleted bids by name and MaterialID together, so one
        /// name under two IDs yields two rows. Rows with a NULL or empty name are skipped. AVG, MIN
        /// and MAX ignore NULL prices, while UsageCount counts every row in the group, priced or
        /// not. The most-used materials come first.
        /// </summary>
        public const string UniqueMaterials = @"SELECT DISTINCT
        bmr.Name AS Material,
        bmr.MaterialID AS ID,
        AVG(bmr.Price) AS AvgPrice,
        MAX(bmr.Price) AS MaxPrice,
        MIN(bmr.Price) AS MinPrice,
        COUNT(*) AS UsageCount,
        MAX(bmr.EditDate) AS LastUpdated
        FROM dbo.BidItemMaterialRow bmr
        JOIN dbo.BidItem bi ON bmr.ItemUid=bi.Uid
        JOIN dbo.Bid b ON bi.BidUid=b.Uid
        WHERE b.IsDeleted=0 AND bmr.IsActive=1 AND bmr.Name IS NOT NULL AND bmr.Name <> ''
        GROUP BY bmr.Name, bmr.MaterialID
        ORDER BY COUNT(*) DESC";

        /// <summary>
        /// Returns all active material rows of one bid, ordered by cost code and then name. Total
        /// is price times count only when both are positive: 12.50 × 4 gives 50.00. A zero,
        /// negative or NULL price or count gives 0. Days Old counts calendar-day boundaries from
        /// the last edit to now.
        /// </summary>
        public const string MaterialsForBid = @"SELECT
        bmr.MaterialID AS ID, bmr.Name AS Material,
        bi.Code AS [Cost Code], bi.ItemName AS [Line Item],
        bmr.Price, bmr.Count AS Qty,
        CASE WHEN bmr.Price>0 AND bmr.Count>0 THEN bmr.Price*bmr.Count ELSE 0 END AS Total,
        bmr.EditDate AS [Last Updated],
        DATEDIFF(DAY,bmr.EditDate,GETDATE()) AS [Days Old]
        FROM dbo.BidItemMaterialRow bmr
        JOIN dbo.BidItem bi ON bmr.ItemUid=bi.Uid
        WHERE bi.BidUid=@bidUid AND bmr.IsActive=1
        ORDER BY bi.Code, bmr.Name";

        /// <summary>
        /// Sets the price on every active material row with that MaterialID across all bids and
        /// projects at once. There is no join to Bid, so no bid or deleted-bid filter applies.
        /// Stamping EditDate with the current time also removes those rows from StaleMaterials and
        /// StaleMaterialCount until they age past the cutoff again. Inactive rows keep their old
        /// price.
        /// </summary>
        public const string UpdateMaterialPrice = @"UPDATE dbo.BidItemMaterialRow
        SET Price=@newPrice, EditDate=GETDATE()
        WHERE MaterialID=@materialId AND IsActive=1";

        /// <summary>
        /// Maps each active, named material row of a non-deleted bid onto a fixed catalog column
        /// layout. Columns this table has no data for are filled with empty strings, 0 or NULL so
        /// the shape stays the same. The bid item's Code appears as both Category and MatCode, and
        /// MatPer carries the row's Count. Rows are not de-duplicated, so a material used in five
        /// bids appears five times.
        /// </summary>
        public const string CatalogMaterials = @"SELECT
        bmr.MaterialID AS ItemCode,
        ''             AS Section,
        bmr.Name       AS Description,
        ''             AS PricingGroup,
        ''             AS UOM,
        bi.Code        AS Category,
        ''             AS Manufacturer,
        ''             AS PricedBy,
        ''             AS LinkedItems,
        ''             AS Formula,
        ''             AS CalcUsing,
        ''             AS LabCode,
        0              AS LabPrice,
        bi.Code        AS MatCode,
        bmr.Price      AS MatPrice,
        bmr.Count      AS MatPer,
        bmr.EditDate   AS LastChanged,
        NULL           AS EstUid,
        bi.BidUid      AS BidUid
        FROM dbo.BidItemMaterialRow bmr
        JOIN dbo.BidItem bi ON bmr.ItemUid=bi.Uid
        JOIN dbo.Bid b ON bi.BidUid=b.Uid
        WHERE b.IsDeleted=0 AND bmr.IsActive=1 AND bmr.Name IS NOT NULL AND bmr.Name <> ''
        ORDER BY bmr.Name, bi.Code";

        /// <summary>
        /// Returns every active row of one MaterialID with its price, edit date and project, newest
        /// edit first. There is no IsDeleted filter on the bid, so rows from deleted bids stay in
        /// the history. The inner joins drop rows whose item, bid or project is missing.
        /// </summary>
        public const string MaterialPriceHistory = @"SELECT
        bmr.Name AS Material, bmr.Price,
        bmr.EditDate AS [Date], bp.Name AS Project
        FROM dbo.BidItemMaterialRow bmr
        JOIN dbo.BidItem bi ON bmr.ItemUid=bi.Uid
        JOIN dbo.Bid b ON bi.BidUid=b.Uid
        JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
        WHERE bmr.MaterialID=@materialId AND bmr.IsActive=1
        ORDER BY bmr.EditDate DESC";

        // ═══════════════════════════════════════════════════════════════
        //  SERVER HEALTH MONITOR
        // ═══════════════════════════════════════════════════════════════

        public const string MonEngineEdition =
            @"SELECT CAST(SERVERPROPERTY('EngineEdition') AS int) AS Edition, CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64)) AS Version";

        // Azure SQL — latest resource utilization snapshot (ServiceObjective-agnostic)
        public const string MonResourceLatest = @"
        SELECT TOP 1
            CAST(avg_cpu_percent          AS float) AS Cpu,
            CAST(avg_data_io_percent      AS float) AS DataIo,
            CAST(avg_log_write_percent    AS float) AS LogIo,
            CAST(avg_memory_usage_percent AS float) AS Mem,
            CAST(max_worker_percent       AS float) AS Workers,
            CAST(max_session_percent      AS float) AS SessionsPct,
            end_time                                AS EndTime
        FROM sys.dm_db_resource_stats
        ORDER BY end_time DESC";

        // Resource utilization trend over the retained dm_db_resource_stats window
        public const string MonResourceTrend = @"
        SELECT end_time AS EndTime,
               CAST(avg_cpu_percent       AS float) AS Cpu,
               CAST(avg_data_io_percent   AS float) AS DataIo,
               CAST(avg_log_write_percent AS float) AS LogIo
        FROM sys.dm_db_resource_stats
        ORDER BY end_time";

        // Database file allocation: used / allocated / max (in MB, 1 page = 8 KB)
        public const string MonDbSize = @"
        SELECT
            CAST(SUM(CAST(FILEPROPERTY(name,'SpaceUsed') AS bigint)) * 8 / 1024.0 AS DECIMAL(18,1)) AS UsedMB,
            CAST(SUM(CAST(size AS bigint)) * 8 / 1024.0 AS DECIMAL(18,1)) AS AllocatedMB,
            CAST(CAST(DATABASEPROPERTYEX(DB_NAME(),'MaxSizeInBytes') AS bigint) / 1048576.0 AS DECIMAL(18,1)) AS MaxMB
        FROM sys.database_files
        WHERE type_desc = 'ROWS'";

        // Live activity counts
        public const string MonActivity = @"
        SELECT
            (SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE is_user_process = 1) AS Sessions,
            (SELECT COUNT(*) FROM sys.dm_exec_requests WHERE session_id <> @@SPID) AS Requests,
            (SELECT COUNT(*) FROM sys.dm_exec_requests WHERE blocking_session_id <> 0) AS Blocked,
            (SELECT CAST(ISNULL(MAX(total_elapsed_time),0) AS bigint)
               FROM sys.dm_exec_requests
              WHERE session_id <> @@SPID AND database_id = DB_ID()) AS LongestMs";

        // Blocking sessions detail (only rows that actually have blockers)
        public const string MonBlockingDetail = @"
        SELECT TOP 8
            r.session_id           AS Spid,
            r.blocking_session_id  AS BlockedBy,
            CAST(r.total_elapsed_time / 1000.0 AS DECIMAL(10,1)) AS ElapsedSec,
            ISNULL(r.wait_type,'') AS WaitType
        FROM sys.dm_exec_requests r
        WHERE r.blocking_session_id <> 0
        ORDER BY r.total_elapsed_time DESC";

        // Index counts
        public const string MonFragCount = @"
        SELECT COUNT(*)
        FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') s
        JOIN sys.indexes i ON s.object_id = i.object_id AND s.index_id = i.index_id
        WHERE s.avg_fragmentation_in_percent > 30 AND s.page_count > 500 AND i.name IS NOT NULL";

        /// <summary>
        /// Counts missing-index groups whose estimated average improvement is above 50%.
        /// MonMissingList uses a lower 40% threshold, so the list can hold more entries than this
        /// count reports.
        /// </summary>
        public const string MonMissingIdxCount =
            @"SELECT COUNT(*) FROM sys.dm_db_missing_index_group_stats WHERE avg_user_impact > 50";

        /// <summary>
        /// Counts statistics on user tables with more than 5,000 modifications since their last
        /// update. MonStaleList shows those above 1,000, so a statistic with 3,000 changes appears
        /// in the list but not in this count.
        /// </summary>
        public const string MonStaleStatsCount = @"
        SELECT COUNT(*)
        FROM sys.stats st
        CROSS APPLY sys.dm_db_stats_properties(st.object_id, st.stats_id) sp
        JOIN sys.tables t ON st.object_id = t.object_id
        WHERE t.is_ms_shipped = 0 AND sp.modification_counter > 5000";

        // Connection summary (user sessions)
        public const string MonConnSummary = @"
        SELECT
            COUNT(*)                                   AS Sessions,
            COUNT(DISTINCT ISNULL(host_name, N''))     AS Hosts,
            COUNT(DISTINCT login_name)                 AS Logins
        FROM sys.dm_exec_sessions
        WHERE is_user_process = 1";

        // Top host machines by session count
        public const string MonHosts = @"
        SELECT TOP 10
            ISNULL(NULLIF(host_name, N''), N'(unknown)') AS Host,
            COUNT(*)          AS Sessions,
            MAX(login_name)   AS Login,
            MAX(program_name) AS Program
        FROM sys.dm_exec_sessions
        WHERE is_user_process = 1
        GROUP BY ISNULL(NULLIF(host_name, N''), N'(unknown)')
        ORDER BY COUNT(*) DESC";

        // Most fragmented indexes
        public const string MonFragList = @"
        SELECT TOP 25
            t.name AS TableName,
            i.name AS IndexName,
            CAST(s.avg_fragmentation_in_percent AS DECIMAL(5,1)) AS Frag,
            s.page_count AS Pages,
            CASE WHEN s.avg_fragmentation_in_percent > 30 THEN 'REBUILD' ELSE 'REORGANIZE' END AS FixAction
        FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') s
        JOIN sys.tables  t ON t.object_id = s.object_id
        JOIN sys.indexes i ON i.object_id = s.object_id AND i.index_id = s.index_id
        WHERE s.avg_fragmentation_in_percent > 15 AND s.page_count > 100 AND i.name IS NOT NULL
        ORDER BY s.avg_fragmentation_in_percent DESC";

        // Top missing index recommendations
        public const string MonMissingList = @"
        SELECT TOP 15
            mid.statement                         AS TableRef,
            ISNULL(mid.equality_columns, '')      AS EqCols,
            ISNULL(mid.inequality_columns, '')    AS IneqCols,
            ISNULL(mid.included_columns, '')      AS IncCols,
            CAST(migs.avg_user_impact AS DECIMAL(5,1)) AS Impact,
            migs.user_seeks                       AS Seeks
        FROM sys.dm_db_missing_index_groups mig
        JOIN sys.dm_db_missing_index_group_stats migs ON mig.index_group_handle = migs.group_handle
        JOIN sys.dm_db_missing_index_details mid ON mig.index_handle = mid.index_handle
        WHERE migs.avg_user_impact > 40
        ORDER BY migs.avg_user_impact DESC";

        // Stale statistics
        public const string MonStaleList = @"
        SELECT TOP 25
            t.name  AS TableName,
            st.name AS StatName,
            sp.modification_counter AS Mods
        FROM sys.stats st
        CROSS APPLY sys.dm_db_stats_properties(st.object_id, st.stats_id) sp
        JOIN sys.tables t ON t.object_id = st.object_id
        WHERE t.is_ms_shipped = 0 AND sp.modification_counter > 1000
        ORDER BY sp.modification_counter DESC";

        // Server info: machine, version, edition, level and start time
        public const string MonServerInfo = @"
        SELECT
            CAST(SERVERPROPERTY('MachineName')    AS nvarchar(128)) AS MachineName,
            CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64))  AS Version,
            CAST(SERVERPROPERTY('Edition')        AS nvarchar(128)) AS Edition,
            CAST(SERVERPROPERTY('ProductLevel')   AS nvarchar(64))  AS Level,
            (SELECT sqlserver_start_time FROM sys.dm_os_sys_info)    AS StartTime";

        // ═══════════════════════════════════════════════════════════════
        //  PROJECT MANAGEMENT
        // ═══════════════════════════════════════════════════════════════

        public const string ProjectList = @"
        WITH BidAgg AS (
            SELECT b.BidProjectUid,
                COUNT(*) AS Bids,
                SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
                MIN(CASE WHEN b.BidDueDate > '2000-01-01' THEN b.BidDueDate END) AS EarliestDue,
                SUM(CASE WHEN b.IsActive=1 THEN ISNULL(bt.RealTotalAmount,0) ELSE 0 END) AS ActiveValue
            FROM dbo.Bid b
            LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
            LEFT JOIN dbo.BidTotal  bt ON b.Uid=bt.BidUid
            WHERE b.IsDeleted=0 GROUP BY b.BidProjectUid
        )
        SELECT bp.Uid,
            bp.ProjectNum AS Num, bp.Name,
            ISNULL(bpc.Name,'') AS Sector,
            ISNULL(e.FirstName+' '+e.LastName,'') AS Estimator,
            ISNULL(NULLIF(LTRIM(RTRIM(bp.City)),''),'') AS City,
            ISNULL(NULLIF(LTRIM(RTRIM(bp.State)),''),'') AS State,
            CONVERT(varchar(10), ba.EarliestDue, 101) AS DueDate,
            ISNULL(ba.Bids,0) AS Bids,
            ISNULL(ba.Won,0) AS Won,
            ISNULL(ba.ActiveValue,0) AS ActiveValue
        FROM dbo.BidProject bp
        LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
        LEFT JOIN dbo.Employee e ON bp.LeadEstimatorUid=e.Uid
        LEFT JOIN BidAgg ba ON ba.BidProjectUid=bp.Uid
        ORDER BY bp.ProjectNum DESC";

        public const string ProjectSummary = @"SELECT bp.ProjectNum AS Num, bp.Name,
        ISNULL(bpc.Name,'') AS Sector,
        ISNULL(e.FirstName+' '+e.LastName,'') AS Estimator,
        CONVERT(varchar(10), bp.CreatedDate, 101) AS Created,
        (SELECT COUNT(*) FROM dbo.Bid b WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0) AS TotalBids,
        (SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 AND bs.IsWon=1) AS WonBids,
        (SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 AND bs.IsLost=1) AS LostBids,
        (SELECT ISNULL(SUM(bt.RealTotalAmount),0) FROM dbo.Bid b JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0) AS TotalValue,
        (SELECT ISNULL(SUM(bt.RealTotalAmount),0) FROM dbo.Bid b JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 AND b.IsActive=1) AS ActiveValue
        FROM dbo.BidProject bp
        LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
        LEFT JOIN dbo.Employee e ON bp.LeadEstimatorUid=e.Uid
        WHERE bp.Uid = @uid";

        public const string BidsForProject = @"SELECT b.Uid,
        b.BidNo AS BidNo, b.BidName AS Name,
        CASE b.BidTypeId WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
             WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
             WHEN 6 THEN 'Deduct Alt' ELSE 'Other' END AS Type,
        bs.Name AS Status,
        ISNULL(bt.RealTotalAmount,0) AS Total, ISNULL(bt.LRealTotalAmount,0) AS Labor,
        ISNULL(bt.MRealTotalAmount,0) AS Material, ISNULL(bt.ERealTotalAmount,0) AS Equipment,
        ISNULL(bt.SRealTotalAmount,0) AS Sub,
        CONVERT(varchar(10), b.BidDueDate, 101) AS DueDate
        FROM dbo.Bid b
        JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
        WHERE b.BidProjectUid=@uid AND b.IsDeleted=0 ORDER BY b.BidNo";

        /// <summary>
        /// Returns the recap for one bid; nothing filters on IsDeleted, so a deleted bid's Uid
        /// still returns a row. DisplayBidNo is BidNo plus one, so bid 0 shows as 1. Each
        /// percentage divides a category by the grand total only when that total is positive: labor
        /// of 25,000 out of 100,000 gives 25.0. A zero total, or a missing BidTotal row (where the
        /// test is NULL), falls to 0, which avoids dividing by zero.
        /// </summary>
        public const string BidRecapDetail = @"SELECT b.BidNo, (b.BidNo + 1) AS DisplayBidNo, b.BidName AS Name,
        CASE b.BidTypeId WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
             WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
             WHEN 6 THEN 'Deduct Alt' ELSE 'Other' END AS BidType,
        bs.Name AS Status,
        ISNULL(bt.RealTotalAmount,0) AS Total, ISNULL(bt.LRealTotalAmount,0) AS Labor,
        ISNULL(bt.MRealTotalAmount,0) AS Material, ISNULL(bt.ERealTotalAmount,0) AS Equipment,
        ISNULL(bt.SRealTotalAmount,0) AS Subcontract, ISNULL(bt.ORealTotalAmount,0) AS Other,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.LRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS LPct,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.MRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS MPct,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.ERealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS EPct,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.SRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS SPct,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.ORealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS OPct,
        CONVERT(varchar(10), b.BidDueDate, 101) AS DueDate
        FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
        WHERE b.Uid=@bidUid";

        /// <summary>
        /// Returns every live bid with its project, ordered by project number and then bid number.
        /// The type CASE has no ELSE and maps 1 to 'Bid', so ids other than 0–3 give a NULL Type.
        /// Percentages follow the same positive-total rule as BidRecapDetail; for example, material
        /// of 40,000 out of 160,000 gives 25.0.
        /// </summary>
        public const string AllBids = @"SELECT b.BidNo AS [Bid #], b.BidName AS Name, bp.Name AS Project,
        CASE b.BidTypeId WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Bid'
             WHEN 2 THEN 'Alternate' WHEN 3 THEN 'Change Order' END AS Type,
        bs.Name AS Status, ISNULL(bt.RealTotalAmount,0) AS Total,
        ISNULL(bt.LRealTotalAmount,0) AS Labor, ISNULL(bt.MRealTotalAmount,0) AS Material,
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.LRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS [L%],
        CASE WHEN bt.RealTotalAmount>0 THEN CAST(bt.MRealTotalAmount/bt.RealTotalAmount*100 AS DECIMAL(5,1)) ELSE 0 END AS [M%]
        FROM dbo.Bid b JOIN dbo.BidProject bp ON b.BidProjectUid=bp.Uid
        LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
        WHERE b.IsDeleted=0 ORDER BY bp.ProjectNum, b.BidNo";

        /// <summary>
        /// Returns one row per project, newest number first, with counts and active value from
        /// correlated subqueries. Sector is the class name without ISNULL, so a project with no
        /// class shows NULL where ProjectList shows an empty string.
        /// </summary>
        public const string AllProjects = @"SELECT bp.ProjectNum AS [#], bp.Name, bpc.Name AS Sector,
        ISNULL(e.FirstName+' '+e.LastName,'') AS Estimator,
        (SELECT COUNT(*) FROM dbo.Bid b WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0) AS Bids,
        (SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 AND bs.IsWon=1) AS Won,
        (SELECT ISNULL(SUM(bt.RealTotalAmount),0) FROM dbo.Bid b JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
         WHERE b.BidProjectUid=bp.Uid AND b.IsDeleted=0 AND b.IsActive=1) AS [Active Value]
        FROM dbo.BidProject bp LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
        LEFT JOIN dbo.Employee e ON bp.LeadEstimatorUid=e.Uid ORDER BY bp.ProjectNum DESC";

        public const string CostCodeBreakdown = @"SELECT ISNULL(bi.Code,'') AS Code,
        ISNULL(bi.ItemName,'(No Name)') AS [Cost Code],
        ISNULL(bit.LRealTotalAmount,0) AS Labor, ISNULL(bit.MRealTotalAmount,0) AS Material,
        ISNULL(bit.ERealTotalAmount,0) AS Equipment, ISNULL(bit.SRealTotalAmount,0) AS Subcontract,
        ISNULL(bit.ORealTotalAmount,0) AS Other, ISNULL(bit.RealTotalAmount,0) AS Total
        FROM dbo.BidItem bi LEFT JOIN dbo.BidItemTotal bit ON bi.Uid=bit.BidItemUid
        WHERE bi.BidUid=@bidUid AND bi.IsActive=1 ORDER BY bi.Code";

        /// <summary>
        /// Each row source is summed per ItemUid in its own derived table before joining. An item
        /// with 3 labor rows and 2 material rows is therefore not turned into 6 joined rows with
        /// inflated sums. The outer SUM then merges items that share both Code and ItemName. Only
        /// labor and material are rebuilt; the other three categories are fixed at 0. Labor rows of
        /// 100 and 200 with one material row of 50 give Labor 300, Material 50 and Total 350.
        /// </summary>
        public const string CostCodeFromRows = @"SELECT ISNULL(bi.Code,'') AS Code,
        ISNULL(bi.ItemName,'(No Name)') AS [Cost Code],
        ISNULL(SUM(lr.TotalAmount),0) AS Labor, ISNULL(SUM(mr.TotalAmount),0) AS Material,
        0 AS Equipment, 0 AS Subcontract, 0 AS Other,
        ISNULL(SUM(lr.TotalAmount),0)+ISNULL(SUM(mr.TotalAmount),0) AS Total
        FROM dbo.BidItem bi
        LEFT JOIN (SELECT ItemUid, SUM(TotalAmount) AS TotalAmount FROM dbo.BidItemLaborRow WHERE IsActive=1 GROUP BY ItemUid) lr ON bi.Uid=lr.ItemUid
        LEFT JOIN (SELECT ItemUid, SUM(TotalAmount) AS TotalAmount FROM dbo.BidItemMaterialRow WHERE IsActive=1 GROUP BY ItemUid) mr ON bi.Uid=mr.ItemUid
        WHERE bi.BidUid=@bidUid AND bi.IsActive=1
        GROUP BY bi.Code, bi.ItemName ORDER BY bi.Code";

        /// <summary>
        /// Returns the column names of dbo.BidItemTotal in declared order, one per row. This and
        /// the five lookups after it match on both table name and the dbo schema, so same-named
        /// tables in other schemas are ignored, and they return no rows when the table is absent.
        /// </summary>
        public const string BidItemTotalColumns = @"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidItemTotal' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION";

        /// <summary>
        /// Returns the column names of dbo.BidSection in declared order.
        /// </summary>
        public const string BidSectionColumns = @"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidSection' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION";

        /// <summary>
        /// Returns the column names of dbo.BidMarkup in declared order.
        /// </summary>
        public const string BidMarkupColumns = @"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidMarkup' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION";

        /// <summary>
        /// Returns the column names of dbo.BidAdjustment in declared order.
        /// </summary>
        public const string BidAdjustmentColumns = @"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidAdjustment' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION";

        /// <summary>
        /// Returns the column names of dbo.BidItem in declared order.
        /// </summary>
        public const string BidItemColumns = @"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidItem' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION";

        /// <summary>
        /// Returns the column names of dbo.BidFormatSection in declared order.
        /// </summary>
        public const string BidFormatSectionColumns = @"SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME='BidFormatSection' AND TABLE_SCHEMA='dbo'
        ORDER BY ORDINAL_POSITION";

        // ── Reusable SQL expression for BidType label ──
        public const string BidTypeLabel = @"CASE b.BidTypeId
            WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
            WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
            WHEN 6 THEN 'Deduct Alt' WHEN 7 THEN 'Bid Item' WHEN 8 THEN 'Allowance'
            ELSE 'Other (' + CAST(b.BidTypeId AS varchar(10)) + ')' END";

        // Independent queries for each report section

        public const string ReportByRegion = @"
        SELECT ISNULL(NULLIF(LTRIM(RTRIM(bp.State)),''),'(Unknown)') AS Region,
               COUNT(DISTINCT bp.Uid) AS Projects,
               COUNT(DISTINCT b.Uid)  AS Bids,
               SUM(CASE WHEN bs.IsWon=1  THEN 1 ELSE 0 END) AS Won,
               SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
               ISNULL(SUM(CASE WHEN b.IsActive=1 THEN bt.RealTotalAmount ELSE 0 END),0) AS [Active Value],
               ISNULL(SUM(bt.RealTotalAmount),0) AS [Total Value]
        FROM dbo.BidProject bp
        LEFT JOIN dbo.Bid b       ON b.BidProjectUid=bp.Uid AND b.IsDeleted=0
        LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt  ON b.Uid=bt.BidUid
        GROUP BY ISNULL(NULLIF(LTRIM(RTRIM(bp.State)),''),'(Unknown)')
        ORDER BY [Total Value] DESC";

        /// <summary>
        /// Buckets projects by class name, with projects that have no class under
        /// '(Uncategorized)'. Because it starts from projects, sectors with bid-less projects still
        /// appear and Projects counts them, while COUNT(DISTINCT b.Uid) skips their NULL bid. Won
        /// and Lost add status flags per joined bid row; a bid with no matching status adds to
        /// neither.
        /// </summary>
        public const string ReportBySector = @"
        SELECT ISNULL(bpc.Name,'(Uncategorized)') AS Sector,
               COUNT(DISTINCT bp.Uid) AS Projects,
               COUNT(DISTINCT b.Uid)  AS Bids,
               SUM(CASE WHEN bs.IsWon=1  THEN 1 ELSE 0 END) AS Won,
               SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
               ISNULL(SUM(bt.RealTotalAmount),0) AS [Total Value]
        FROM dbo.BidProject bp
        LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
        LEFT JOIN dbo.Bid b        ON b.BidProjectUid=bp.Uid AND b.IsDeleted=0
        LEFT JOIN dbo.BidStatus bs  ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt   ON b.Uid=bt.BidUid
        GROUP BY ISNULL(bpc.Name,'(Uncategorized)')
        ORDER BY [Total Value] DESC";

        /// <summary>
        /// GROUP BY repeats the whole CASE because SQL Server does not accept the select alias
        /// there, so both copies must stay identical. Each unknown id gets its own 'Other (n)'
        /// bucket. Won and Lost come from the status flags, so a bid without a matching status adds
        /// only to Bids.
        /// </summary>
        public const string ReportByJobType = @"
        SELECT CASE b.BidTypeId
            WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
            WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
            WHEN 6 THEN 'Deduct Alt' WHEN 7 THEN 'Bid Item' WHEN 8 THEN 'Allowance'
            ELSE 'Other (' + CAST(b.BidTypeId AS varchar(10)) + ')' END AS [Job Type],
               COUNT(*) AS Bids,
               SUM(CASE WHEN bs.IsWon=1  THEN 1 ELSE 0 END) AS Won,
               SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
               ISNULL(SUM(bt.RealTotalAmount),0) AS [Total Value]
        FROM dbo.Bid b
        LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt  ON b.Uid=bt.BidUid
        WHERE b.IsDeleted=0
        GROUP BY CASE b.BidTypeId
            WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
            WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
            WHEN 6 THEN 'Deduct Alt' WHEN 7 THEN 'Bid Item' WHEN 8 THEN 'Allowance'
            ELSE 'Other (' + CAST(b.BidTypeId AS varchar(10)) + ')' END
        ORDER BY [Total Value] DESC";

        /// <summary>
        /// Bids without a matching status are grouped under '(No status)'. Active Value adds the
        /// grand totals of active bids only. The CASE yields 0 for inactive bids and NULL for an
        /// active bid without totals, which SUM skips. Rows are sorted by total value, largest
        /// first.
        /// </summary>
        public const string ReportByStatus = @"
        SELECT ISNULL(bs.Name,'(No status)') AS Status,
               COUNT(*) AS Bids,
               ISNULL(SUM(CASE WHEN b.IsActive=1 THEN bt.RealTotalAmount ELSE 0 END),0) AS [Active Value],
               ISNULL(SUM(bt.RealTotalAmount),0) AS [Total Value]
        FROM dbo.Bid b
        LEFT JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt  ON b.Uid=bt.BidUid
        WHERE b.IsDeleted=0
        GROUP BY ISNULL(bs.Name,'(No status)')
        ORDER BY [Total Value] DESC";

        /// <summary>
        /// Every project is attributed to its lead estimator, or to '(Unassigned)' when none
        /// matches, so assigned and unassigned work appear side by side. Win % is won over decided
        /// bids, to one decimal: 2 won and 1 lost gives 100.0×2/3 = 66.7, and with nothing decided
        /// it is 0. Projects without live bids still count in Projects.
        /// </summary>
        public const string ReportByEstimator = @"
        SELECT ISNULL(e.FirstName+' '+e.LastName,'(Unassigned)') AS Estimator,
               COUNT(DISTINCT bp.Uid) AS Projects,
               COUNT(DISTINCT b.Uid)  AS Bids,
               SUM(CASE WHEN bs.IsWon=1  THEN 1 ELSE 0 END) AS Won,
               SUM(CASE WHEN bs.IsLost=1 THEN 1 ELSE 0 END) AS Lost,
               CASE WHEN SUM(CASE WHEN bs.IsWon=1 OR bs.IsLost=1 THEN 1 ELSE 0 END) > 0
                    THEN CAST(100.0 * SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END)
                         / SUM(CASE WHEN bs.IsWon=1 OR bs.IsLost=1 THEN 1 ELSE 0 END) AS DECIMAL(5,1))
                    ELSE 0 END AS [Win %],
               ISNULL(SUM(bt.RealTotalAmount),0) AS [Total Value]
        FROM dbo.BidProject bp
        LEFT JOIN dbo.Employee e   ON bp.LeadEstimatorUid=e.Uid
        LEFT JOIN dbo.Bid b        ON b.BidProjectUid=bp.Uid AND b.IsDeleted=0
        LEFT JOIN dbo.BidStatus bs  ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt   ON b.Uid=bt.BidUid
        GROUP BY ISNULL(e.FirstName+' '+e.LastName,'(Unassigned)')
        ORDER BY [Total Value] DESC";

        /// <summary>
        /// Works like MonthlyTrend but starts from projects with a left join. A month whose
        /// projects have no live bids therefore still appears, with its Projects counted and Bids
        /// at 0. Rows are sorted newest month first on the zero-padded 'yyyy-MM' text.
        /// </summary>
        public const string ReportByMonth = @"
        SELECT FORMAT(bp.CreatedDate,'yyyy-MM') AS Month,
               COUNT(DISTINCT bp.Uid) AS Projects,
               COUNT(DISTINCT b.Uid)  AS Bids,
               SUM(CASE WHEN bs.IsWon=1 THEN 1 ELSE 0 END) AS Won,
               ISNULL(SUM(bt.RealTotalAmount),0) AS [Total Value]
        FROM dbo.BidProject bp
        LEFT JOIN dbo.Bid b        ON b.BidProjectUid=bp.Uid AND b.IsDeleted=0
        LEFT JOIN dbo.BidStatus bs  ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidTotal bt   ON b.Uid=bt.BidUid
        WHERE bp.CreatedDate >= DATEADD(month,-24,GETDATE())
        GROUP BY FORMAT(bp.CreatedDate,'yyyy-MM')
        ORDER BY Month DESC";

        // Flat table of every bid with its project, status, region, sector and estimator (matches XLSX).
        public const string ReportAllBidsDetailed = @"
        SELECT
            CAST(bp.ProjectNum AS varchar(20)) AS ProjNum,
            CAST(bp.Uid AS varchar(36)) AS ProjectUid,
            bp.Name        AS Project,
            b.BidNo        AS BidNo,
            b.BidName      AS BidName,
            CASE b.BidTypeId
            WHEN 0 THEN 'Base Bid' WHEN 1 THEN 'Revision' WHEN 2 THEN 'Alternate'
            WHEN 3 THEN 'Change Order' WHEN 4 THEN 'Unit Price' WHEN 5 THEN 'Add Alt'
            WHEN 6 THEN 'Deduct Alt' WHEN 7 THEN 'Bid Item' WHEN 8 THEN 'Allowance'
            ELSE 'Other (' + CAST(b.BidTypeId AS varchar(10)) + ')' END AS Type,
            ISNULL(bs.Name,'(No status)') AS Status,
            ISNULL(NULLIF(LTRIM(RTRIM(bp.State)),''),'(Unknown)') AS Region,
            ISNULL(bpc.Name,'(Uncategorized)') AS Sector,
            ISNULL(e.FirstName+' '+e.LastName,'(Unassigned)') AS Estimator,
            FORMAT(bp.CreatedDate,'yyyy-MM') AS Month,
            CAST(ISNULL(bs.IsWon,0)   AS bit) AS IsWon,
            CAST(ISNULL(bs.IsLost,0)  AS bit) AS IsLost,
            CAST(ISNULL(b.IsActive,0) AS bit) AS IsActive,
            ISNULL(bt.RealTotalAmount,0)  AS Total,
            ISNULL(bt.LRealTotalAmount,0) AS Labor,
            ISNULL(bt.MRealTotalAmount,0) AS Material,
            CONVERT(varchar(10), b.BidDueDate, 101) AS Due
        FROM dbo.Bid b
        JOIN dbo.BidProject bp        ON b.BidProjectUid=bp.Uid
        LEFT JOIN dbo.BidStatus bs    ON b.BidStatusUid=bs.Uid
        LEFT JOIN dbo.BidProjectClass bpc ON bp.BidProjectClassUid=bpc.Uid
        LEFT JOIN dbo.BidTotal bt     ON b.Uid=bt.BidUid
        LEFT JOIN dbo.Employee e      ON bp.LeadEstimatorUid=e.Uid
        WHERE b.IsDeleted=0
        ORDER BY TRY_CAST(bp.ProjectNum AS int) DESC, b.BidNo";

        // Overview totals — not a chart data source, just aggregates for the header
        public const string ReportOverview = @"
        SELECT
          (SELECT COUNT(*) FROM dbo.BidProject) AS Projects,
          (SELECT COUNT(*) FROM dbo.Bid WHERE IsDeleted=0) AS Bids,
          (SELECT ISNULL(SUM(bt.RealTotalAmount),0)
             FROM dbo.Bid b JOIN dbo.BidTotal bt ON b.Uid=bt.BidUid
             WHERE b.IsDeleted=0 AND b.IsActive=1) AS ActivePipeline,
          (SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
             WHERE b.IsDeleted=0 AND bs.IsWon=1) AS Won,
          (SELECT COUNT(*) FROM dbo.Bid b JOIN dbo.BidStatus bs ON b.BidStatusUid=bs.Uid
             WHERE b.IsDeleted=0 AND bs.IsLost=1) AS Lost";

        // Office (CompanyInfo) lookup — maps project → office name for the Region dropdown
        public const string ReportOfficeMap = @"
        IF COL_LENGTH('dbo.BidProject','CompanyInfoUid') IS NOT NULL
           AND OBJECT_ID('dbo.CompanyInfo','U') IS NOT NULL
        BEGIN
            SELECT CAST(bp.Uid AS varchar(36)) AS ProjectUid,
                   ISNULL(c.Name,'(No office)')  AS Office
            FROM dbo.BidProject bp
            JOIN dbo.CompanyInfo c ON bp.CompanyInfoUid = c.Uid
        END";
    }
}
