-- FixCalendarConditionalDisplay: an item has one conditional display; where a calendar item got
-- more than one, only the first (smallest Id) stays.
DELETE FROM "DashboardItemConditionalDisplays" a
USING "DashboardItemConditionalDisplays" b
WHERE a."DashboardItemId" = b."DashboardItemId" AND a."Id" > b."Id";
