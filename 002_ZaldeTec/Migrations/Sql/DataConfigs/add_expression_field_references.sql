-- AddExpressionFieldReferences (run again by UpdateExpressionReferences with FormulaId replaced by
-- ExpressionId): every expression refers to the data-set fields its text names as [OriginalFieldName].
INSERT INTO "ExpressionFieldReferences" ("FormulaId", "DataSetFieldId")
SELECT DISTINCT e."Id", f."Id"
FROM "Expressions" e
JOIN "DataSetFields" f ON f."OriginalFieldName" IS NOT NULL
                      AND position('[' || f."OriginalFieldName" || ']' IN e."FormulaText") > 0
WHERE NOT EXISTS (SELECT 1 FROM "ExpressionFieldReferences" r
                  WHERE r."FormulaId" = e."Id" AND r."DataSetFieldId" = f."Id");
