-- RestoreCustomValuesConfigsExpressionReferences: a custom-values config whose expression is no
-- longer referenced by the item's application gets that reference back.
INSERT INTO "ExpressionApplicationReferences" ("ApplicationId", "ExpressionId", "IsVariable")
SELECT DISTINCT ON (c."ExpressionId") d."ApplicationId", c."ExpressionId", false
FROM "CustomValuesConfigs" c
JOIN "DashboardItems" di ON di."Id" = c."DashboardItemId"
JOIN "Dashboards" d ON d."Id" = di."DashboardId"
WHERE c."ExpressionId" IS NOT NULL
  AND d."ApplicationId" IS NOT NULL
  AND NOT EXISTS (SELECT 1 FROM "ExpressionApplicationReferences" a WHERE a."ExpressionId" = c."ExpressionId");
