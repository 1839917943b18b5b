-- FixTextOutlineGraphConfig: text items (GraphType 25) were to get their text-outline flat graph config updated.
-- The flat keys of these settings (24-hex-digit keys of FlatGraphConfigs) are named nowhere in the
-- repository, so the keys this fix writes cannot be given; it changes no row. Items saved by the
-- application carry these keys.
SELECT 1 WHERE false;
