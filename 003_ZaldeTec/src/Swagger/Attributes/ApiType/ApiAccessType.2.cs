/*
 * Marks whether an API is exposed privately or publicly.
 */
namespace ZaldeTec.Swagger.Attributes.ApiType;

public enum ApiAccessType
{
    Private,
    Public
}
