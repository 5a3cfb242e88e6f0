-- SQL Server stand-in: a small sample RenvaLin dataset (loaded into each sample database; 30-archive.sql then makes
-- RenvaLin_Archive differ a little). Uids read as <table code>-...-<row>; dates are relative to the load time.

INSERT INTO dbo."BidStatus" ("Uid", "Name", "IsWon", "IsLost") VALUES
 ('5a000000-0000-0000-0000-000000000001', 'Active', false, false),
 ('5a000000-0000-0000-0000-000000000002', 'Won', true, false),
 ('5a000000-0000-0000-0000-000000000003', 'Lost', false, true),
 ('5a000000-0000-0000-0000-000000000004', 'Submitted', false, false);

INSERT INTO dbo."BidProjectClass" ("Uid", "Name") VALUES
 ('c1000000-0000-0000-0000-000000000001', 'Commercial'),
 ('c1000000-0000-0000-0000-000000000002', 'Education'),
 ('c1000000-0000-0000-0000-000000000003', 'Healthcare');

INSERT INTO dbo."Employee" ("Uid", "FirstName", "LastName", "EMail", "Position") VALUES
 ('e0000000-0000-0000-0000-000000000001', 'Dana', 'Ruiz', 'dana.ruiz@example.com', 'Senior Estimator'),
 ('e0000000-0000-0000-0000-000000000002', 'Sam', 'Patel', 'sam.patel@example.com', 'Estimator'),
 ('e0000000-0000-0000-0000-000000000003', 'Lee', 'Morgan', 'lee.morgan@example.com', 'Estimator'),
 ('e0000000-0000-0000-0000-000000000004', 'Chris', 'Novak', 'chris.novak@example.com', 'Operations Manager');

INSERT INTO dbo."BidProgram" ("Uid", "Name") VALUES
 ('90000000-0000-0000-0000-000000000001', 'Public Works'),
 ('90000000-0000-0000-0000-000000000002', 'Private Development');

INSERT INTO dbo."CompanyInfo" ("Uid", "Name") VALUES
 ('c0000000-0000-0000-0000-000000000001', 'Northwind Builders'),
 ('c0000000-0000-0000-0000-000000000002', 'Contoso Construction');

INSERT INTO dbo."BidProject" ("Uid", "ProjectNum", "Name", "City", "State", "Zip", "Address", "PrimaryPhone", "Email",
    "ProjectURL", "Note", "CreatedDate", "Created", "Modified", "CreatedBy", "ModifiedBy", "EntryDate", "RecordDate",
    "RecordDueDate", "ManHours", "OfficeManHours", "EstimatedJobDuration", "ConstructionContractType",
    "ConstructionContractAmount", "IsConstructionContractAmountSpecified", "LotArea", "BidProjectClassUid",
    "LeadEstimatorUid", "OperationsManagerUid", "BidProgramUid", "CompanyInfoUid") VALUES
 ('b1000000-0000-0000-0000-000000000001', '1001', 'Riverside Medical Office', 'Springfield', 'IL', '62701', '100 River Rd',
  '217-555-0101', 'pm@riverside.example.com', 'https://riverside.example.com', 'Two-storey clinic',
  LOCALTIMESTAMP - interval '300 days', LOCALTIMESTAMP - interval '300 days', LOCALTIMESTAMP - interval '20 days', 'dana', 'dana',
  LOCALTIMESTAMP - interval '300 days', LOCALTIMESTAMP - interval '300 days', LOCALTIMESTAMP + interval '30 days', 1200, 80, 180,
  'Lump Sum', 1850000, true, 42000, 'c1000000-0000-0000-0000-000000000003', 'e0000000-0000-0000-0000-000000000001',
  'e0000000-0000-0000-0000-000000000004', '90000000-0000-0000-0000-000000000002', 'c0000000-0000-0000-0000-000000000001'),
 ('b1000000-0000-0000-0000-000000000002', '1002', 'Lincoln Elementary Addition', 'Peoria', 'IL', '61602', '22 School St',
  '309-555-0102', 'facilities@lincoln.example.com', NULL, NULL,
  LOCALTIMESTAMP - interval '200 days', LOCALTIMESTAMP - interval '200 days', LOCALTIMESTAMP - interval '10 days', 'sam', 'sam',
  LOCALTIMESTAMP - interval '200 days', LOCALTIMESTAMP - interval '200 days', LOCALTIMESTAMP + interval '15 days', 900, 60, 240,
  'GMP', 2400000, true, 65000, 'c1000000-0000-0000-0000-000000000002', 'e0000000-0000-0000-0000-000000000002',
  'e0000000-0000-0000-0000-000000000004', '90000000-0000-0000-0000-000000000001', 'c0000000-0000-0000-0000-000000000002'),
 ('b1000000-0000-0000-0000-000000000003', '1003', 'Harbor Retail Center', 'Joliet', 'IL', '60431', '7 Harbor Way',
  '815-555-0103', NULL, NULL, NULL,
  LOCALTIMESTAMP - interval '90 days', LOCALTIMESTAMP - interval '90 days', LOCALTIMESTAMP - interval '5 days', 'lee', 'lee',
  LOCALTIMESTAMP - interval '90 days', LOCALTIMESTAMP - interval '90 days', LOCALTIMESTAMP + interval '45 days', 600, 40, 120,
  'Lump Sum', 950000, false, 30000, 'c1000000-0000-0000-0000-000000000001', 'e0000000-0000-0000-0000-000000000003',
  NULL, '90000000-0000-0000-0000-000000000002', NULL),
 ('b1000000-0000-0000-0000-000000000004', '1004', 'County Library Renovation', 'Champaign', 'IL', '61820', '5 Main St',
  '217-555-0104', NULL, NULL, NULL,
  LOCALTIMESTAMP - interval '30 days', LOCALTIMESTAMP - interval '30 days', LOCALTIMESTAMP - interval '1 days', 'dana', 'dana',
  LOCALTIMESTAMP - interval '30 days', LOCALTIMESTAMP - interval '30 days', LOCALTIMESTAMP + interval '60 days', 400, 30, 90,
  'Unit Price', 610000, true, 18000, 'c1000000-0000-0000-0000-000000000002', 'e0000000-0000-0000-0000-000000000001',
  NULL, '90000000-0000-0000-0000-000000000001', NULL);

-- bid types: 0 Base Bid, 1 Revision, 2 Alternate, 3 Change Order
INSERT INTO dbo."Bid" ("Uid", "BidNo", "BidName", "Name", "BidTypeId", "BidStatusUid", "BidProjectUid", "BidDueDate", "IsActive", "IsDeleted") VALUES
 ('b0000000-0000-0000-0000-000000000001', 0, 'Base Bid', 'Riverside Base Bid', 0, '5a000000-0000-0000-0000-000000000002', 'b1000000-0000-0000-0000-000000000001', LOCALTIMESTAMP - interval '250 days', false, false),
 ('b0000000-0000-0000-0000-000000000002', 1, 'Alternate 1 - Canopy', 'Riverside Alternate 1', 2, '5a000000-0000-0000-0000-000000000003', 'b1000000-0000-0000-0000-000000000001', LOCALTIMESTAMP - interval '250 days', false, false),
 ('b0000000-0000-0000-0000-000000000003', 0, 'Base Bid', 'Lincoln Base Bid', 0, '5a000000-0000-0000-0000-000000000001', 'b1000000-0000-0000-0000-000000000002', LOCALTIMESTAMP + interval '14 days', true, false),
 ('b0000000-0000-0000-0000-000000000004', 1, 'Revision 1', 'Lincoln Revision 1', 1, '5a000000-0000-0000-0000-000000000004', 'b1000000-0000-0000-0000-000000000002', LOCALTIMESTAMP + interval '21 days', true, false),
 ('b0000000-0000-0000-0000-000000000005', 0, 'Base Bid', 'Harbor Base Bid', 0, '5a000000-0000-0000-0000-000000000003', 'b1000000-0000-0000-0000-000000000003', LOCALTIMESTAMP - interval '40 days', false, false),
 ('b0000000-0000-0000-0000-000000000006', 1, 'Change Order 1', 'Harbor Change Order 1', 3, '5a000000-0000-0000-0000-000000000002', 'b1000000-0000-0000-0000-000000000003', LOCALTIMESTAMP - interval '20 days', false, false),
 ('b0000000-0000-0000-0000-000000000007', 0, 'Base Bid', 'Library Base Bid', 0, '5a000000-0000-0000-0000-000000000001', 'b1000000-0000-0000-0000-000000000004', LOCALTIMESTAMP + interval '30 days', true, false),
 ('b0000000-0000-0000-0000-000000000008', 9, 'Old Draft', 'Library Old Draft', 0, '5a000000-0000-0000-0000-000000000001', 'b1000000-0000-0000-0000-000000000004', NULL, false, true);

INSERT INTO dbo."BidTotal" ("BidUid", "LRealTotalAmount", "MRealTotalAmount", "ERealTotalAmount", "SRealTotalAmount", "ORealTotalAmount", "RealTotalAmount", "TotalAmount") VALUES
 ('b0000000-0000-0000-0000-000000000001', 420000, 610000, 85000, 560000, 40000, 1715000, 1715000),
 ('b0000000-0000-0000-0000-000000000002', 38000, 52000, 6000, 15000, 2000, 113000, 113000),
 ('b0000000-0000-0000-0000-000000000003', 610000, 820000, 110000, 640000, 55000, 2235000, 2235000),
 ('b0000000-0000-0000-0000-000000000004', 625000, 835000, 112000, 650000, 56000, 2278000, 2278000),
 ('b0000000-0000-0000-0000-000000000005', 240000, 330000, 45000, 250000, 20000, 885000, 885000),
 ('b0000000-0000-0000-0000-000000000006', 12000, 18000, 2000, 9000, 1000, 42000, 42000),
 ('b0000000-0000-0000-0000-000000000007', 150000, 210000, 30000, 180000, 12000, 582000, 582000),
 ('b0000000-0000-0000-0000-000000000008', 1000, 1000, 0, 0, 0, 2000, 2000);

-- labor: regions, master classes and rates, and the bid's own copies
INSERT INTO dbo."LaborRegions" ("Uid", "Name", "Order") VALUES
 ('a0000000-0000-0000-0000-000000000001', 'Default', 0),
 ('a0000000-0000-0000-0000-000000000002', 'North', 1),
 ('a0000000-0000-0000-0000-000000000003', 'South', 2);

INSERT INTO dbo."MasterLaborClass" ("Uid", "Name", "Order") VALUES
 ('7c000000-0000-0000-0000-000000000001', 'Foreman', 1),
 ('7c000000-0000-0000-0000-000000000002', 'Journeyman', 2),
 ('7c000000-0000-0000-0000-000000000003', 'Apprentice', 3);

INSERT INTO dbo."MasterLaborClassItem" ("LaborClassUid", "LaborRegionUid", "ItemName", "ItemType", "Order", "RegularTimeVal", "OverTimeVal", "DoubleTimeVal", "Rate")
SELECT c."Uid", r."Uid", i.name, i.type, i.ord,
       CASE WHEN i.type = 1 THEN base * rf END, CASE WHEN i.type = 1 THEN base * rf * 1.5 END, CASE WHEN i.type = 1 THEN base * rf * 2 END,
       CASE WHEN i.type = 2 THEN 32.5 ELSE base * rf END
FROM (VALUES ('7c000000-0000-0000-0000-000000000001'::uuid, 58.00), ('7c000000-0000-0000-0000-000000000002'::uuid, 48.00),
             ('7c000000-0000-0000-0000-000000000003'::uuid, 31.00)) AS c0(uid, base)
JOIN dbo."MasterLaborClass" c ON c."Uid" = c0.uid
CROSS JOIN (VALUES ('a0000000-0000-0000-0000-000000000001'::uuid, 1.00), ('a0000000-0000-0000-0000-000000000002'::uuid, 1.08),
                   ('a0000000-0000-0000-0000-000000000003'::uuid, 0.95)) AS r0(uid, rf)
JOIN dbo."LaborRegions" r ON r."Uid" = r0.uid
CROSS JOIN (VALUES ('Base Labor Rate', 1, 1), ('Burden', 2, 2)) AS i(name, type, ord);

INSERT INTO dbo."BidLaborClass" ("Uid", "BidUid", "Name", "Order", "IsOverTimeEnabled") VALUES
 ('7b000000-0000-0000-0000-000000000001', 'b0000000-0000-0000-0000-000000000001', 'Foreman', 1, true),
 ('7b000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000001', 'Journeyman', 2, true),
 ('7b000000-0000-0000-0000-000000000003', 'b0000000-0000-0000-0000-000000000003', 'Foreman', 1, false),
 ('7b000000-0000-0000-0000-000000000004', 'b0000000-0000-0000-0000-000000000003', 'Apprentice', 2, false);

INSERT INTO dbo."BidLaborClassItem" ("LaborClassUid", "LaborRegionUid", "ItemName", "ItemType", "Order", "RegularTimeVal", "OverTimeVal", "DoubleTimeVal", "Rate") VALUES
 ('7b000000-0000-0000-0000-000000000001', 'a0000000-0000-0000-0000-000000000001', 'Base Labor Rate', 1, 1, 58.00, 87.00, 116.00, 58.00),
 ('7b000000-0000-0000-0000-000000000001', 'a0000000-0000-0000-0000-000000000001', 'Burden', 2, 2, NULL, NULL, NULL, 32.50),
 ('7b000000-0000-0000-0000-000000000002', 'a0000000-0000-0000-0000-000000000002', 'Base Labor Rate', 1, 1, 51.84, 77.76, 103.68, 51.84),
 ('7b000000-0000-0000-0000-000000000002', 'a0000000-0000-0000-0000-000000000002', 'Burden', 2, 2, NULL, NULL, NULL, 32.50),
 ('7b000000-0000-0000-0000-000000000003', 'a0000000-0000-0000-0000-000000000001', 'Base Labor Rate', 1, 1, 58.00, 87.00, 116.00, 58.00),
 ('7b000000-0000-0000-0000-000000000004', 'a0000000-0000-0000-0000-000000000003', 'Base Labor Rate', 1, 1, 29.45, 44.18, 58.90, 29.45);

-- bid structure: sections, items and their totals, labor and material rows
INSERT INTO dbo."BidSection" ("Uid", "BidUid", "SectionName", "SortOrder") VALUES
 ('5e000000-0000-0000-0000-000000000001', 'b0000000-0000-0000-0000-000000000001', 'Sitework', 1),
 ('5e000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000001', 'Concrete', 2),
 ('5e000000-0000-0000-0000-000000000003', 'b0000000-0000-0000-0000-000000000003', 'Framing', 1);

INSERT INTO dbo."BidFormatSection" ("Uid", "BidUid", "Code", "SectionName", "SortOrder") VALUES
 ('5f000000-0000-0000-0000-000000000001', 'b0000000-0000-0000-0000-000000000001', '02', 'Existing Conditions', 1),
 ('5f000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000001', '03', 'Concrete', 2),
 ('5f000000-0000-0000-0000-000000000003', 'b0000000-0000-0000-0000-000000000003', '06', 'Wood, Plastics, and Composites', 1);

INSERT INTO dbo."BidItem" ("Uid", "BidUid", "Code", "Qty", "SectionUid", "ItemName", "Description", "IsActive", "SortOrder") VALUES
 ('1b000000-0000-0000-0000-000000000001', 'b0000000-0000-0000-0000-000000000001', '02-100', 1200, '5e000000-0000-0000-0000-000000000001', 'Excavation', 'Bulk excavation', true, 1),
 ('1b000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000001', '03-300', 450, '5e000000-0000-0000-0000-000000000002', 'Slab on grade', '4in slab on grade', true, 2),
 ('1b000000-0000-0000-0000-000000000003', 'b0000000-0000-0000-0000-000000000001', '03-310', 120, '5e000000-0000-0000-0000-000000000002', 'Footings', 'Spread footings', true, 3),
 ('1b000000-0000-0000-0000-000000000004', 'b0000000-0000-0000-0000-000000000003', '06-100', 800, '5e000000-0000-0000-0000-000000000003', 'Wall framing', 'Metal stud framing', true, 1),
 ('1b000000-0000-0000-0000-000000000005', 'b0000000-0000-0000-0000-000000000003', '06-200', 60, '5e000000-0000-0000-0000-000000000003', 'Blocking', 'Wood blocking', false, 2);

INSERT INTO dbo."BidItemTotal" ("BidItemUid", "LRealTotalAmount", "MRealTotalAmount", "ERealTotalAmount", "SRealTotalAmount", "ORealTotalAmount", "RealTotalAmount") VALUES
 ('1b000000-0000-0000-0000-000000000001', 24000, 3000, 18000, 0, 500, 45500),
 ('1b000000-0000-0000-0000-000000000002', 31000, 42000, 2500, 0, 800, 76300),
 ('1b000000-0000-0000-0000-000000000003', 12000, 15000, 1000, 0, 200, 28200),
 ('1b000000-0000-0000-0000-000000000004', 44000, 38000, 1200, 0, 600, 83800),
 ('1b000000-0000-0000-0000-000000000005', 2400, 1800, 0, 0, 0, 4200);

INSERT INTO dbo."BidItemLaborRow" ("ItemUid", "LaborClassUid", "Crew", "HrsPerDay", "HourlyRate", "IsActive", "TotalAmount") VALUES
 ('1b000000-0000-0000-0000-000000000001', '7b000000-0000-0000-0000-000000000001', 1, 8, 90.50, true, 7240),
 ('1b000000-0000-0000-0000-000000000001', '7b000000-0000-0000-0000-000000000002', 3, 8, 84.34, true, 16760),
 ('1b000000-0000-0000-0000-000000000002', '7b000000-0000-0000-0000-000000000002', 4, 8, 84.34, true, 31000),
 ('1b000000-0000-0000-0000-000000000004', '7b000000-0000-0000-0000-000000000003', 2, 8, 58.00, true, 44000);

-- material rows: some prices fresh, some older than 180 days, some older than a year
INSERT INTO dbo."BidItemMaterialRow" ("ItemUid", "MaterialID", "Name", "Price", "Count", "EditDate", "IsActive", "TotalAmount") VALUES
 ('1b000000-0000-0000-0000-000000000002', 'CON-3000', 'Ready-mix concrete 3000 psi', 145.00, 60, LOCALTIMESTAMP - interval '20 days', true, 8700),
 ('1b000000-0000-0000-0000-000000000002', 'REB-4', 'Rebar #4', 0.85, 4200, LOCALTIMESTAMP - interval '210 days', true, 3570),
 ('1b000000-0000-0000-0000-000000000003', 'FRM-PLY', 'Form plywood 3/4in', 42.00, 80, LOCALTIMESTAMP - interval '400 days', true, 3360),
 ('1b000000-0000-0000-0000-000000000004', 'STUD-362', 'Metal stud 3-5/8in 20ga', 6.10, 2400, LOCALTIMESTAMP - interval '190 days', true, 14640),
 ('1b000000-0000-0000-0000-000000000004', 'TRK-362', 'Metal track 3-5/8in', 5.40, 600, LOCALTIMESTAMP - interval '500 days', false, 3240),
 ('1b000000-0000-0000-0000-000000000005', 'LBR-2X6', 'Lumber 2x6 SPF', 7.25, 200, LOCALTIMESTAMP - interval '30 days', true, 1450);

INSERT INTO dbo."BidItemMaterial" ("Code", "Description", "UOM", "Price", "UpdatedDate") VALUES
 ('CON-3000', 'Ready-mix concrete 3000 psi', 'CY', 145.00, LOCALTIMESTAMP - interval '20 days'),
 ('REB-4', 'Rebar #4', 'LB', 0.85, LOCALTIMESTAMP - interval '210 days'),
 ('STUD-362', 'Metal stud 3-5/8in 20ga', 'EA', 6.10, LOCALTIMESTAMP - interval '190 days');

-- markups, adjustments, indirect costs
INSERT INTO dbo."BidMarkup" ("BidUid", "MarkupName", "MarkupPercent", "MarkupAmount", "SortOrder") VALUES
 ('b0000000-0000-0000-0000-000000000001', 'Overhead', 10, 145000, 1),
 ('b0000000-0000-0000-0000-000000000001', 'Profit', 5, 79750, 2),
 ('b0000000-0000-0000-0000-000000000003', 'Overhead', 12, 240000, 1);

INSERT INTO dbo."BidAdjustment" ("BidUid", "AdjustmentName", "AdjustmentAmount", "SortOrder") VALUES
 ('b0000000-0000-0000-0000-000000000001', 'Value engineering credit', -12500, 1),
 ('b0000000-0000-0000-0000-000000000003', 'Winter conditions', 18000, 1);

INSERT INTO dbo."DefaultIndirectCostMarkup" ("Uid", "Name") VALUES
 ('d0000000-0000-0000-0000-000000000001', 'Small Tools'),
 ('d0000000-0000-0000-0000-000000000002', 'Safety');

INSERT INTO dbo."BidIndirectCostItem" ("Uid", "BidUid", "Name", "Percent", "Amount", "SortOrder", "IsActive") VALUES
 ('1c000000-0000-0000-0000-000000000001', 'b0000000-0000-0000-0000-000000000001', 'Small Tools', 2.5, 10500, 1, true),
 ('1c000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000001', 'Safety', 1.0, 4200, 2, true);

INSERT INTO dbo."BidIndirectCostMarkupEntity" ("BidUid", "SeqId", "IndirectCostItemUid", "DefaultIndirectCostMarkupUid", "Percent", "Amount") VALUES
 ('b0000000-0000-0000-0000-000000000001', 1, '1c000000-0000-0000-0000-000000000001', 'd0000000-0000-0000-0000-000000000001', 2.5, 10500),
 ('b0000000-0000-0000-0000-000000000001', 2, '1c000000-0000-0000-0000-000000000002', 'd0000000-0000-0000-0000-000000000002', 1.0, 4200);

-- takeoff / conditions
INSERT INTO dbo."ConditionQuantity" ("Uid", "IsPricing") VALUES
 ('cb000000-0000-0000-0000-000000000001', true),
 ('cb000000-0000-0000-0000-000000000002', false);

INSERT INTO dbo."Condition" ("BidUid", "IsSubtractQuantityFromParent") VALUES
 ('b0000000-0000-0000-0000-000000000001', false);

INSERT INTO dbo."TakeoffQuantityResult" ("BidUid", "ConditionQuantityUid", "Quantity") VALUES
 ('b0000000-0000-0000-0000-000000000001', 'cb000000-0000-0000-0000-000000000001', 450),
 ('b0000000-0000-0000-0000-000000000001', 'cb000000-0000-0000-0000-000000000002', 120);

INSERT INTO dbo."ConditionItem" ("BidUid", "BidItemUid", "ConditionQuantityUid", "LaborEstimate", "MaterialEstimate", "EquipmentEstimate", "SubsEstimate", "OtherEstimate") VALUES
 ('b0000000-0000-0000-0000-000000000001', '1b000000-0000-0000-0000-000000000002', 'cb000000-0000-0000-0000-000000000001', 31000, 42000, 2500, 0, 800),
 ('b0000000-0000-0000-0000-000000000001', '1b000000-0000-0000-0000-000000000003', 'cb000000-0000-0000-0000-000000000002', 12000, 15000, 1000, 0, 200);

INSERT INTO dbo."Estimate" ("BidUid", "SectionUid", "ConditionQuantityUid", "LabOriginal", "MatOriginal", "EquOriginal", "SubOriginal", "OthOriginal") VALUES
 ('b0000000-0000-0000-0000-000000000001', '5e000000-0000-0000-0000-000000000002', 'cb000000-0000-0000-0000-000000000001', 31000, 42000, 2500, 0, 800),
 ('b0000000-0000-0000-0000-000000000001', '5e000000-0000-0000-0000-000000000002', 'cb000000-0000-0000-0000-000000000002', 12000, 15000, 1000, 0, 200);

-- general conditions
INSERT INTO dbo."GCSettings" ("BidUid", "Mobilication", "WorkDuration", "CloseOutDuration", "WorkWeek") VALUES
 ('b0000000-0000-0000-0000-000000000001', 2, 9, 1, 40),
 ('b0000000-0000-0000-0000-000000000003', 3, 12, 2, 40);

INSERT INTO dbo."BidGCItemGroup" ("Uid", "Name", "Order") VALUES
 ('6a000000-0000-0000-0000-000000000001', 'Supervision', 1),
 ('6a000000-0000-0000-0000-000000000002', 'Temporary Facilities', 2);

INSERT INTO dbo."BidGCItemUOM" ("Uid", "Name") VALUES
 ('6b000000-0000-0000-0000-000000000001', 'Month'),
 ('6b000000-0000-0000-0000-000000000002', 'Each');

INSERT INTO dbo."BidGCItem" ("Uid", "BidUid", "IsReoccurring", "GroupUid", "SectionUid", "Order", "Description", "LaborClassUid",
    "GCLaborCalculationMethod", "GCExpenseCalculationMethod", "ExpenseDurationUOM", "ExpenseUOMUid", "LaborQty", "LaborDurationUOM",
    "LaborHoursPer", "HrsPerWeek", "QtyAmount", "MaterialPrice", "EquipmentPrice", "SubsPrice", "OtherPrice", "TypeSource",
    "ItemCode", "ItemName", "Units", "IsRecap") VALUES
 ('6c000000-0000-0000-0000-000000000001', 'b0000000-0000-0000-0000-000000000001', true, '6a000000-0000-0000-0000-000000000001', '5e000000-0000-0000-0000-000000000001', 1,
  'Project superintendent', '7b000000-0000-0000-0000-000000000001', 1, 5, 1, '6b000000-0000-0000-0000-000000000001', 1, 1, 40, 40, 1, 0, 0, 0, 0, 'LABOR', 'GC-010', 'Superintendent', 'MO', false),
 ('6c000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000001', true, '6a000000-0000-0000-0000-000000000002', '5e000000-0000-0000-0000-000000000001', 2,
  'Site trailer rental', NULL, 0, 5, 1, '6b000000-0000-0000-0000-000000000001', 0, 1, 0, 0, 1, 650, 0, 0, 0, 'GENERAL', 'GC-020', 'Site trailer', 'MO', false),
 ('6c000000-0000-0000-0000-000000000003', 'b0000000-0000-0000-0000-000000000001', false, '6a000000-0000-0000-0000-000000000002', NULL, 3,
  'Temporary fencing', NULL, 0, 1, 2, '6b000000-0000-0000-0000-000000000002', 0, 2, 0, 0, 400, 3.75, 0, 0, 0, 'GENERAL', 'GC-030', 'Temp fence', 'LF', false);

-- master items with sections, categories, manufacturers and their material rows (some prices stale)
INSERT INTO dbo."MasterFormatSection" ("Uid", "SectionCode", "Name") VALUES
 ('f5000000-0000-0000-0000-000000000001', '03', 'Concrete'),
 ('f5000000-0000-0000-0000-000000000002', '05', 'Metals'),
 ('f5000000-0000-0000-0000-000000000003', '06', 'Wood, Plastics, and Composites');

INSERT INTO dbo."MasterItemCategory" ("Uid", "Name") VALUES
 ('ca000000-0000-0000-0000-000000000001', 'Structural'),
 ('ca000000-0000-0000-0000-000000000002', 'Framing'),
 ('ca000000-0000-0000-0000-000000000003', 'Formwork');

INSERT INTO dbo."MasterItemManufacturer" ("Uid", "Name") VALUES
 ('aa000000-0000-0000-0000-000000000001', 'Acme Supply'),
 ('aa000000-0000-0000-0000-000000000002', 'Steel Works Inc'),
 ('aa000000-0000-0000-0000-000000000003', 'Timber Co');

INSERT INTO dbo."MasterItemMaterialRow" ("Uid", "MasterItemUid", "Price", "EditDate") VALUES
 ('ab000000-0000-0000-0000-000000000001', 'ac000000-0000-0000-0000-000000000001', 145.00, LOCALTIMESTAMP - interval '15 days'),
 ('ab000000-0000-0000-0000-000000000002', 'ac000000-0000-0000-0000-000000000002', 0.85, LOCALTIMESTAMP - interval '200 days'),
 ('ab000000-0000-0000-0000-000000000003', 'ac000000-0000-0000-0000-000000000003', 42.00, LOCALTIMESTAMP - interval '420 days'),
 ('ab000000-0000-0000-0000-000000000004', 'ac000000-0000-0000-0000-000000000004', 6.10, LOCALTIMESTAMP - interval '190 days'),
 ('ab000000-0000-0000-0000-000000000005', 'ac000000-0000-0000-0000-000000000005', 5.40, LOCALTIMESTAMP - interval '380 days'),
 ('ab000000-0000-0000-0000-000000000006', 'ac000000-0000-0000-0000-000000000006', 7.25, LOCALTIMESTAMP - interval '40 days');

INSERT INTO dbo."MasterItem" ("Uid", "Code", "Description", "UOM", "MaterialPrice", "MaterialPriceBy", "LastChanged", "ModifiedDate",
    "MaterialRowUid", "SectionUid", "ItemCategoryUid", "ItemManufacturerUid") VALUES
 ('ac000000-0000-0000-0000-000000000001', 'CON-3000', 'Ready-mix concrete 3000 psi', 'CY', 145.00, 'CY', LOCALTIMESTAMP - interval '15 days', LOCALTIMESTAMP - interval '15 days',
  'ab000000-0000-0000-0000-000000000001', 'f5000000-0000-0000-0000-000000000001', 'ca000000-0000-0000-0000-000000000001', 'aa000000-0000-0000-0000-000000000001'),
 ('ac000000-0000-0000-0000-000000000002', 'REB-4', 'Rebar #4', 'LB', 0.85, 'LB', LOCALTIMESTAMP - interval '200 days', LOCALTIMESTAMP - interval '200 days',
  'ab000000-0000-0000-0000-000000000002', 'f5000000-0000-0000-0000-000000000001', 'ca000000-0000-0000-0000-000000000001', 'aa000000-0000-0000-0000-000000000002'),
 ('ac000000-0000-0000-0000-000000000003', 'FRM-PLY', 'Form plywood 3/4in', 'SHT', 42.00, 'SHT', LOCALTIMESTAMP - interval '420 days', LOCALTIMESTAMP - interval '420 days',
  'ab000000-0000-0000-0000-000000000003', 'f5000000-0000-0000-0000-000000000001', 'ca000000-0000-0000-0000-000000000003', 'aa000000-0000-0000-0000-000000000003'),
 ('ac000000-0000-0000-0000-000000000004', 'STUD-362', 'Metal stud 3-5/8in 20ga', 'EA', 6.10, 'EA', LOCALTIMESTAMP - interval '190 days', LOCALTIMESTAMP - interval '190 days',
  'ab000000-0000-0000-0000-000000000004', 'f5000000-0000-0000-0000-000000000002', 'ca000000-0000-0000-0000-000000000002', 'aa000000-0000-0000-0000-000000000002'),
 ('ac000000-0000-0000-0000-000000000005', 'TRK-362', 'Metal track 3-5/8in', 'EA', 5.40, 'EA', LOCALTIMESTAMP - interval '380 days', LOCALTIMESTAMP - interval '380 days',
  'ab000000-0000-0000-0000-000000000005', 'f5000000-0000-0000-0000-000000000002', 'ca000000-0000-0000-0000-000000000002', 'aa000000-0000-0000-0000-000000000002'),
 ('ac000000-0000-0000-0000-000000000006', 'LBR-2X6', 'Lumber 2x6 SPF', 'EA', 7.25, 'EA', LOCALTIMESTAMP - interval '40 days', LOCALTIMESTAMP - interval '40 days',
  'ab000000-0000-0000-0000-000000000006', 'f5000000-0000-0000-0000-000000000003', 'ca000000-0000-0000-0000-000000000002', 'aa000000-0000-0000-0000-000000000003');

-- company-wide settings
INSERT INTO dbo."ControlValues" ("CompanyOverhead", "Overhead", "Profit", "IsProfit2", "BondRate", "PerformRate", "AreaBondRate",
    "AreaPerformRate", "InliewofBondRate", "InLieuBond", "InLieuBondRate", "TriPerformRate", "SnowAddress", "SnowCity", "SnowZip", "SnowCounty") VALUES
 (8, 10, 5, false, 1.2, 0.8, 1.1, 0.7, 0.5, false, 0.5, 0.6, '1 Depot Rd', 'Springfield', '62701', 'Sangamon');

INSERT INTO dbo."Scale" ("Name", "OverheadRate") VALUES ('Standard', 10);

INSERT INTO dbo."TierMarkup" ("Name", "FromAmount", "ToAmount", "Percent") VALUES
 ('Tier 1', 0, 1000000, 8), ('Tier 2', 1000000, 10000000, 6);

INSERT INTO dbo."MasterBid" ("Overhead", "Profit", "BondRate", "PerformRate", "RecapCO10Percentage", "RecapOverheadPercentage") VALUES
 (10, 5, 1.2, 0.8, 10, 10);
