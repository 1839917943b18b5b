-- Fix_HiddenValues_Settings_In_Table_Formatting: in the "Then" part of a table item's formatting
-- rules, a "hiddenValues" setting stored as a bare flag becomes an object {"enabled": flag}.
UPDATE "DashboardItemConditionalFormattingRules" r
SET "Then" = jsonb_set(r."Then", '{hiddenValues}', jsonb_build_object('enabled', r."Then" -> 'hiddenValues'))
FROM "DashboardItemConditionalFormats" f
WHERE f."Id" = r."DashboardItemConditionalFormatId"
  AND jsonb_typeof(r."Then") = 'object'
  AND jsonb_typeof(r."Then" -> 'hiddenValues') = 'boolean';
