using System.Text.Json.Serialization;
using ZaldeTec.DataHandlers.Enums;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings
{
    /// <summary>
    /// Модель настроек инкрементального обновления с указанием поля
    /// </summary>
    public class IncrementSettingsWithFieldViewModel : SimpleIncrementSettingsViewModel, IIncrementSettingsViewModelWithField
    {
        /// <summary>
        /// Идентификатор поля, по которому будет производиться выборка
        /// </summary>
        /// <remarks>
        /// Должно быть заполнено для типов обновления: <see cref="IncrementalTransferMode.ByField"/> и <see cref="IncrementalTransferMode.ByFieldAndOffset" />
        /// </remarks>
        [JsonPropertyName("fieldId")]
        public int FieldId { get; set; }
    }
}
