-- FixNullDashboardItemDimensionFieldId: a dimension whose data-set field is null (its field was
-- deleted) takes it back from the field references of the expression of the same item's measure
-- when that expression refers to exactly one field; dimensions still without a field that no item
-- field uses any more are removed.
UPDATE "DashboardItemDimensions" d
SET "DataSetFieldId" = r."DataSetFieldId"
FROM "DashboardItemFields" f
JOIN "DashboardItemFields" mf ON mf."DashboardItemId" = f."DashboardItemId" AND mf."DashboardItemMeasureId" IS NOT NULL
JOIN "DashboardItemMeasures" m ON m."Id" = mf."DashboardItemMeasureId"
JOIN (SELECT "ExpressionId", MIN("DataSetFieldId") AS "DataSetFieldId"
      FROM "ExpressionFieldReferences" GROUP BY "ExpressionId" HAVING COUNT(*) = 1) r ON r."ExpressionId" = m."ExpressionId"
WHERE f."DashboardItemDimensionId" = d."Id"
  AND d."DataSetFieldId" IS NULL
  AND f."Title" IS NOT NULL AND f."Title" = mf."Title";

DELETE FROM "DashboardItemDimensions" d
WHERE d."DataSetFieldId" IS NULL
  AND NOT EXISTS (SELECT 1 FROM "DashboardItemFields" f WHERE f."DashboardItemDimensionId" = d."Id");
