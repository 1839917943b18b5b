using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers;
using ZaldeTec.Formulas.GardeBex.Models;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Formulas;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Formulas appear in two textual forms: alias form (Table1.Field1) and id form (Field1.Id).
/// GetFormulaWithIds and GetFormulaWithAlias convert between them, and every lookup by name is
/// scoped to one application through appId. Members that evaluate a formula take getDataWarehouse,
/// which resolves a warehouse for each data set. They also take checkFieldsConnectivity, which
/// receives the data configs, the additional config, an application id and a flag and returns a
/// bool. GetFormulaStringWithTitleOrDefaultAsync returns a nullable tuple, so callers must handle
/// null before reading formula or title. The cycle check takes a title with salt together with the
/// new formula text.
/// </summary>
public interface IFormulasService
{
   /// <summary>
   /// Получает агрегационные поля из формулы
   /// </summary>
   int[] GetAggregationFieldIdsFromFormula(string inputFormula, int appId);

   /// <summary>
   /// Получает поля из формулы
   /// </summary>
   int[] GetFieldIdsFromFormula(string inputFormula, int appId);

   /// <summary>
   /// Получает поля из формулы
   /// </summary>
   int[] GetFieldIdsFromFormulaSqlAsync(string inputFormula, int appId);

   /// <summary>
   /// Предобработка формулы, replace alias с Table1.Field1 на Field1.Id
   /// </summary>
   string GetFormulaWithIds(string inputFormula, int appId, bool isSqlMode = false, bool recursive = false);

   /// <summary>
   /// Предобработка формулы, replace Field1.Id на Table1.Field1
   /// </summary>
   string GetFormulaWithAlias(string inputFormula, int appId);

   /// <summary>
   /// Возврат текста формулы и заголовка
   /// </summary>
   (string formula, string title)? GetFormulaStringWithTitleOrDefaultAsync(DataConfigItem config);

   /// <summary>
   /// Обрабатывает DataConfigItem в соответствии с его типом
   /// </summary>
   DataConfigItem HandleFormula(DataConfigItem config, DataConfigAdditional configAdditional, int applicationId, Func<DataSet, IDataWarehouse> getDataWarehouse, Func<Dictionary<string, DataConfig>, DataConfigAdditional, int, bool, bool> checkFieldsConnectivity, bool saveMode = false);

   /// <summary>
   /// Предобработка формулы, replace Table1.Field1 на Field1.Id
   /// </summary>
   string GetFormulaSqlWithIdsAsync(string inputFormula, int appId, bool recursive = false);

   /// <summary>
   /// Получение расширенного результата формулы
   /// </summary>
   ExpressionList GetExpressionListWithNewMethod(string formulaOrig, int appId, Func<DataSet, IDataWarehouse> getDataWarehouse, DataConfigAdditional configAdditional, Func<Dictionary<string, DataConfig>, DataConfigAdditional, int, bool, bool> checkFieldsConnectivity);
   /// <summary>
   /// Возвращает список публичных формул по ключу, уже переконвертит идшники в имена полей
   /// </summary>
   Dictionary<string, string> GetPublicFormula();

   /// <summary>
   /// Возвращает список доступных для использования в формуле переменных. Те переменные, которые имеют кейс <see cref="VariableType.CalculatedVariable"/> - получают готовый результат выполнения формулы из их свойства <see cref="VariableOverride.Value"/>.
   /// </summary>
   Dictionary<string, string> GetVariables(List<VariableOverride> variableControls);

   /// <summary>
   /// Собирает в список все объекты которые содержат <see cref="FormulaEntity.SetAnalyticFilters"/>. Нужно для того чтобы по словарю можно было получить все нужные данные для подготовки <see cref="SetAnalyticFilterModel"/>.
   /// </summary>
   Dictionary<FormulaEntity, List<FormulaEntity>> CollectSetAnalyticFiltersEntities(string inputFormula);

   /// <summary>
   /// Получение сущности по Имени поля
   /// </summary>
   DataSetFieldDTO GetField(string fieldAlias, string dsName, int appId);

   /// <summary>
   /// Получение сущности по Идентификатору поля
   /// </summary>
   DataSetFieldDTO GetField(int fieldId);

   /// <summary>
   /// Получение результата вычисляемой переменной
   /// </summary>
   QueryData GetCalculatedVariable(List<IBaseExpressionProperties> expressionPropertiesList, int appId, Func<DataSet, IDataWarehouse> getDataWarehouse, string variable, DataConfigAdditional configAdditional, Func<Dictionary<string, DataConfig>, DataConfigAdditional, int, bool, bool> checkFieldsConnectivity, CancellationToken cToken = default);

   /// <summary>
   /// Проверка циклической ссылки при обновлении формулы или переменной
   /// </summary>
   bool CheckCycleReferenceForUpdateReferenceFormulaAndVariable(string titleWithSalt, string textFormula);
}
