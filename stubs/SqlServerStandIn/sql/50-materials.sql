-- SQL Server stand-in: what the Materials view needs on top of the sample data.
-- MasterItem.UOM and MaterialPriceBy are integer codes in RenvaLin (the view names them: UOM 1 LF, 2 SF, 3 SY, 4 EA,
-- 5 Package, 6 Mix, 7 Piece, 8 CF, 9 CY, 10 MSF; price by 0 unit, 1 "/ 1", 2 "/ 100", 3 "/ 1000"), so the sample's
-- unit names become those codes. Then a Finishes section of wallboard and framing items priced per 1,000 units, the
-- kind a myFBM lookup prices: some stale, one without a price, one the vendor does not carry.
ALTER TABLE dbo."MasterItem"
    ALTER COLUMN "UOM" TYPE integer USING (CASE "UOM" WHEN 'LF' THEN 1 WHEN 'SF' THEN 2 WHEN 'SY' THEN 3 WHEN 'EA' THEN 4
                                                      WHEN 'SHT' THEN 7 WHEN 'CF' THEN 8 WHEN 'CY' THEN 9 WHEN 'MSF' THEN 10 END),
    ALTER COLUMN "MaterialPriceBy" TYPE integer USING 0;

INSERT INTO dbo."MasterFormatSection" ("Uid", "SectionCode", "Name") VALUES
 ('f5000000-0000-0000-0000-000000000009', '09', 'Finishes');

INSERT INTO dbo."MasterItemCategory" ("Uid", "Name") VALUES
 ('ca000000-0000-0000-0000-000000000009', 'Drywall');

INSERT INTO dbo."MasterItemManufacturer" ("Uid", "Name") VALUES
 ('aa000000-0000-0000-0000-000000000009', 'Gold Bond');

INSERT INTO dbo."MasterItemMaterialRow" ("Uid", "MasterItemUid", "Price", "EditDate") VALUES
 ('ab000000-0000-0000-0000-000000000091', 'ac000000-0000-0000-0000-000000000091', 380.00, LOCALTIMESTAMP - interval '10 days'),
 ('ab000000-0000-0000-0000-000000000093', 'ac000000-0000-0000-0000-000000000093', 465.00, LOCALTIMESTAMP - interval '300 days'),
 ('ab000000-0000-0000-0000-000000000094', 'ac000000-0000-0000-0000-000000000094', 980.00, LOCALTIMESTAMP - interval '410 days'),
 ('ab000000-0000-0000-0000-000000000095', 'ac000000-0000-0000-0000-000000000095', 0, NULL),
 ('ab000000-0000-0000-0000-000000000096', 'ac000000-0000-0000-0000-000000000096', 1.65, LOCALTIMESTAMP - interval '230 days');

INSERT INTO dbo."MasterItem" ("Uid", "Code", "Description", "UOM", "MaterialPrice", "MaterialPriceBy", "LastChanged", "ModifiedDate",
    "MaterialRowUid", "SectionUid", "ItemCategoryUid", "ItemManufacturerUid") VALUES
 ('ac000000-0000-0000-0000-000000000091', 'GWB12', 'Gypsum board 1/2in regular 4x8', 2, 380.00, 3, LOCALTIMESTAMP - interval '10 days', NULL,
  'ab000000-0000-0000-0000-000000000091', 'f5000000-0000-0000-0000-000000000009', 'ca000000-0000-0000-0000-000000000009', 'aa000000-0000-0000-0000-000000000009'),
 ('ac000000-0000-0000-0000-000000000093', 'GWB58X', 'Gypsum board 5/8in Type X 4x12', 2, 465.00, 3, LOCALTIMESTAMP - interval '300 days', NULL,
  'ab000000-0000-0000-0000-000000000093', 'f5000000-0000-0000-0000-000000000009', 'ca000000-0000-0000-0000-000000000009', 'aa000000-0000-0000-0000-000000000009'),
 ('ac000000-0000-0000-0000-000000000094', 'XSFNP18084-16', 'Slotted deflection track 6in 18ga 16ft', 1, 980.00, 3, LOCALTIMESTAMP - interval '410 days', NULL,
  'ab000000-0000-0000-0000-000000000094', 'f5000000-0000-0000-0000-000000000009', 'ca000000-0000-0000-0000-000000000002', NULL),
 ('ac000000-0000-0000-0000-000000000095', 'JC-AP', 'Joint compound all purpose 4.5 gal', 5, 0, 0, NULL, NULL,
  'ab000000-0000-0000-0000-000000000095', 'f5000000-0000-0000-0000-000000000009', 'ca000000-0000-0000-0000-000000000009', NULL),
 ('ac000000-0000-0000-0000-000000000096', 'ACT-2424', 'Acoustic ceiling tile 2x2 fissured', 2, 1.65, 1, LOCALTIMESTAMP - interval '230 days', NULL,
  'ab000000-0000-0000-0000-000000000096', 'f5000000-0000-0000-0000-000000000009', NULL, NULL);
