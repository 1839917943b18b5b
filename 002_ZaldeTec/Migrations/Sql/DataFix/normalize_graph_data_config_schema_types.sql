-- NormalizeGraphDataConfigSchemaTypes: a field's schema type follows what it holds: a measure
-- (GraphDataConfigSchemaType.measures = 0) or a dimension (dimensions = 1).
UPDATE "DashboardItemFields" SET "Type" = 0
WHERE "DashboardItemMeasureId" IS NOT NULL AND "DashboardItemDimensionId" IS NULL AND "Type" <> 0;

UPDATE "DashboardItemFields" SET "Type" = 1
WHERE "DashboardItemDimensionId" IS NOT NULL AND "DashboardItemMeasureId" IS NULL AND "Type" <> 1;
