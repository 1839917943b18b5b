using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Dashboard.Item;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers;

/// <summary>
/// Contract for one kind of data source handler. Connection settings move between two shapes: the
/// client-side dictionary of string fields and the stored DataSourceParameter list.
/// PrepareDataSourceFieldParameters converts stored parameters to fields and leaves the password
/// out unless isNeedPassword is true. PrepareDataSourceDatabaseParameters converts the other way
/// and may also receive the parameters stored before. CheckConnectivity reports failure as a false
/// key paired with its Exception, so callers read the pair's key for success. Export values use
/// case-sensitive keys, and booleans become "1" or "0". For GetDataSourceQueryResult, noCache false
/// keeps the result cached in memory, and noCache true drops the cache. InitializeHandler supplies
/// per-handler configuration through DataHandlerConfig.
/// </summary>
public interface IDataSource
{
	/// <summary>
	/// 	Выполняет запрос к источнику данных.
	/// </summary>
	/// <param name="query">Запрос.</param>
	/// <param name="maxRows">Максимальное кличество строк в запросе.</param>
	/// <param name="noCache">Признак - не было ли запроса ранее? [false = кэшировать в памяти, true = удалить кэш]</param>
	/// <param name="etl">Признак - нужно ли получать данные для ETL-процесса? [null = default]</param>
	/// <param name="userName">Логин пользователя</param>
	/// <param name="cToken">Токен отмены асинхронной операции.</param>
	Task<QueryResult> GetDataSourceQueryResult(
		DataSource dataSource,
		bool isDirect,
		QueryBuilder query,
		int? maxRows,
		bool noCache = false,
		bool etl = false, string userName = null, CancellationToken cToken = default);

	/// <summary>
	/// Получить информацию о параметрах источника данных, реализованного классом, наследуемым IDataSource интерфейс.
	/// </summary>
	List<ParameterWithLocalization> GetDataSourceParameters();

	/// <summary>
	/// Подготовить информацию о параметрах источника данных к полям на клиенте.
	/// </summary>
	/// <param name="dataSourceParameters">Параметры источника данных.</param>
	/// <param name="isNeedPassword">Необходимо ли передавать в данных для полей параметр пароля?</param>
	Dictionary<string, string> PrepareDataSourceFieldParameters(
		List<DataSourceParameter> dataSourceParameters,
		bool isNeedPassword = false);

	/// <summary>
	/// Подготовить информацию о параметрах источника данной из параметров для полей.
	/// </summary>
	/// <param name="fieldParameters">Параметры полей.</param>
	/// <param name="previousParameters">Параметры предыдущие.</param>
	List<DataSourceParameter> PrepareDataSourceDatabaseParameters(
		Dictionary<string, string> fieldParameters,
		IEnumerable<DataSourceParameter> previousParameters = null);

	/// <summary>
	/// Подготавливает объект который укзаывает, что соединение успешно либо не успешно с возвращением текста ошибки в случае неуспеха
	/// </summary>
	/// <param name="fieldParameters">Параметры полей со значениями</param>
	/// <param name="previousParameters">Параметры поля источника данных</param>
	Task<KeyValuePair<bool, Exception>> CheckConnectivity(
		Dictionary<string, string> fieldParameters,
		IEnumerable<DataSourceParameter> previousParameters = null, CancellationToken cToken = default);

	/// <summary>
	/// Получить запрос, представляющий набор данных.
	/// </summary>
	/// <param name="baseQuery">Базовый запрос.</param>
	/// <param name="dataSource">Источник данных.</param>
	/// <param name="fields">Поля набора данных.</param>
	/// <param name="transformations">Трансформации полей набора данных.</param>
	/// <param name="needCheck">Признак, обработать трансформации или нет</param>
	Task<QueryBuilder> ConstructQueryByTransformations(
		QueryBuilder baseQuery,
		DataSource dataSource,
		List<DataSetFieldViewModel> fields,
		List<DataSetTransformationViewModel> transformations,
		string connectionString = null,
		bool needCheck = true, CancellationToken cToken = default);

	/// <summary>
	/// The category is read without any DataSource entity, so it describes the handler itself.
	/// GetConcreteDataSourceTypeAsync is the call that inspects a stored DataSource to pick the
	/// concrete type.
	/// </summary>
	DataSourceCategory DataSourceCategory { get; }

	/// <summary>
	/// Подготовка значений параметров подключения к БД для экспорта   <br/>
	/// Ключи параметров хранятся в виде чувствительных к регистру строк вида <br/>
	/// 0 -> host                                                       <br/>
	/// 1 -> port                                                       <br/>
	/// 2 -> database                                                   <br/>
	/// 3 -> username                                                   <br/>
	/// 4 -> password                                                   <br/>
	/// 5 -> ssl                                                       <br/>
	/// 6 -> useImpersonation                                           <br/>
	/// Для каждого ключа есть отдельный константный класс              <br/>
	/// Параметры, значения которых могут принимать логическое значение вида бит 1\0 или true\false     <br/>
	/// переводится в строку "1" или "0" с помощью Convert.ToInt32("0/1") или же с помощью 
	/// ConnectionParametersTranslator.GetStringRepresentationForBool
	/// </summary>
	/// <param name="dataSourceParameters">Параметры из БД</param>
	List<DataSourceParameterExportView> GetDataSourceParameterForExport(IEnumerable<DataSourceParameter> dataSourceParameters);

	/// <summary>
	/// Получение конкретного типа DataSource     <br/>
	/// Потомки должны явно переопредилить данный метод, указав конкретный тип DataSource<br/>
	/// например => DataSource.DataSourceCategory <br/>
	/// </summary>
	/// <param name="dataSource">Объект, полученный из БД</param>
	Task<DataSourceType> GetConcreteDataSourceTypeAsync(DataSource dataSource, CancellationToken cToken = default);

	/// <summary>
	/// 	Метод инициализации значений для различных обработчиков
	/// </summary>
	/// <param name="values">Значения</param>
	void InitializeHandler(DataHandlerConfig values);
}
