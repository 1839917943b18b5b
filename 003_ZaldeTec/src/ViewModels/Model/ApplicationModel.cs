namespace ZaldeTec.ViewModels.Model
{
    using ZaldeTec.Core.Enums;
    using System.Text.Json.Serialization;
    using ZaldeTec.Formulas;

    /// <summary> Описание модели </summary>
    public sealed record ApplicationModel
    {
        /// <summary>
        /// Backing fields are readonly and set only through init accessors, so the model cannot
        /// change after construction. HasAccessToNewQueryBuilder is the exception, since it has a
        /// plain setter.
        /// </summary>
        private readonly ResourceModifierViewModel _accessModifiers;

        /// <summary>
        /// No default, so Tables is null unless initialized. Record equality compares it by
        /// reference, so equal tables in different collections make models unequal.
        /// </summary>
        private readonly IEnumerable<ApplicationModelTable> _tables;

        /// <summary>
        /// Null is still written to JSON here, unlike AllDataSetsIsNotDirect.
        /// </summary>
        private readonly bool? _isDwh;

        private readonly int? _dataSourceId;

        /// <summary>
        /// The Obsolete attribute on both field and property makes every use of this value show a
        /// warning.
        /// </summary>
        [Obsolete("Модель перевели полностью на исопользование UsedNewQueryBuilder. Удалить после выполнения BI-7363.")]
        private readonly RelationshipTypeUsedInModel _relationshipType;

        private readonly bool _usedNewQueryBuilder;

        /// <summary>
        /// When null, the property is left out of serialized JSON rather than written as null.
        /// </summary>
        private readonly bool? _allDataSetsIsNotDirect;

        /// <summary>
        /// Модификаторы доступа.
        /// </summary>
        public ResourceModifierViewModel AccessModifiers { get => _accessModifiers; init => _accessModifiers = value; }

        /// <summary>
        /// Таблицы модели.
        /// </summary>
        public IEnumerable<ApplicationModelTable> Tables { get => _tables; init => _tables = value; }

        /// <summary>
        /// Признак ХД - Хранилище данных.
        /// </summary>
        public bool? IsDwh { get => _isDwh; init => _isDwh = value; }

        /// <summary>
        /// ИД источника данных модели.
        /// </summary>
        public int? DataSourceId { get => _dataSourceId; init => _dataSourceId = value; }

        /// <summary>
        /// Тип связей используемый для данной модели.
        /// </summary>
        [Obsolete("Модель перевели полностью на исопользование UsedNewQueryBuilder. Удалить после выполнения BI-7363.")]
        public RelationshipTypeUsedInModel RelationshipType { get => _relationshipType; init => _relationshipType = value; }

        /// <summary>
        /// Признак использован ли новый построитель запросов.
        /// </summary>
        public bool UsedNewQueryBuilder { get => _usedNewQueryBuilder; init => _usedNewQueryBuilder = value; }

        /// <summary>
        /// Признак того, что если все наборы данных у модели - НЕ прямые подключения.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? AllDataSetsIsNotDirect { get => _allDataSetsIsNotDirect; init => _allDataSetsIsNotDirect = value; }

        /// <summary>
        /// Признак наличия доступа к новому построителю запросов.
        /// </summary>
        public bool HasAccessToNewQueryBuilder { get; set; }
    }
}
