/*
 * Marks one method with the last API version string that supports it, exposed read-only as
 * LastVersion.
 */
using System;

namespace ZaldeTec.Swagger.Attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class ApiSupportedUntilAttribute : Attribute
    {
        public ApiSupportedUntilAttribute(string lastVersion)
        {
            LastVersion = lastVersion;
        }

        public string LastVersion { get; }
    }
}
