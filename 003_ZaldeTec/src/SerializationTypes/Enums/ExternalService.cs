/*
 * External service kinds: GeoServer is 1, DataSource implicitly 2.
 */
namespace ZaldeTec.SerializationTypes.Enums;

public enum ExternalService
{
    GeoServer = 1,
    DataSource
}
