using System;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// Сервис подлучения версии postgres
/// </summary>
public interface IPostgresVersionProvider
{
    /// <summary>
    /// Возвращает версию Postgres. (Кэшируется на уровне приложения)
    /// </summary>
    Version GetVersion();
}
