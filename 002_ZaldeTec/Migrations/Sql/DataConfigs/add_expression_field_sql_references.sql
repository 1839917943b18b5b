-- UpdateExpressionFieldReferenceForSql: expressions in SQL mode name their fields by plain column
-- name, not in brackets; they get a reference to every data-set field whose column name their text
-- contains (data-set fields are rows of EtlTableFields by now).
INSERT INTO "ExpressionFieldReferences" ("ExpressionId", "DataSetFieldId")
SELECT DISTINCT e."Id", f."Id"
FROM "Expressions" e
JOIN "EtlTableFields" f ON f."Discriminator" = 'DataSetField'
                      AND f."ColumnName" IS NOT NULL AND f."ColumnName" <> ''
                      AND position(f."ColumnName" IN e."FormulaText") > 0
WHERE e."IsSqlMode"
  AND NOT EXISTS (SELECT 1 FROM "ExpressionFieldReferences" r
                  WHERE r."ExpressionId" = e."Id" AND r."DataSetFieldId" = f."Id");
