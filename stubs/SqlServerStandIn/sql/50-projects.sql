-- SQL Server stand-in: rows the Project Explorer needs beyond the shared sample data.

-- General conditions of the Lincoln base bid (12 work months): a supervisor's weekly hours (a crew labor class),
-- a monthly expense (calculation method 5, per month), a recurring expense priced once (method 1), and a
-- non-recurring one.
INSERT INTO dbo."BidGCItem" ("Uid", "BidUid", "IsReoccurring", "GroupUid", "Order", "Description", "LaborClassUid",
    "GCLaborCalculationMethod", "GCExpenseCalculationMethod", "ExpenseDurationUOM", "ExpenseUOMUid", "LaborQty",
    "LaborDurationUOM", "LaborHoursPer", "QtyAmount", "MaterialPrice", "EquipmentPrice", "NonReocSubsPrice",
    "ItemCode", "ItemName", "Units") VALUES
 ('6c000000-0000-0000-0000-000000000101', 'b0000000-0000-0000-0000-000000000003', true, '6a000000-0000-0000-0000-000000000001', 1,
  'Site supervisor', '7b000000-0000-0000-0000-000000000003', 1, 1, 1, '6b000000-0000-0000-0000-000000000001', 1,
  1, 20, 1, 0, 0, 0, 'GC-110', 'Supervisor', 'WK'),
 ('6c000000-0000-0000-0000-000000000102', 'b0000000-0000-0000-0000-000000000003', true, '6a000000-0000-0000-0000-000000000002', 2,
  'Temporary power', NULL, 0, 5, 2, '6b000000-0000-0000-0000-000000000001', 1,
  NULL, 0, 1, 1200, 0, 0, 'GC-120', 'Temp power', 'MO'),
 ('6c000000-0000-0000-0000-000000000103', 'b0000000-0000-0000-0000-000000000003', true, '6a000000-0000-0000-0000-000000000002', 3,
  'Dumpster delivery', NULL, 0, 1, 2, '6b000000-0000-0000-0000-000000000002', 2,
  NULL, 0, 1, 0, 450, 0, 'GC-130', 'Dumpster', 'EA'),
 ('6c000000-0000-0000-0000-000000000104', 'b0000000-0000-0000-0000-000000000003', false, '6a000000-0000-0000-0000-000000000002', 4,
  'Mobilization', NULL, 0, 1, 2, '6b000000-0000-0000-0000-000000000002', 1,
  NULL, 0, 1, 0, 0, 7500, 'GC-140', 'Mobilization', 'LS');

-- The archive keeps a project that was entered but never bid.
DO $$
BEGIN
    IF tsql.db_name() = 'RenvaLin_Archive' THEN
        INSERT INTO dbo."BidProject" ("Uid", "ProjectNum", "Name", "City", "State", "Zip", "Address", "Created",
            "RecordDate", "RecordDueDate", "BidProjectClassUid", "LeadEstimatorUid") VALUES
         ('b1000000-0000-0000-0000-000000000101', '0998', 'Maple Street Warehouse', 'Decatur', 'IL', '62521', '40 Maple St',
          LOCALTIMESTAMP - interval '700 days', LOCALTIMESTAMP - interval '700 days', LOCALTIMESTAMP - interval '640 days',
          'c1000000-0000-0000-0000-000000000001', 'e0000000-0000-0000-0000-000000000002');
    END IF;
END $$;

-- Crew of the Lincoln base bid: the wall framing item's takeoff estimate (40 labor days) is worked by two labor rows
-- (Foreman and Apprentice, 2 × 8 h each), and the Apprentice class has base rates in two regions (South and North).
INSERT INTO dbo."BidItemLaborRow" ("ItemUid", "LaborClassUid", "Crew", "HrsPerDay", "HourlyRate", "IsActive", "TotalAmount") VALUES
 ('1b000000-0000-0000-0000-000000000004', '7b000000-0000-0000-0000-000000000004', 2, 8, 29.45, true, 9424);
INSERT INTO dbo."ConditionItem" ("BidUid", "BidItemUid", "LaborEstimate", "MaterialEstimate", "EquipmentEstimate", "SubsEstimate", "OtherEstimate") VALUES
 ('b0000000-0000-0000-0000-000000000003', '1b000000-0000-0000-0000-000000000004', 40, 0, 0, 0, 0);
INSERT INTO dbo."BidLaborClassItem" ("LaborClassUid", "LaborRegionUid", "ItemName", "ItemType", "Order", "RegularTimeVal", "OverTimeVal", "DoubleTimeVal", "Rate") VALUES
 ('7b000000-0000-0000-0000-000000000004', 'a0000000-0000-0000-0000-000000000002', 'Base Labor Rate', 1, 1, 33.48, 50.22, 66.96, 33.48);
