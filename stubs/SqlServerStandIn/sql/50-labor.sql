-- SQL Server stand-in: Labor rates view sample rows: master labor classes whose regions are incomplete, for the copy rules (Push Default
-- inserts what a region lacks; a region editor saving a copy of Default inserts new cells) of the labor rates view.
-- Their item [Order] counts from 0, as the view numbers the items it inserts.
INSERT INTO dbo."MasterLaborClass" ("Uid", "Name", "Order") VALUES
 ('7c000000-0000-0000-0000-000000000004', 'Laborer', 4);

INSERT INTO dbo."MasterLaborClassItem" ("LaborClassUid", "LaborRegionUid", "ItemName", "ItemType", "Order", "RegularTimeVal", "OverTimeVal", "DoubleTimeVal", "Rate") VALUES
 ('7c000000-0000-0000-0000-000000000004', 'a0000000-0000-0000-0000-000000000001', 'Base Labor Rate', 1, 0, 24.00, 36.00, 48.00, 24.00),
 ('7c000000-0000-0000-0000-000000000004', 'a0000000-0000-0000-0000-000000000001', 'Burden', 2, 1, NULL, NULL, NULL, 32.50),
 ('7c000000-0000-0000-0000-000000000004', 'a0000000-0000-0000-0000-000000000002', 'Base Labor Rate', 1, 0, 25.92, 38.88, 51.84, 25.92);

-- A class with rates in the Default region only (its other regions' cells are new until saved).
INSERT INTO dbo."MasterLaborClass" ("Uid", "Name", "Order") VALUES
 ('7c000000-0000-0000-0000-000000000005', 'Helper', 5);

INSERT INTO dbo."MasterLaborClassItem" ("LaborClassUid", "LaborRegionUid", "ItemName", "ItemType", "Order", "RegularTimeVal", "OverTimeVal", "DoubleTimeVal", "Rate") VALUES
 ('7c000000-0000-0000-0000-000000000005', 'a0000000-0000-0000-0000-000000000001', 'Base Labor Rate', 1, 0, 20.00, 30.00, 40.00, 20.00),
 ('7c000000-0000-0000-0000-000000000005', 'a0000000-0000-0000-0000-000000000001', 'Burden', 2, 1, NULL, NULL, NULL, 32.50);
