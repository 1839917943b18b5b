/*
 * Geo server web service kinds, stored as explicit values 1 to 3.
 */
using System;

namespace ZaldeTec.Models.Enums.GeoServer;

/// <summary>
/// тип веб-службы
/// </summary>
public enum WebServiceType 
{
    [Obsolete("На данный момент веб служба REST не поддерживается")]
    REST = 1,

    WMS = 2,

    Custom = 3
}
