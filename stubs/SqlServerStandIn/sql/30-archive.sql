-- SQL Server stand-in: RenvaLin_Archive is an older copy of RenvaLin, so the database manager has something to
-- compare and sync: the newest project and its bids are missing, a labor rate and a material price are older.
DO $$
BEGIN
    IF tsql.db_name() = 'RenvaLin_Archive' THEN
        DELETE FROM dbo."BidTotal" WHERE "BidUid" IN (SELECT "Uid" FROM dbo."Bid" WHERE "BidProjectUid" = 'b1000000-0000-0000-0000-000000000004');
        DELETE FROM dbo."Bid" WHERE "BidProjectUid" = 'b1000000-0000-0000-0000-000000000004';
        DELETE FROM dbo."BidProject" WHERE "Uid" = 'b1000000-0000-0000-0000-000000000004';
        UPDATE dbo."MasterLaborClassItem" SET "RegularTimeVal" = 55.00, "OverTimeVal" = 82.50, "DoubleTimeVal" = 110.00, "Rate" = 55.00
        WHERE "LaborClassUid" = '7c000000-0000-0000-0000-000000000001' AND "ItemName" = 'Base Labor Rate'
          AND "LaborRegionUid" = 'a0000000-0000-0000-0000-000000000001';
        UPDATE dbo."BidItemMaterialRow" SET "Price" = 139.00, "EditDate" = LOCALTIMESTAMP - interval '400 days'
        WHERE "MaterialID" = 'CON-3000';
    END IF;
END $$;
