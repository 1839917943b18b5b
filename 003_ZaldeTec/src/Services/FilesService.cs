using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Application.AppExportModels;
using static ZaldeTec.Core.Operations.OperationResult;

#pragma warning disable S3358   // Использование тернарных операторов

namespace ZaldeTec.Services;

public sealed class FilesService : IFilesService
{
	private readonly IStringLocalizer<SharedResource>   _localizer;
	private readonly ISettingsService                   _settingsService;
	private readonly ILogger<FilesService>              _logger;
	private readonly string                             _imageStorageFolderName;
	private readonly string                             _biTempFolderName;
	private readonly string                             _imageStorageFolderPath;
	private readonly string                             _biTempFolderPath;
	private readonly FoldersSettings                    _folderSettings;
	private readonly string                             _contentRootPath;


	public FilesService(IWebHostEnvironment            webHostEnvironment,
						IOptions<FoldersSettings> folderSettings,
						IStringLocalizer<SharedResource>  localizer,
						ISettingsService                  settingsService,
						ILogger<FilesService>             logger)
	{
		_localizer              = localizer;
		_folderSettings         = folderSettings.Value;
		_imageStorageFolderName = folderSettings.Value.ImageStorage;
		_biTempFolderName       = folderSettings.Value.TemporaryFolder;
		_imageStorageFolderPath = Path.Combine(webHostEnvironment.ContentRootPath, _imageStorageFolderName);
		_biTempFolderPath       = Path.Combine(webHostEnvironment.ContentRootPath, _biTempFolderName);
		EnsureCreatedAppFolders();
		_settingsService        = settingsService;
		_logger                 = logger;

		_contentRootPath        = webHostEnvironment.ContentRootPath;
	}


	/// <summary>
	/// Сохранение файла из формы во временную папку
	/// </summary>
	/// <param name="formFile">Результат операции из формы</param>
	/// <returns>Название файла для дальнейшей работы</returns>
	public async Task<IOperationResult<string>> SaveFormFileToTempFolder(IFormFile formFile)
	{
		try
		{
			//делаем уникальное имя
			string fileName = Path.GetFileNameWithoutExtension(formFile.FileName).Replace("#", "") + "_" + Guid.NewGuid().ToString() + Path.GetExtension(formFile.FileName);
			//Путь сохранения
			string fullPath = Path.Combine(_biTempFolderPath, fileName);

			await using (Stream stream = formFile.OpenReadStream())
			{
				using (FileStream fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
					await stream.CopyToAsync(fileStream);
			}

			return Success<string>(fileName);
		}
		catch (Exception e)
		{
			return Error<string>(e);
		}
	}

	/// <summary>
	/// Проверка иконки приложения
	/// </summary>
	/// <param name="icon">иконка в формате base64</param>
	/// <returns>результат операции</returns>
	public IOperationResult<byte[]> CheckFileIcon(string icon)
	{
		byte[] result;

		try
		{
			result = Convert.FromBase64String(icon);
		}
		catch (FormatException e)
		{
			return Error<byte[]>(e);
		}
		
		return Success(result);
	}


	/// <summary>
	/// Получение относительного Uri-пути картинки по её имени
	/// </summary>
	/// <param name="fileName">Имя файла</param>
	/// <returns>Относительный URI-путь к файлу с иконкой страницы</returns>
	public string GetImageRelativeUriPath(string fileName) => string.Join("/", "uploaded_images", fileName);

	/// <summary>
	/// Получение пути к файлу во временной папке
	/// </summary>
	/// <param name="fileName">Имя файла</param>
	/// <returns>Полный путь файла</returns>
	public string GetTempFilePath(string fileName) => Path.Combine(_biTempFolderPath, fileName);

	/// <summary>
	/// Получение пути к файлу в папке uploaded_images
	/// </summary>
	/// <param name="fileName">Имя файла</param>
	/// <returns>путь картинки на диске</returns>
	public string GetImageFilePath(string fileName) => Path.Combine(_imageStorageFolderPath, fileName);


	/// <summary>
	/// Перемещение файла из временной папки в uploaded_images
	/// </summary>
	/// <param name="fileName">Имя файла</param>
	public void MoveFileToImageStorage(string fileName)
	{
		string srcPath  = Path.Combine(_biTempFolderPath, fileName);
		if (!File.Exists(srcPath)) return;
		string destPath = Path.Combine(_imageStorageFolderPath, fileName);

		File.Move(srcPath, destPath);
	}

	/// <summary>
	/// Очистка временных файлов
	/// </summary>
	/// <param name="cToken">токен отмены</param>
	public void ClearTempFiles(CancellationToken cToken = default)
	{
		try
		{
			cToken.ThrowIfCancellationRequested();

			var filesTemp = Directory.GetFiles(_biTempFolderPath);
			var timeNow   = DateTime.Now;
			foreach (var fileName in filesTemp)
				try
				{
					// если файлу больше суток
					if (File.GetCreationTime(fileName).AddDays(1) < timeNow)
					{
						cToken.ThrowIfCancellationRequested();

						File.Delete(fileName);
						_logger.LogInformation("Файл удалён: {FileName}", fileName);
					}
				}
				catch (FileNotFoundException)
				{
					_logger.LogWarning("Файл уже удалён: {FileName}", fileName);
				}
		}
		catch (OperationCanceledException)
		{
			_logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: {"ClearTempFiles"}");
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Ошибка при очистке временных файлов");
			throw;
		}
	}

	/// <summary>
	/// Удаляет файл во временной папке
	/// </summary>
	/// <param name="fileName">имя удаляемого файла </param>
	public void DeleteFileInTempFolder(string fileName) => DeleteFile(GetTempFilePath(fileName));
	/// <summary>
	/// Удаляет файл в папке с картинками
	/// </summary>
	/// <param name="fileName">имя удаляемого файла </param>
	public void DeleteFileInImagesStorageFolder(string fileName) => DeleteFile(GetImageFilePath(fileName));
	/// <summary>
	/// Упаковка информации о приложении для пользователей 
	/// </summary>
	/// <param name="applicationsExportView">список ViewModel приложений со всеми зависимостями</param>
	/// <param name="filePaths"> список путей файлов для упаковки/загрузки</param>
	/// <returns>zip-файл в виде массива байт</returns>
	public async Task<byte[]> GetZip(ApplicationsExportViewModel applicationsExportView, List<string>? filePaths = null)
	{
		await using MemoryStream ms = new MemoryStream();
		{
			var appData = Base64Encode(JsonSerializer.Serialize(applicationsExportView));
			using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
			{
				var fileInArchive = archive.CreateEntry("ExportData.txt", CompressionLevel.Optimal);
				await using (var entryStream = fileInArchive.Open())
				await using (var streamWriter = new StreamWriter(entryStream))
					await streamWriter.WriteAsync(appData);

				if (filePaths?.Count > 0)
					foreach (var path in filePaths)
						try
						{
							var sourcePath = GetImageStoragePath(path);
							if (sourcePath is null) continue;

							var imageEntry = archive.CreateEntry(path);
							await using var entryStream = imageEntry.Open();
							await entryStream.WriteAsync(await File.ReadAllBytesAsync(sourcePath));
						}
						catch (Exception)
						{
							// ignored
						}
			}

			ms.Position = 0;
			return ms.ToArray();
		}

		
	}

	/// <summary>
	/// Конвертирует путь к полному пути к файлу. Короткое имя файла - временная папка, относительный путь - от корня проекта, иначе - полный путь к файлу.
	/// </summary>
	/// <param name="filePath">Путь к файлу.</param>
	/// <returns></returns>
	private string GetFullPath(string filePath) =>
		string.Equals(Path.GetFileName(filePath), filePath, StringComparison.OrdinalIgnoreCase)
			? Path.Combine(_biTempFolderPath, filePath)
			: Path.IsPathRooted(filePath) ? filePath : Path.Combine(_contentRootPath, filePath);

	/// <summary>
	/// Получает / возвращает объект ViewModel, созданное из входного файла.
	/// </summary>
	/// <param name="filePath">Путь к файлу.</param>
	/// <returns></returns>
	public async Task<OperationResult<ApplicationsExportViewModel>> GetApplicationExportViewAsync(string filePath)
	{
		var fullFilePath = GetFullPath(filePath);

		var result = await UnzipAndDeserializeApp(fullFilePath);
		if (result.Status != StatusOperation.Success)
			return result;

		RemoveDuplicatedApplicationDataSetViews(result.Result!);
		RemoveDuplicatedDataSources            (result.Result!);
		RemoveDuplicatedDashboards             (result.Result!);
		RemoveDuplicatedDashboardItems         (result.Result!);

		return result;
	}
	/// <summary>
	/// Разархивация и десериализация файла. Упаковывает вызывающие исключения.
	/// </summary>
	/// <param name="zipPath">Путь к файлу.</param>
	/// <returns></returns>
	private async Task<OperationResult<ApplicationsExportViewModel>> UnzipAndDeserializeApp(string zipPath)
	{
		try
		{
			using (ZipArchive archive = ZipFile.OpenRead(zipPath))
			{
				var zipEntry = archive.Entries.FirstOrDefault(entry => entry.Name.Contains("ExportData.txt"));
				if (zipEntry is null)
					return NotFound<ApplicationsExportViewModel>(_localizer["FileIsNotFound"].ToString());

				await using (var entryStream = zipEntry.Open())
				using (var streamReader = new StreamReader(entryStream))
				{
					var appAsString        = await streamReader.ReadLineAsync();
					var appsDeserialized = JsonSerializer.Deserialize<ApplicationsExportViewModel>(Base64Decode(appAsString!));

					return Success(appsDeserialized);
				}
			}
		}
		catch (Exception e)
		{
			return Error<ApplicationsExportViewModel>(e);
		}
	}
	/// <summary>
	/// Удаление повторяющихся пар ApplicationId = DataSetId из результата запроса
	/// </summary>
	/// <param name="app">Результат запроса</param>
	internal static void RemoveDuplicatedApplicationDataSetViews(ApplicationsExportViewModel app)
	{
		app.ApplicationDataSetViews =
			app.ApplicationDataSetViews
				.DistinctBy(d => $"{d.ApplicationId} {d.DataSetId}")
				.ToList();
	}
	/// <summary>
	/// Удаление повторяющихся ApplicationDataSourceExportView и DataSourceExportView результата запроса
	/// </summary>
	/// <param name="app">Результат запроса</param>
	internal static void RemoveDuplicatedDataSources(ApplicationsExportViewModel app)
	{
		app.ApplicationDataSourceViews =
			app.ApplicationDataSourceViews
				.DistinctBy(d => $"{d.ApplicationId} {d.DataSourceId}")
				.ToList();
		app.DataSourceViews =
			app.DataSourceViews
				.DistinctBy(d => d.Id)
				.ToList();
	}
	/// <summary>
	/// Удаление повторяющихся DashboardExportView результата запроса
	/// </summary>
	/// <param name="app">Результат запроса</param>
	internal static void RemoveDuplicatedDashboards(ApplicationsExportViewModel app)
	{
		foreach (var applicationView in app.ApplicationViews)
		{
			if (applicationView.DashboardViews != null)
			{
				applicationView.DashboardViews =
					applicationView.DashboardViews
						.DistinctBy(d => d.Id)
						.ToList();
			}
		}
	} 
	/// <summary>
	/// Удаление повторяющихся DashboardItemExportView результата запроса
	/// </summary>
	/// <param name="app">Результат запроса</param>
	internal static void RemoveDuplicatedDashboardItems(ApplicationsExportViewModel app)
	{
		foreach (var applicationView in app.ApplicationViews)
		{
			if (applicationView.DashboardViews != null)
			{
				foreach (var dashboardExportView in applicationView.DashboardViews)
				{
					dashboardExportView.ItemViews = dashboardExportView
						.ItemViews.DistinctBy(d => d.Id)
						.ToList();
				}
			}
		}
	}
	/// <summary>
	/// Сохранение фотографии с указанным именем на сервере.
	/// </summary>
	/// <param name="filePath">Путь к файлу.</param>
	/// <param name="imageNames">Имя изображения на сервере.</param>
	public async Task SaveImagesFromExportAsync(string filePath, List<string> imageNames)
	{
		var fullFilePath = GetFullPath(filePath);

		using ZipArchive archive = ZipFile.OpenRead(fullFilePath);
		foreach (var imageName in imageNames)
		{
			var zipEntry = archive.Entries.FirstOrDefault(f => f.Name == imageName);

			if (zipEntry != null)
			{
				var              target      = GetImageStoragePath(imageName);
				if (target is null) continue;

				await using var            entryStream = zipEntry.Open();
				await using FileStream filestream = File.Create(target);
				await entryStream.CopyToAsync(filestream);
			}
		}
	}
	
	/// <summary>
	/// Очищает файлы журналов безопасности которые содержат информацию о действиях пользователей.
	/// Удаляет файлы по заданному предельному времени.
	/// </summary>
	public void ClearSecurityAuditRecordsFiles()
	{
		var securitylogsFolder = _folderSettings.SecurityAuditRecords;
		if (securitylogsFolder is null) return;
		
		var settingValue = _settingsService.GetSettingsByGroup<SecuritylogsSettings>().SecurityLogsLifetime.GetValue<int>();

		if (settingValue <= 0) return;
		
		var comparedTime    = DateTime.UtcNow.AddDays(-settingValue);
		var securityLogsDir = new DirectoryInfo(securitylogsFolder);

		var count = 0;
		foreach (var file in securityLogsDir.GetFiles().Where(x => x.CreationTime < comparedTime))
		{
			file.Delete();
			count++;
		}

		_logger.LogInformation("Удалено записей в журналах безопасности: {I}", count);
	}
	
	#region Utilities

	private static string Base64Encode(string plainText)
	{
		var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
		return Convert.ToBase64String(plainTextBytes);
	}

	private static string Base64Decode(string base64EncodedData)
	{
		var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
		return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
	}
	
	private string? GetImageStoragePath(string fileName)
	{
		var basePath = Path.GetFullPath(_imageStorageFolderPath);
		var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
		var relative = Path.GetRelativePath(basePath, fullPath);

		return relative == "." || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative)
			? null
			: fullPath;
	}

	private void DeleteFile(string filePath)
	{
		if (System.IO.File.Exists(filePath))
			System.IO.File.Delete(filePath);
	}

	private void EnsureCreatedAppFolders()
	{
		if (string.IsNullOrEmpty(_imageStorageFolderName))
			throw new($"{_localizer["ImageStoragePathIsNotSpecified"]}");
		if (!Directory.Exists(_imageStorageFolderPath))
			Directory.CreateDirectory(_imageStorageFolderPath);

		if (string.IsNullOrEmpty(_biTempFolderName))
			throw new($"{_localizer["BITempFolderPathIsNotSpecified"]}");
		if (!Directory.Exists(_biTempFolderPath))
			Directory.CreateDirectory(_biTempFolderPath);
	}

	#endregion


	public IOperationResult<string> GetPhysicalPathOfBackgroundProcessArtifact(string fileName)
	{
		var path = Path.Combine(GetBackgroundProcessArtifactsFolderPath(), fileName);

		return File.Exists(path) ? Success<string>(path) : NotFound<string>(message: path);
	}

	public IOperationResult<DetailsDownloadableArchiveDto> GetDetailsDownloadableArchive(string fileName, string searchedPostfix)
	{
		var pathToArchiveResult = GetPhysicalPathOfBackgroundProcessArtifact(fileName);

		if (pathToArchiveResult.Status == StatusOperation.Success)
		{
			using ZipArchive archive = ZipFile.OpenRead(pathToArchiveResult.Result!);
			foreach (var entry in archive.Entries)
			{
				if (entry.FullName.EndsWith(searchedPostfix, StringComparison.OrdinalIgnoreCase))
				{
					return Success(new DetailsDownloadableArchiveDto(pathToArchiveResult.Result, entry.FullName));
				}
			}
		}

		return NotFound<DetailsDownloadableArchiveDto>();
	}

	public IOperationResult DeleteBackgroundProcessArtifact(string fileName)
	{
		try
		{
			var getResult = GetPhysicalPathOfBackgroundProcessArtifact(fileName);
			if (getResult.Status != StatusOperation.Success)
				return getResult.Exception != null ? Error(getResult.Exception) : (IOperationResult)getResult;

			File.Delete(getResult.Result);
			return Success();
		}
		catch (Exception e)
		{
			return Error(e);
		}
	}
	private string GetBackgroundProcessArtifactsFolderPath() => Path.Combine(_contentRootPath, _folderSettings.BackgroundProcessArtefacts);

}
