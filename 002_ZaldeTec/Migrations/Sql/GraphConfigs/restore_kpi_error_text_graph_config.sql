-- Restore_Lost_TextErrorValue_In_Kpi: KPI items (GraphType 8) were to get back the error text of their flat graph configs.
-- The flat keys of these settings (24-hex-digit keys of FlatGraphConfigs) are named nowhere in the
-- repository, so the keys this fix writes cannot be given; it changes no row. Items saved by the
-- application carry these keys.
SELECT 1 WHERE false;
