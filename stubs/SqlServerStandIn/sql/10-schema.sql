-- SQL Server stand-in: the RenvaLin estimating database's dbo tables, with the columns RenvaLin Manager's SQL reads
-- and writes. Quoted names keep SQL Server's spelling; the stand-in maps unquoted T-SQL names onto them.
-- (uuid = uniqueidentifier, boolean = bit, varchar = nvarchar, timestamp(3) = datetime, numeric = decimal)

CREATE TABLE dbo."Bid" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidNo" integer,
    "BidName" varchar(200),
    "Name" varchar(200),
    "BidTypeId" integer,
    "BidStatusUid" uuid,
    "BidProjectUid" uuid,
    "BidDueDate" timestamp(3),
    "IsActive" boolean NOT NULL DEFAULT false,
    "IsDeleted" boolean NOT NULL DEFAULT false
);
CREATE TABLE dbo."BidProject" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "ProjectNum" varchar(50),
    "Name" varchar(200),
    "City" varchar(100),
    "State" varchar(50),
    "Zip" varchar(20),
    "Address" varchar(200),
    "PrimaryPhone" varchar(50),
    "Email" varchar(100),
    "ProjectURL" varchar(200),
    "Note" text,
    "CreatedDate" timestamp(3),
    "Created" timestamp(3),
    "Modified" timestamp(3),
    "CreatedBy" varchar(100),
    "ModifiedBy" varchar(100),
    "EntryDate" timestamp(3),
    "RecordDate" timestamp(3),
    "RecordDueDate" timestamp(3),
    "LockDate" timestamp(3),
    "ManHours" numeric(18,4),
    "OfficeManHours" numeric(18,4),
    "EstimatedJobDuration" integer,
    "ConstructionContractTerm" varchar(100),
    "ConstructionContractType" varchar(100),
    "ConstructionContractAmount" numeric(18,2),
    "IsConstructionContractAmountSpecified" boolean NOT NULL DEFAULT false,
    "LotArea" numeric(18,4),
    "BidProjectClassUid" uuid,
    "LeadEstimatorUid" uuid,
    "OperationsManagerUid" uuid,
    "BidProgramUid" uuid,
    "CompanyInfoUid" uuid
);
CREATE TABLE dbo."BidStatus" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(100),
    "IsWon" boolean NOT NULL DEFAULT false,
    "IsLost" boolean NOT NULL DEFAULT false
);
CREATE TABLE dbo."BidTotal" (
    "BidUid" uuid PRIMARY KEY,
    "RealTotalAmount" numeric(18,2),
    "LRealTotalAmount" numeric(18,2),
    "MRealTotalAmount" numeric(18,2),
    "ERealTotalAmount" numeric(18,2),
    "SRealTotalAmount" numeric(18,2),
    "ORealTotalAmount" numeric(18,2),
    "TotalAmount" numeric(18,2)
);
CREATE TABLE dbo."BidProjectClass" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(100)
);
CREATE TABLE dbo."Employee" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "FirstName" varchar(100),
    "LastName" varchar(100),
    "EMail" varchar(100),
    "Position" varchar(100)
);
CREATE TABLE dbo."BidProgram" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(100)
);
CREATE TABLE dbo."CompanyInfo" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(200)
);
CREATE TABLE dbo."BidItem" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "Code" varchar(50),
    "Qty" numeric(18,4),
    "SectionUid" uuid,
    "ItemName" varchar(200),
    "Description" varchar(200),
    "IsActive" boolean NOT NULL DEFAULT false,
    "SortOrder" integer
);
CREATE TABLE dbo."BidItemTotal" (
    "BidItemUid" uuid PRIMARY KEY,
    "LRealTotalAmount" numeric(18,2),
    "MRealTotalAmount" numeric(18,2),
    "ERealTotalAmount" numeric(18,2),
    "SRealTotalAmount" numeric(18,2),
    "ORealTotalAmount" numeric(18,2),
    "RealTotalAmount" numeric(18,2)
);
CREATE TABLE dbo."BidSection" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "SectionName" varchar(200),
    "SortOrder" integer
);
CREATE TABLE dbo."BidFormatSection" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "Code" varchar(50),
    "SectionName" varchar(200),
    "SortOrder" integer
);
CREATE TABLE dbo."BidMarkup" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "MarkupName" varchar(200),
    "MarkupPercent" numeric(18,4),
    "MarkupAmount" numeric(18,2),
    "SortOrder" integer
);
CREATE TABLE dbo."BidAdjustment" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "AdjustmentName" varchar(200),
    "AdjustmentAmount" numeric(18,2),
    "SortOrder" integer
);
CREATE TABLE dbo."BidIndirectCostItem" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "Name" varchar(200),
    "Percent" numeric(18,4),
    "Amount" numeric(18,2),
    "SortOrder" integer,
    "IsActive" boolean NOT NULL DEFAULT false
);
CREATE TABLE dbo."BidIndirectCostMarkupEntity" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "SeqId" integer,
    "IndirectCostItemUid" uuid,
    "DefaultIndirectCostMarkupUid" uuid,
    "Percent" numeric(18,4),
    "Amount" numeric(18,2)
);
CREATE TABLE dbo."DefaultIndirectCostMarkup" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(200)
);
CREATE TABLE dbo."Estimate" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "SectionUid" uuid,
    "ConditionQuantityUid" uuid,
    "LabOriginal" numeric(18,2),
    "MatOriginal" numeric(18,2),
    "EquOriginal" numeric(18,2),
    "SubOriginal" numeric(18,2),
    "OthOriginal" numeric(18,2)
);
CREATE TABLE dbo."TakeoffQuantityResult" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "ConditionQuantityUid" uuid,
    "Quantity" numeric(18,4)
);
CREATE TABLE dbo."ConditionQuantity" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "IsPricing" boolean NOT NULL DEFAULT false
);
CREATE TABLE dbo."ConditionItem" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "BidItemUid" uuid,
    "ConditionQuantityUid" uuid,
    "LaborEstimate" numeric(18,2),
    "MaterialEstimate" numeric(18,2),
    "EquipmentEstimate" numeric(18,2),
    "SubsEstimate" numeric(18,2),
    "OtherEstimate" numeric(18,2)
);
CREATE TABLE dbo."Condition" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "IsSubtractQuantityFromParent" boolean NOT NULL DEFAULT false
);
CREATE TABLE dbo."GCSettings" (
    "BidUid" uuid PRIMARY KEY,
    "Mobilication" numeric(18,4),
    "WorkDuration" numeric(18,4),
    "CloseOutDuration" numeric(18,4),
    "WorkWeek" numeric(18,4)
);
CREATE TABLE dbo."BidGCItem" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "IsReoccurring" boolean NOT NULL DEFAULT false,
    "GroupUid" uuid,
    "SectionUid" uuid,
    "Order" integer,
    "Description" varchar(200),
    "LaborClassUid" uuid,
    "GCLaborCalculationMethod" integer,
    "GCExpenseCalculationMethod" integer,
    "ExpenseDurationUOM" integer,
    "ExpenseUOMUid" uuid,
    "LaborQty" numeric(18,4),
    "LaborDurationUOM" integer,
    "LaborHoursPer" numeric(18,4),
    "HrsPerWeek" numeric(18,4),
    "QtyAmount" numeric(18,4),
    "MaterialPrice" numeric(18,2),
    "EquipmentPrice" numeric(18,2),
    "SubsPrice" numeric(18,2),
    "OtherPrice" numeric(18,2),
    "NonReocMaterialPrice" numeric(18,2),
    "NonReocEquipmentPrice" numeric(18,2),
    "NonReocSubsPrice" numeric(18,2),
    "NonReocOtherPrice" numeric(18,2),
    "NonReocurringValueLaborAmount" numeric(18,2),
    "NonReocurringLaborPercent" numeric(18,4),
    "NonReocurringLaborDays" numeric(18,4),
    "TypeSource" varchar(50),
    "ItemCode" varchar(50),
    "ItemName" varchar(200),
    "Units" varchar(50),
    "QtyFormula" varchar(200),
    "CalcFormula" varchar(200),
    "VarFormula" varchar(200),
    "AliasName" varchar(200),
    "IsRecap" boolean NOT NULL DEFAULT false
);
CREATE TABLE dbo."BidGCItemGroup" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(200),
    "Order" integer
);
CREATE TABLE dbo."BidGCItemUOM" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(50)
);
CREATE TABLE dbo."BidGCItemCategoryCost" (
    "ItemUid" uuid,
    "Cost" numeric(18,2)
);
CREATE TABLE dbo."BidConditionGroup" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(200),
    "Caption" varchar(200)
);
CREATE TABLE dbo."BidLaborClass" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "BidUid" uuid,
    "Name" varchar(100),
    "Order" integer,
    "IsOverTimeEnabled" boolean NOT NULL DEFAULT false
);
CREATE TABLE dbo."BidLaborClassItem" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "LaborClassUid" uuid,
    "LaborRegionUid" uuid,
    "ItemName" varchar(100),
    "ItemType" integer,
    "Order" integer,
    "RegularTimeVal" numeric(18,4),
    "OverTimeVal" numeric(18,4),
    "DoubleTimeVal" numeric(18,4),
    "Rate" numeric(18,4)
);
CREATE TABLE dbo."BidItemLaborRow" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "ItemUid" uuid,
    "LaborClassUid" uuid,
    "Crew" numeric(18,4),
    "HrsPerDay" numeric(18,4),
    "HourlyRate" numeric(18,4),
    "IsActive" boolean NOT NULL DEFAULT false,
    "TotalAmount" numeric(18,2)
);
CREATE TABLE dbo."MasterLaborClass" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(100),
    "Order" integer
);
CREATE TABLE dbo."MasterLaborClassItem" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "LaborClassUid" uuid,
    "LaborRegionUid" uuid,
    "ItemName" varchar(100),
    "ItemType" integer,
    "Order" integer,
    "RegularTimeVal" numeric(18,4),
    "OverTimeVal" numeric(18,4),
    "DoubleTimeVal" numeric(18,4),
    "Rate" numeric(18,4)
);
CREATE TABLE dbo."LaborRegions" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(100),
    "Order" integer
);
CREATE TABLE dbo."BidItemMaterialRow" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "ItemUid" uuid,
    "MaterialID" varchar(50),
    "Name" varchar(200),
    "Price" numeric(18,4),
    "Count" numeric(18,4),
    "EditDate" timestamp(3),
    "IsActive" boolean NOT NULL DEFAULT false,
    "TotalAmount" numeric(18,2)
);
CREATE TABLE dbo."BidItemMaterial" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Code" varchar(50),
    "Description" varchar(200),
    "UOM" varchar(20),
    "Price" numeric(18,4),
    "UpdatedDate" timestamp(3)
);
CREATE TABLE dbo."MasterItem" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Code" varchar(50),
    "Description" varchar(200),
    "UOM" varchar(20),
    "MaterialPrice" numeric(18,4),
    "MaterialPriceBy" varchar(20),
    "LastChanged" timestamp(3),
    "ModifiedDate" timestamp(3),
    "MaterialRowUid" uuid,
    "SectionUid" uuid,
    "ItemCategoryUid" uuid,
    "ItemManufacturerUid" uuid
);
CREATE TABLE dbo."MasterItemMaterialRow" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "MasterItemUid" uuid,
    "Price" numeric(18,4),
    "EditDate" timestamp(3)
);
CREATE TABLE dbo."MasterFormatSection" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "SectionCode" varchar(50),
    "Name" varchar(200)
);
CREATE TABLE dbo."MasterItemCategory" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(200)
);
CREATE TABLE dbo."MasterItemManufacturer" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(200)
);
CREATE TABLE dbo."ControlValues" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "CompanyOverhead" numeric(18,4),
    "Overhead" numeric(18,4),
    "Profit" numeric(18,4),
    "IsProfit2" boolean NOT NULL DEFAULT false,
    "BondRate" numeric(18,4),
    "PerformRate" numeric(18,4),
    "AreaBondRate" numeric(18,4),
    "AreaPerformRate" numeric(18,4),
    "InliewofBondRate" numeric(18,4),
    "InLieuBond" boolean NOT NULL DEFAULT false,
    "InLieuBondRate" numeric(18,4),
    "TriPerformRate" numeric(18,4),
    "SnowAddress" varchar(200),
    "SnowCity" varchar(100),
    "SnowZip" varchar(20),
    "SnowCounty" varchar(100)
);
CREATE TABLE dbo."Scale" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(100),
    "OverheadRate" numeric(18,4)
);
CREATE TABLE dbo."TierMarkup" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Name" varchar(100),
    "FromAmount" numeric(18,2),
    "ToAmount" numeric(18,2),
    "Percent" numeric(18,4)
);
CREATE TABLE dbo."MasterBid" (
    "Uid" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
    "Overhead" numeric(18,4),
    "Profit" numeric(18,4),
    "BondRate" numeric(18,4),
    "PerformRate" numeric(18,4),
    "RecapCO10Percentage" numeric(18,4),
    "RecapOverheadPercentage" numeric(18,4)
);
