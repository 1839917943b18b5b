-- AddExpressionFieldReferences (run again by UpdateExpressionReferences with FormulaId replaced by
-- ExpressionId): every expression refers to the data-set fields its text names as [ColumnName].
INSERT INTO "ExpressionFieldReferences" ("FormulaId", "DataSetFieldId")
SELECT DISTINCT e."Id", f."Id"
FROM "Expressions" e
JOIN "DataSetFields" f ON f."ColumnName" IS NOT NULL
                      AND position('[' || f."ColumnName" || ']' IN e."FormulaText") > 0
WHERE NOT EXISTS (SELECT 1 FROM "ExpressionFieldReferences" r
                  WHERE r."FormulaId" = e."Id" AND r."DataSetFieldId" = f."Id");
