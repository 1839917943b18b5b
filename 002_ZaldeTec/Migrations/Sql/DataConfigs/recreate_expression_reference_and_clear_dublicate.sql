-- Recreate_Expression_Reference_And_Clear_Dublicate: before the unique indexes are built, only the
-- oldest row (smallest Id) of each key stays: (ParentId, ChildId) of the nested references,
-- (DataSetFieldId, ExpressionId) of the field references, ExpressionId of the application
-- references.
DELETE FROM "NestedExpressionReferences" a
USING "NestedExpressionReferences" b
WHERE a."ParentId" = b."ParentId" AND a."ChildId" = b."ChildId" AND a."Id" > b."Id";

DELETE FROM "ExpressionFieldReferences" a
USING "ExpressionFieldReferences" b
WHERE a."DataSetFieldId" = b."DataSetFieldId" AND a."ExpressionId" = b."ExpressionId" AND a."Id" > b."Id";

DELETE FROM "ExpressionApplicationReferences" a
USING "ExpressionApplicationReferences" b
WHERE a."ExpressionId" = b."ExpressionId" AND a."Id" > b."Id";
