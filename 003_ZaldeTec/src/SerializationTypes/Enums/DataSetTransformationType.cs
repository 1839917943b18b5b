/*
 * Dataset transformation kinds with lowercase snake_case names and fixed values 0 to 22; delete is
 * 0, so an unset value reads as delete.
 */
namespace ZaldeTec.SerializationTypes.Enums;

public enum DataSetTransformationType
{
    delete = 0,
    rename = 1,
    duplicate = 2,
    change_type = 3,
    sort = 4,
    filter = 5,
    rows = 6,
    header = 7,
    replace = 8,
    letter_case = 9,
    extraction = 10,
    calculated_column = 11,
    join = 12,
    union = 13,
    split = 14,
    unsplit = 15,
    unique = 16,
    unpivot = 17,
    fill = 18,
    group_by = 19,
    transpose = 20,
    delete_other = 21,
    geojson = 22
}
