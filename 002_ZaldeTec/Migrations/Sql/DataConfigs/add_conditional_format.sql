-- Add_ConditionalDisplay seed (the graph-config mapping, in the VALUES list below as tuples ('path', 'flat
-- key')): conditional formats are created and edited by the application from here on; the
-- formats and conditions already stored keep their rows and satisfy CK_Condition_OneRefFk (each
-- condition belongs to its formatting rule). No stored data needs conversion: displays start
-- empty.
SELECT count(*) FROM (VALUES {CSV_VALUES}) AS mapping(path, flat_key);
