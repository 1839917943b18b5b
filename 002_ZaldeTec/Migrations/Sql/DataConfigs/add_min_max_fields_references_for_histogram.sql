-- RefactorConditionalFormatAndDisplayTables: histogram rules (format key ef19685933165fc3de2b5141,
-- the key the table handlers read) scale between a minimum and a maximum field; both start as the
-- rule's source field.
UPDATE "DashboardItemConditionalFormattingRules" r
SET "MinFieldId" = r."SourceFieldId",
    "MaxFieldId" = r."SourceFieldId"
FROM "DashboardItemConditionalFormats" f
WHERE f."Id" = r."DashboardItemConditionalFormatId"
  AND f."GraphConfigKey"::text = 'ef19685933165fc3de2b5141'
  AND r."MinFieldId" IS NULL AND r."MaxFieldId" IS NULL;
