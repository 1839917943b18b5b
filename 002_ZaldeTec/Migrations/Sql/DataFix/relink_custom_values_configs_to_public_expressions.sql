-- RelinkCustomValuesConfigsToPublicExpressions: a custom-values config pointing at an expression
-- that is not published to any application (no application reference) is relinked to the
-- published expression of the item's application with the same title and formula text.
UPDATE "CustomValuesConfigs" c
SET "ExpressionId" = pub."Id"
FROM "DashboardItems" di
JOIN "Dashboards" d ON d."Id" = di."DashboardId"
JOIN "ExpressionApplicationReferences" a ON a."ApplicationId" = d."ApplicationId"
JOIN "Expressions" pub ON pub."Id" = a."ExpressionId",
     "Expressions" cur
WHERE di."Id" = c."DashboardItemId"
  AND cur."Id" = c."ExpressionId"
  AND pub."Id" <> cur."Id"
  AND pub."Title" IS NOT DISTINCT FROM cur."Title"
  AND pub."FormulaText" = cur."FormulaText"
  AND NOT EXISTS (SELECT 1 FROM "ExpressionApplicationReferences" x WHERE x."ExpressionId" = cur."Id");
