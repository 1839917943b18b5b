/*
 * Lists the filter operations a parsed filter can carry; only equality exists.
 */
namespace ZaldeTec.UrlFilters.Enums;

public enum UrlFilterType
{
    Equal
}
