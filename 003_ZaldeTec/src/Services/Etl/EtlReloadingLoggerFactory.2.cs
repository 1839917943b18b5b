/*
 * Builds each reload logger on its own dependency-injection scope so it gets a separate database
 * context, and hands the context and scope to the logger to dispose.
 */
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.DatabaseContext;
using System;

namespace ZaldeTec.Services.Etl {
  public sealed class EtlReloadingLoggerFactory : IEtlReloadingLoggerFactory {
    private readonly IServiceProvider _serviceProvider;

    public EtlReloadingLoggerFactory(IServiceProvider serviceProvider) {
      _serviceProvider = serviceProvider;
    }

    public IEtlReloadingLogger CreateLogger(EtlLoggerCreationArgs creationArgs) {
      var scope = _serviceProvider.CreateScope();
      ZaldeTecDatabaseContext db_context = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
      var logger = new EtlLogger(db_context, creationArgs);
      // The context is attached before the scope, so it is disposed first.
      logger.AttachDisposables(db_context, scope);
      return logger;
    }
  }
}
