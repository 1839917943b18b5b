-- Add_ExpressionApplicationReferenceId_In_VariableOvveride: an override of a variable now points at
-- the application's variable expression of the same title; overrides with no such expression are
-- removed (the foreign key added next needs a real reference).
UPDATE "VariableOverrides" vo
SET "ExpressionApplicationReferenceId" = ear."Id"
FROM "Variables" v
JOIN "ExpressionApplicationReferences" ear ON ear."ApplicationId" = v."ApplicationId" AND ear."IsVariable"
JOIN "Expressions" e ON e."Id" = ear."ExpressionId" AND e."Title" = v."Title"
WHERE vo."VariableId" = v."Id";

DELETE FROM "VariableOverrides" WHERE "ExpressionApplicationReferenceId" = 0;
