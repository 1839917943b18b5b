-- TargetRelatedDataSort: sorts written before the target columns existed sort by their own field,
-- so they are not target-related.
UPDATE "DashboardItemSorts"
SET "IsTargetRelated" = false
WHERE "TargetFieldId" IS NULL;
