-- FixConditionalDisplayLegacyFormatPriority: the same renumbering for the rules of reference-line
-- formats (line and mark settings), which older versions saved without distinct orders.
UPDATE "LineSettingsConditionalFormattingRules" r
SET "SortOrder" = o.rn
FROM (SELECT "Id", ROW_NUMBER() OVER (PARTITION BY "LineSettingsConditionalFormatId" ORDER BY "SortOrder", "Id") - 1 AS rn
      FROM "LineSettingsConditionalFormattingRules") o
WHERE o."Id" = r."Id" AND r."SortOrder" <> o.rn;

UPDATE "MarkSettingsConditionalFormattingRules" r
SET "SortOrder" = o.rn
FROM (SELECT "Id", ROW_NUMBER() OVER (PARTITION BY "MarkSettingsConditionalFormatId" ORDER BY "SortOrder", "Id") - 1 AS rn
      FROM "MarkSettingsConditionalFormattingRules") o
WHERE o."Id" = r."Id" AND r."SortOrder" <> o.rn;
