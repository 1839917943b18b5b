-- RefactorConditionalFormatAndDisplayTables, run once per rule family ({RULE_TABLE},
-- {RULE_CONDITION_TABLE}, {RULE_CONDITION_ID}, {FORMAT_TABLE}, {FORMAT_ID} are filled in by the
-- migration): the conditions of a rule, whose table is dropped afterwards, are folded into the rule:
-- its Key becomes the conditions' texts joined with AND (in condition order) and, where the rule
-- has no source field yet, it takes the field of its first condition. Formats left without any rule
-- are removed.
UPDATE "{RULE_TABLE}" r
SET "Key" = c.texts
FROM (SELECT "{RULE_CONDITION_ID}" AS rule_id,
             string_agg("Text", ' AND ' ORDER BY "Id") AS texts
      FROM "{RULE_CONDITION_TABLE}"
      WHERE "Text" IS NOT NULL AND "Text" <> ''
      GROUP BY "{RULE_CONDITION_ID}") c
WHERE c.rule_id = r."Id";

UPDATE "{RULE_TABLE}" r
SET "SourceFieldId" = c."FieldId"
FROM (SELECT DISTINCT ON ("{RULE_CONDITION_ID}") "{RULE_CONDITION_ID}" AS rule_id, "FieldId"
      FROM "{RULE_CONDITION_TABLE}"
      ORDER BY "{RULE_CONDITION_ID}", "Id") c
WHERE c.rule_id = r."Id"
  AND NOT EXISTS (SELECT 1 FROM "DashboardItemFields" f WHERE f."Id" = r."SourceFieldId")
  AND EXISTS (SELECT 1 FROM "DashboardItemFields" f WHERE f."Id" = c."FieldId");

DELETE FROM "{FORMAT_TABLE}" f
WHERE NOT EXISTS (SELECT 1 FROM "{RULE_TABLE}" r WHERE r."{FORMAT_ID}" = f."Id");
