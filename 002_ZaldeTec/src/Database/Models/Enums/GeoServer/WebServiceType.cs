/*
 * Web service kinds: REST is 1 and obsolete, WMS is 2, Custom is 3.
 */
using System;

namespace ZaldeTec.Database.Models.Enums.GeoServer;

public enum WebServiceType
{
    [Obsolete("На данный момент веб служба REST не поддерживается")]
    REST = 1,

    WMS,
    Custom,
}
