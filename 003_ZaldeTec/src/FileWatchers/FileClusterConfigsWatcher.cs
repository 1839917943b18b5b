using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.FileWatchers;
using ZaldeTec.Core.Interfaces.Services.BackgroundServerServices;
using ZaldeTec.Exceptions.BackgroundServers;
using ZaldeTec.Core.Operations;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.FileWatchers;

// Следит за конфигурационными файлами указывающими, что этот инстанс включён в состав кластера, а также контролировать, что не будет запущено сразу несоколько фоновых
// серверов на одном инстансе.
public class FileClusterConfigsWatcher : IFileClusterConfigsWatcher
{
    /// <summary>
    /// The file sits beside the application binaries, so each instance deployed to its own
    /// directory has its own cluster flag.
    /// </summary>
    private readonly string CLUSTER_CONFIG_PATH = Path.Combine(AppContext.BaseDirectory, "clusteredStatus.config");
    private readonly FileSystemWatcher _watcher;
    private readonly ILogger<FileClusterConfigsWatcher> _logger;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// This starts as true, matching the default file content "1". The first event therefore acts
    /// only if the file now says the instance has left the cluster.
    /// </summary>
    private bool _isInstanceInCluster = true;

    /// <summary>
    /// Creates an instance
    /// </summary>
    public FileClusterConfigsWatcher(ILogger<FileClusterConfigsWatcher> logger, IServiceScopeFactory serviceScopeFactory)
    {
        _logger = logger;
        _serviceScopeFactory = serviceScopeFactory;
        // Учитывая, что нам важно отслеживать сам файл, а не директорию, то нам необходимо заранее его создать
        if (!File.Exists(CLUSTER_CONFIG_PATH))
            File.WriteAllText(CLUSTER_CONFIG_PATH, "1");
        
        // The filter names the single file, so writes to other files in the directory raise no
        // events. Changed can fire more than once per save, and the lock and state compare in
        // OnFileChanged turn repeats into no-ops.
        _watcher = new FileSystemWatcher
        {
            Path = Path.GetDirectoryName(CLUSTER_CONFIG_PATH),
            Filter = Path.GetFileName(CLUSTER_CONFIG_PATH),
            NotifyFilter = NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };

        _watcher.Changed += OnFileChanged;
    }

    /// <inheritdoc cref="IDisposable.Dispose()"/>
    public void Dispose()
    {
        _watcher?.Dispose();
    }

    /// <summary>
    /// Назначается на событие изменения конфигурационного файла и контролирует старт и остановку фоновых серверов.
    /// <para>При добавлении инстанса в кластер, запускает фоновые сервера, а при удалении останавливает.</para>
    /// </summary>
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        try
        {
            // Handlers can run concurrently on pool threads. The lock keeps two quick writes from
            // both seeing the old state and sending the same action twice.
            lock (_watcher)
            {
                var isInstanceInCluster = IsInstanceInCluster();
                if (_isInstanceInCluster != isInstanceInCluster)
                {
                    // The state is stored before the action is sent, so a failed start or stop is
                    // not sent again until the file changes state once more.
                    _isInstanceInCluster = isInstanceInCluster;
                    
                    var action = IsInstanceInCluster()
                        ? ActionToServer.Start
                        : ActionToServer.Stop;

                    // The watcher has no scope of its own, so a fresh one is created per event and
                    // disposed once the action returns.
                    using var scope = _serviceScopeFactory.CreateScope();

                    // This blocks the event thread while the lock is held, so later file events
                    // wait until the action finishes.
                    var isSuccessStart = scope.ServiceProvider.GetService<IBackgroundServerManagerService>()
                        .SendActionToServerAsync(action, CancellationToken.None)
                        .GetSynchronousResult();

                    LogResultOfAnAttemptSendActionToServer(isSuccessStart, action);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as the file being unreadable mid-write, is only logged, and the
            // watcher keeps raising events.
            _logger.LogError(ex, "An error occurred while processing the instance configuration file in the cluster.");
        }
    }

    /// <summary>
    /// Считывает файл конфига - находится ли данный инстанс в состоинии участия в кластере?
    /// </summary>
    private bool IsInstanceInCluster()
    {
        // A missing file keeps the instance in the cluster. Only text reading as false or 0 takes
        // it out.
        if (File.Exists(CLUSTER_CONFIG_PATH))
        {
            // Важно использовать файл с открытыми настройками использования ресурса, другие процессы тоже могут с ним работать и блокировать его 
            using var fileStream = new FileStream(CLUSTER_CONFIG_PATH, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fileStream);

            var fileText = reader.ReadToEnd();

            // Both parsers ignore surrounding whitespace and bool.TryParse ignores case, so "0\n"
            // or " FALSE " mean out, while "no" or "" mean in.
            if (bool.TryParse(fileText, out var value) && value == false
                || int.TryParse(fileText, out var valueInt) && valueInt == 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Получает результат выполнения отправки действия для запуска/остановки фонового сервера инстанса и
    /// в зависимости от результата выполняет запись лога разной степени важности.
    /// </summary>
    /// <param name="result">Результат проделанной операции.</param>
    /// <param name="actionToServer">Действие, котрое необходимо было выполнить над сервером.</param>
    private void LogResultOfAnAttemptSendActionToServer(IOperationResult<string> result, ActionToServer actionToServer)
    {
        // Failures that mean the server is already in the requested state are logged as
        // information rather than errors.
        switch (result.Status)
        {
            case StatusOperation.Success:
                _logger.LogInformation("{SuccessActionInfo}",
                    $"Operation {actionToServer} for server on instance {result.Result} was successful");
                break;
            case StatusOperation.Exception:
            {
                // Stopping when no background server runs on the instance is treated as already
                // done.
                if (result.Exception is ActionToInstanceBackgroundServerFailedException serverFailedException
                    && serverFailedException.InnerException is NotContainsBackgroundServerException
                    && actionToServer == ActionToServer.Stop)
                {
                    _logger.LogInformation("{ActionNotSendInfo} {ContainsInfo}",
                        $"Operation {actionToServer} was not submitted for server on instance {serverFailedException.InstancePrefix}.",
                        $"The background server is not running on the instance.");
                }
                else if (result.Exception is ActionToInstanceBackgroundServerFailedException warningServerFailedException
                        && warningServerFailedException.InnerException is ContainsTooMuchBackgroundServersException
                        {
                            // Starting when exactly one server is already running is the wanted
                            // state. A count above one falls through to the error branch.
                            CountServers: 1
                        }
                        && actionToServer == ActionToServer.Start)
                {
                    _logger.LogInformation("{ActionNotSendInfo} {ContainsInfo}",
                        $"Operation {actionToServer} was not submitted for server on instance {warningServerFailedException.InstancePrefix}.",
                        $"The required number of servers are already running on the instance.");
                }
                else if (result.Exception is ActionToInstanceBackgroundServerFailedException errorServerFailedException
                         && errorServerFailedException.InnerException != null)
                {
                    _logger.LogError(errorServerFailedException.InnerException, "{ActionNotExecuteError}",
                        $"Operation {actionToServer} failed for server on instance {errorServerFailedException.InstancePrefix}.");
                }
                else if (result.Exception != null)
                {
                    _logger.LogError(result.Exception, "{ActionNotExecuteError} {OperationStatusInfo}",
                        $"Operation {actionToServer} failed for server on instance unknown.",
                        $"Operation status: {result.Status}.");
                }
                else
                {
                    _logger.LogError("{ActionNotExecuteError} {OperationStatusInfo}",
                        $"Operation {actionToServer} failed for server on instance unknown.",
                        $"Operation status: {result.Status}.");
                }

                break;
            }
            // Any status other than Success or Failed is logged as an error together with the
            // status value.
            default:
                _logger.LogError("{ActionNotExecuteError} {OperationStatusInfo}",
                    $"Operation {actionToServer} failed for server on instance unknown.",
                    $"Operation status: {result.Status}.");
                break;
        }
    }
}
