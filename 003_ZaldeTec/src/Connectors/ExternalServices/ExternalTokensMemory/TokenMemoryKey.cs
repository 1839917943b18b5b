/*
 * Builds a string key of the form TGS.<service>.<UserId>. DataSource maps to ClickHouse and
 * GeoServer to GeoServer, and any other service throws UnknownExternalServiceException.
 */
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;

public sealed record TokenMemoryKey(ExternalService ExternalService, String UserId)
{
    public String GetKey()
    {
        var en = ExternalService switch
        {
            ExternalService.GeoServer => "GeoServer",
            ExternalService.DataSource => "ClickHouse",
            _ => throw new UnknownExternalServiceException($"Not found external service: {ExternalService}")
        };
        return $"TGS.{en}.{UserId}";
    }
}
