/*
 * Names the API access kinds. Private, listed first, has value zero and is the default.
 */
namespace ZaldeTec.Swagger.Attributes.ApiType;

public enum ApiAccessType
{
    Private,
    Public
}
