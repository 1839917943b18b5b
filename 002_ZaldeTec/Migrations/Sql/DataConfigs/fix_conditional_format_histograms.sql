-- Fix_ConditionalFormat_Histograms: histogram rules (format key ef19685933165fc3de2b5141) that lost
-- their minimum or maximum field fall back to the rule's source field.
UPDATE "DashboardItemConditionalFormattingRules" r
SET "MinFieldId" = COALESCE(r."MinFieldId", r."SourceFieldId"),
    "MaxFieldId" = COALESCE(r."MaxFieldId", r."SourceFieldId")
FROM "DashboardItemConditionalFormats" f
WHERE f."Id" = r."DashboardItemConditionalFormatId"
  AND f."GraphConfigKey" = 'ef19685933165fc3de2b5141'
  AND (r."MinFieldId" IS NULL OR r."MaxFieldId" IS NULL);
