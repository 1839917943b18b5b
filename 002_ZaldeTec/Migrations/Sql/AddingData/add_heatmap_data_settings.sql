-- Add_HeatMapDataSettings: heat-map data settings (the heat-bit data set and the sort of a field of
-- a heat-map item) are written by the application when a heat-map item is saved; items stored
-- before this migration have none to convert, so no rows are added here.
SELECT 1 WHERE false;
