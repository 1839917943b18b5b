-- RemoveSuspendedExtentionAndMore: expressions that nothing uses any more (no measure, application,
-- custom-values config, variable control or parent expression refers to them) are removed, with
-- their references; then field and nested references left without an expression go as well.
DELETE FROM "Expressions" e
WHERE NOT EXISTS (SELECT 1 FROM "DashboardItemMeasures" m WHERE m."ExpressionId" = e."Id")
  AND NOT EXISTS (SELECT 1 FROM "ExpressionApplicationReferences" a WHERE a."ExpressionId" = e."Id")
  AND NOT EXISTS (SELECT 1 FROM "CustomValuesConfigs" c WHERE c."ExpressionId" = e."Id")
  AND NOT EXISTS (SELECT 1 FROM "DashboardItemVariableControlViewSettings" v WHERE v."ExpressionId" = e."Id")
  AND NOT EXISTS (SELECT 1 FROM "NestedExpressionReferences" n WHERE n."ChildId" = e."Id");

DELETE FROM "ExpressionFieldReferences" r
WHERE NOT EXISTS (SELECT 1 FROM "Expressions" e WHERE e."Id" = r."ExpressionId");

DELETE FROM "NestedExpressionReferences" n
WHERE NOT EXISTS (SELECT 1 FROM "Expressions" e WHERE e."Id" = n."ParentId")
   OR NOT EXISTS (SELECT 1 FROM "Expressions" e WHERE e."Id" = n."ChildId");
