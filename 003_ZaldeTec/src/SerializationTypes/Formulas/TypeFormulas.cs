namespace ZaldeTec.SerializationTypes.Formulas {

    /// <summary>
    /// Типы формулы
    /// </summary>
    public enum TypeFormulas {

        /// <summary>
        /// агрегация
        /// </summary>
        Aggregation,

        /// <summary>
        /// выборка выделения
        /// </summary>
        GetFieldSelection,

        /// <summary>
        /// выборка количества выделенных
        /// </summary>
        GetCountSelected,

        /// <summary>
        /// функция агрегации из gardebex (PixAggr)
        /// </summary>
        GardeBexAggr,

        /// <summary>
        /// функция с множественными аргументамиpix-meta (MathFunctions)
        /// </summary>
        MathFunction,
    }
}
