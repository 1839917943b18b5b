-- RestoreMissingDashboardExpressionReferences: an expression used by a measure of a dashboard item
-- is referenced by the application of the item's dashboard (one application per expression, the
-- key is unique); missing references are added.
INSERT INTO "ExpressionApplicationReferences" ("ApplicationId", "ExpressionId", "IsVariable")
SELECT DISTINCT ON (m."ExpressionId") d."ApplicationId", m."ExpressionId", false
FROM "DashboardItemMeasures" m
JOIN "DashboardItemFields" f ON f."DashboardItemMeasureId" = m."Id"
JOIN "DashboardItems" di ON di."Id" = f."DashboardItemId"
JOIN "Dashboards" d ON d."Id" = di."DashboardId"
WHERE m."ExpressionId" IS NOT NULL
  AND d."ApplicationId" IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM "ExpressionApplicationReferences" a WHERE a."ExpressionId" = m."ExpressionId");
