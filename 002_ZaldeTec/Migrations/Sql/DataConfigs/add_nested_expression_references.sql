-- UpdateExpressionReferences (FormulaId is replaced by ExpressionId before it runs): the table is
-- emptied first; an expression is the parent of every other expression whose title its text names
-- as [Title].
INSERT INTO "NestedExpressionReferences" ("ParentId", "ChildId")
SELECT DISTINCT p."Id", c."Id"
FROM "Expressions" p
JOIN "Expressions" c ON c."Id" <> p."Id"
                    AND c."Title" IS NOT NULL AND c."Title" <> ''
                    AND position('[' || c."Title" || ']' IN p."FormulaText") > 0;
