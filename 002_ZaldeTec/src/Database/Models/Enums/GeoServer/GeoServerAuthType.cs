/*
 * Authentication kinds numbered from 1: Basic is 1 and Kerberos is 2.
 */
namespace ZaldeTec.Database.Models.Enums.GeoServer;

public enum GeoServerAuthType
{
    Basic = 1,
    Kerberos,
}
