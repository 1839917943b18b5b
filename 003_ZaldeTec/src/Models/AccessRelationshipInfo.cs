namespace ZaldeTec.Models;

/// <summary>
/// Модель таблицы <see cref="AccessRelationship"/>
/// </summary>
public static class AccessRelationshipInfo
{
    /// <summary>
    /// Название таблицы <see cref="AccessRelationship"/>
    /// </summary>
    public const string NAME_TABLE = "AccessRelationships";

    /// <summary>
    /// Индексы таблицы <see cref="AccessRelationship"/>
    /// </summary>
    public static class IndexesAccessRelationship
    {
        /// <summary>
        /// Index names on the AccessRelationships table. They must match the index names in the
        /// database schema.
        /// </summary>
        public const string IX_ACCESS_RELATIONSHIP = "IX_AccessRelationship";
        public const string IX_ALLOWOPER_ACCESS_RELATIONSHIP = "IX_AllowOperation_AccessRelationship";
        public const string IX_RESOURCERESOURCEID_ACCESS_RELATIONSHIP = "IX_ResourceResourceId_AccessRelationship";
        public const string IX_ACCESS_SECURITY_RULE_RELATIONSHIP = "IX_ResourceResourceId_SecurityRule_AccessRelationship";
    }
}
