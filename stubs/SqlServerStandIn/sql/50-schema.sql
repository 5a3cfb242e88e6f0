-- SQL Server stand-in: Schema Inspector sample rows: GC items of the two base bids whose LaborClassUid names a master
-- labor class (not the bid's own copy), so "Labor Rates (Bid)" lists that class's rates by region. Non-recurring
-- labor: their amount is LaborQty × NonReocurringValueLaborAmount (8 h at the class's Default rate).
INSERT INTO dbo."BidGCItem" ("Uid", "BidUid", "IsReoccurring", "GroupUid", "Order", "Description", "LaborClassUid",
    "GCLaborCalculationMethod", "GCExpenseCalculationMethod", "ExpenseUOMUid", "LaborQty", "NonReocurringValueLaborAmount",
    "NonReocurringLaborDays", "TypeSource", "ItemCode", "ItemName", "Units") VALUES
 ('6c000000-0000-0000-0000-000000000004', 'b0000000-0000-0000-0000-000000000001', false, '6a000000-0000-0000-0000-000000000001', 4,
  'Safety inspections', '7c000000-0000-0000-0000-000000000001', 3, 1, '6b000000-0000-0000-0000-000000000002', 4, 464.00,
  1, 'LABOR', 'GC-040', 'Safety inspection', 'EA'),
 ('6c000000-0000-0000-0000-000000000105', 'b0000000-0000-0000-0000-000000000003', false, '6a000000-0000-0000-0000-000000000001', 5,
  'Closeout walkthrough', '7c000000-0000-0000-0000-000000000002', 3, 1, '6b000000-0000-0000-0000-000000000002', 2, 384.00,
  1, 'LABOR', 'GC-150', 'Closeout walkthrough', 'EA');
