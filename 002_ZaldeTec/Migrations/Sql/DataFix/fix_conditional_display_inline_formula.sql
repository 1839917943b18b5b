-- FixConditionalDisplayInlineFormulaPriority: the rules of a conditional format are applied in
-- SortOrder; rules sharing a SortOrder (inline-formula rules were saved with the same one) get
-- consecutive orders 0..n-1, ties kept in creation (Id) order.
UPDATE "DashboardItemConditionalFormattingRules" r
SET "SortOrder" = o.rn
FROM (SELECT "Id", ROW_NUMBER() OVER (PARTITION BY "DashboardItemConditionalFormatId" ORDER BY "SortOrder", "Id") - 1 AS rn
      FROM "DashboardItemConditionalFormattingRules") o
WHERE o."Id" = r."Id" AND r."SortOrder" <> o.rn;
