namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalTransformationMode
    {
        delete = 0,
        save = 1,
        left = 2,
        right = 3,
        between = 4,
        before_delimiter = 5,
        after_delimiter = 6,
        /// <summary>
        /// The @ prefix is needed because checked and unchecked are C# keywords; the member names
        /// are still checked and unchecked.
        /// </summary>
        @checked = 7,
        @unchecked = 8,
        /// <summary>
        /// Строка смещена назад в рамках группы на заданное количество позиций
        /// </summary>
        lag = 9,
        /// <summary>
        /// Строка смещена вперед в рамках группы на заданное количество позиций
        /// </summary>
        lead = 10,
    }
}
