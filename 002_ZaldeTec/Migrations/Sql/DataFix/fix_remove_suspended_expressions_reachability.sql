-- FixRemoveSuspendedExpressionsReachability: an expression is in use when it can be reached from a
-- measure, an application, a custom-values config or a variable control, directly or through
-- nested expressions (the earlier cleanup only looked one level deep). Every expression that
-- cannot be reached is removed.
WITH RECURSIVE reachable("Id") AS (
    SELECT "ExpressionId" FROM "DashboardItemMeasures" WHERE "ExpressionId" IS NOT NULL
    UNION SELECT "ExpressionId" FROM "ExpressionApplicationReferences"
    UNION SELECT "ExpressionId" FROM "CustomValuesConfigs" WHERE "ExpressionId" IS NOT NULL
    UNION SELECT "ExpressionId" FROM "DashboardItemVariableControlViewSettings" WHERE "ExpressionId" IS NOT NULL
    UNION SELECT n."ChildId" FROM "NestedExpressionReferences" n JOIN reachable r ON r."Id" = n."ParentId"
)
DELETE FROM "Expressions" e
WHERE NOT EXISTS (SELECT 1 FROM reachable r WHERE r."Id" = e."Id");
