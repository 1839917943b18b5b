-- RefactorConditionalFormatAndDisplayTables: the condition tables of conditional displays are
-- dropped afterwards; a display whose source field is gone takes the field of its first condition.
UPDATE "DashboardItemConditionalDisplays" d
SET "SourceFieldId" = c."FieldId"
FROM (SELECT DISTINCT ON ("DashboardItemConditionalDisplayId") "DashboardItemConditionalDisplayId" AS display_id, "FieldId"
      FROM "DashboardItemConditionalDisplayConditions"
      ORDER BY "DashboardItemConditionalDisplayId", "Id") c
WHERE c.display_id = d."Id"
  AND NOT EXISTS (SELECT 1 FROM "DashboardItemFields" f WHERE f."Id" = d."SourceFieldId")
  AND EXISTS (SELECT 1 FROM "DashboardItemFields" f WHERE f."Id" = c."FieldId");

UPDATE "ReferenceLineConditionalDisplays" d
SET "SourceFieldId" = c."FieldId"
FROM (SELECT DISTINCT ON ("ReferenceLineConditionalDisplayId") "ReferenceLineConditionalDisplayId" AS display_id, "FieldId"
      FROM "ReferenceLineConditionalDisplayConditions"
      ORDER BY "ReferenceLineConditionalDisplayId", "Id") c
WHERE c.display_id = d."Id"
  AND NOT EXISTS (SELECT 1 FROM "DashboardItemFields" f WHERE f."Id" = d."SourceFieldId")
  AND EXISTS (SELECT 1 FROM "DashboardItemFields" f WHERE f."Id" = c."FieldId");
