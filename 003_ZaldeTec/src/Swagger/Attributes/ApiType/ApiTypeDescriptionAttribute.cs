using System;

namespace ZaldeTec.Swagger.Attributes.ApiType
{

    /// <summary>
    /// Атрибут для описания типа API (API-ключ, API-токен)
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ApiTypeDescriptionAttribute : Attribute
    {
        /// <summary>
        /// Доступ к API
        /// </summary>
        public ApiAccessType ApiAccessType { get; set; }

        /// <summary>
        /// AllowMultiple lets one method carry several access types, with one attribute instance
        /// per type.
        /// </summary>
        public ApiTypeDescriptionAttribute(ApiAccessType apiAccessType)
        {
            this.ApiAccessType = apiAccessType;
        }
    }
}
