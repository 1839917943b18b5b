-- Add_bookmark_filter: a bookmark links to the filters of the items of the dashboard it was saved on.
INSERT INTO "FilterBookmarkLinks" ("FilterId", "FilterBookmarkId")
SELECT DISTINCT dif."FilterId", fb."Id"
FROM "FilterBookmarks" fb
JOIN "DashboardItems" di ON di."DashboardId" = fb."DashboardId"
JOIN "DashboardItemFilters" dif ON dif."DashboardItemId" = di."Id"
WHERE NOT EXISTS (SELECT 1 FROM "FilterBookmarkLinks" l WHERE l."FilterId" = dif."FilterId" AND l."FilterBookmarkId" = fb."Id");
