-- Down of Add_ExpressionApplicationReferenceId_In_VariableOvveride: before the column is renamed
-- back to VariableId, it takes the id of the application's variable with the expression's title;
-- overrides with no such variable are removed.
UPDATE "VariableOverrides" vo
SET "ExpressionApplicationReferenceId" = v."Id"
FROM "ExpressionApplicationReferences" ear
JOIN "Expressions" e ON e."Id" = ear."ExpressionId"
JOIN "Variables" v ON v."ApplicationId" = ear."ApplicationId" AND v."Title" = e."Title"
WHERE vo."ExpressionApplicationReferenceId" = ear."Id";

DELETE FROM "VariableOverrides" vo
WHERE NOT EXISTS (SELECT 1 FROM "Variables" v WHERE v."Id" = vo."ExpressionApplicationReferenceId");
