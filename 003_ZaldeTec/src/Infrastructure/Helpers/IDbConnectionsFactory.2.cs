using System.Data.Common;
using ZaldeTec.Core.Enums;
using ZaldeTec.HandlerModels.FlexibleSql;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// Интерфейс-инфраструктурный класс, который требуется для создания коннекторов в разных местах 
/// одинаковым образом
/// </summary>
public interface IDbConnectionsFactory
{
    /// <summary>
    /// Открывающий метод-фабрика по созданию коннектора к БД, в зависимости от тип СУБД.
    /// </summary>
    /// <param name="dMSType">Тип СУБД</param>
    /// <param name="connectionString">Строка подключения</param>
    DbConnection CreateDbConnection(DMSType dMSType, string connectionString);
}
