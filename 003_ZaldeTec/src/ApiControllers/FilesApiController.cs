/*
 * Takes uploaded files, saves them to a temporary folder through FilesService, and for data files
 * and application archives reads back what they contain. Each action checks access first where it
 * checks it, then takes a file from the multipart form, checks its extension and saves it. A
 * handler picked by data source type from IDataHandlersService then reads the column parameters,
 * or FilesService reads the application export view. Outcomes go back either through
 * ResponseHelper or as an ErrorResponse or JSON message carrying localized text. The injected
 * services are the only state, and the controller never changes them.
 */
using System.Net.Mime;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Implementation.DataSource;
using ZaldeTec.Repositories.Interfaces.DataSource;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services;
using ZaldeTec.Services.Access;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Every action needs a JWT bearer token, and the route is built from the ActionName, so UploadFile
/// answers POST api/v0/upload-file.
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[Route("api/v0/[action]")]
[ApiController]
[Consumes(MediaTypeNames.Application.Json, "multipart/form-data")]
[Produces(MediaTypeNames.Application.Json)]
[Tags("Files API")]
public sealed class FilesApiController : ControllerBase
{
    /// <summary>
    /// Each action uses only some of these services; the parameter repository, for example, is used
    /// only when file-parameters receives a data source id.
    /// </summary>
    private readonly FilesService _filesService;
    private readonly IDataHandlersService _dataHandlersService;
    private readonly IStringLocalizer<FilesApiController> _localizer;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly IDataSourceParameterRepository _dataSourceParameterRepository;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    private readonly IUsersService _usersService;

    public FilesApiController(
        FilesService filesService,
        IDataHandlersService dataHandlersService,
        IStringLocalizer<FilesApiController> localizer,
        IAccessCheckerFacade accessCheckerFacade,
        IStringLocalizer<SharedResource> localizerShared,
        IAdminAccessRelationshipsService accessService,
        IDataSourceParameterRepository dataSourceParameterRepository,
        IUsersService usersService)
    {
        _filesService = filesService;
        _dataHandlersService = dataHandlersService;
        _localizer = localizer;
        _accessCheckerFacade = accessCheckerFacade;
        _localizerShared = localizerShared;
        _accessService = accessService;
        _dataSourceParameterRepository = dataSourceParameterRepository;
        _usersService = usersService;
    }

    /// <summary>
    /// Загрузить файл
    /// </summary>
    [HttpPost]
    [ActionName("upload-file")]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UploadFile()
    {
        // Only the first file in the form is used, and any further files are ignored.
        var file = Request.Form.Files.FirstOrDefault();
        if (file == null)
        {
            return BadRequest(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
        }

        // The saved temporary name travels in the result's Result, the same value
        // UploadDataFileAsync returns to the client.
        var operationResult = await _filesService.SaveFormFileToTempFolder(file);
        return ResponseHelper.CreateResponse(operationResult);
    }

    /// <summary>
    /// Загрузка датасета
    /// </summary>
    /// <remarks>
    /// Добавляет в кэш файл датасета
    /// </remarks>
    [HttpPost]
    [ActionName("upload-datafile")]
    [RequestSizeLimit(4L * 1024 * 1024 * 1024)] // размер в байтах, 4 gb
    [RequestFormLimits(MultipartBodyLengthLimit = 4L * 1024 * 1024 * 1024)]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> UploadDataFileAsync(
        [FromQuery(Name = "datasource_type_id")]
        DataSourceType dataSourceTypeId)
    {
        // Access is checked against a not-yet-saved DataSource owned by the caller with the
        // requested type. A denied caller therefore gets 403 before the form is read, whether or
        // not a file was sent.
        var currentUserId = await _usersService.GetCurrentUserIdAsync();
        var allowed = await _accessCheckerFacade.CheckCreateAsync<DataSource, int>(new DataSource
        {
            OwnerId = currentUserId,
            DataSourceType = dataSourceTypeId,
        });
        if (!allowed)
        {
            return StatusCode(403, new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
        }

        var file = Request.Form.Files.FirstOrDefault();
        if (file == null)
        {
            return BadRequest(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
        }

        // Extensions include the leading dot because Path.GetExtension returns them that way.
        var extensionsArray = new[] { ".xls", ".xlsx", ".ods", ".csv", ".json", ".xml", ".qvd" };

        string extension = System.IO.Path.GetExtension(file.FileName);
        // The comparison lowercases the extension, so "Report.XLSX" gives ".XLSX", then ".xlsx",
        // which is accepted. A name with no dot, such as "data", gives an empty extension and is
        // rejected.
        if (string.IsNullOrEmpty(extension) || !extensionsArray.Contains(extension.ToLower()))
        {
            return BadRequest(new ErrorResponse(_localizer["FileExtensionIsNotAllowed"]
                .ToString()));
        }

        var operationResult = await _filesService.SaveFormFileToTempFolder(file);
        if (operationResult.Status != StatusOperation.Success)
        {
            return ResponseHelper.CreateNotSuccessResponse(operationResult);
        }

        string fileName = operationResult.Result;
        // The handler depends on the data source type from the query and reads the file under the
        // name produced by the save step. This call passes true, while GetFileParameters passes
        // false.
        var fileParametersResult =
            await _dataHandlersService.GetFileDataSourceHandler(dataSourceTypeId).GetFileParameters(fileName, true);
        if (fileParametersResult.Status != StatusOperation.Success)
        {
            return ResponseHelper.CreateNotSuccessResponse(fileParametersResult);
        }

        // The client gets back the saved temporary name together with the parsed parameters.
        return Ok(new UploadDataFileResponseDto
        {
            FileName = fileName, Parameters = fileParametersResult.Result
        });
    }

    /// <summary>
    /// Получить список колонок и их типов из файла датасета
    /// </summary>
    [HttpGet]
    [ActionName("file-parameters")]
    [AccessesDescription(ResourceType.DataSource, AllowOperationType.Create)]
    [AccessesDescription(ResourceType.DataSet, AllowOperationType.Create)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetFileParameters(DataSourceType datasourceTypeId, string filename,
        int? datasourceId)
    {
        // The permission checked depends on datasourceId. Without it, the caller must be able to
        // create a DataSource of the given type; with it, the caller must be able to create a
        // DataSet.
        var currentUserId = await _usersService.GetCurrentUserIdAsync();
        if (!datasourceId.HasValue)
        {
            var allowed = await _accessCheckerFacade.CheckCreateAsync<DataSource, int>(new DataSource
            {
                OwnerId = currentUserId,
                DataSourceType = datasourceTypeId,
            });
            if (!allowed)
            {
                // This action answers a denial with an anonymous object holding Message rather
                // than an ErrorResponse, after setting the status to 403 by hand.
                Response.StatusCode = 403;
                return new JsonResult(new
                {
                    Message = _localizerShared["AccessDenied"].ToString(),
                });
            }
        }
        else
        {
            var allowed = await _accessCheckerFacade.CheckCreateAsync<DataSet, int>(new DataSet
            {
                OwnerId = currentUserId,
            });
            if (!allowed)
            {
                Response.StatusCode = 403;
                return new JsonResult(new
                {
                    Message = _localizerShared["AccessDenied"].ToString(),
                });
            }
        }

        // Double quotes are stripped from the name, so "\"sales.csv\"" becomes sales.csv before
        // any path is built.
        filename = filename.Replace("\"", "");
        if (datasourceId.HasValue)
        {
            // For an existing data source, its parameter named file_name is looked up, and its
            // value is used as the folder that filename is resolved against.
            var dataSourcePathParameterResult = await _dataSourceParameterRepository.GetAllWhereAsync(
                new DataSourceParameterRepositoryFilter
                {
                    Name = new() { Equal = "file_name" },
                    DataSourceId = new()
                    {
                        Equal = datasourceId.Value,
                    }
                });
            // Only NotFound is handled here, and the message is written as a plain JSON body
            // without setting a status code.
            if (dataSourcePathParameterResult.Status == StatusOperation.NotFound)
            {
                return new JsonResult(new
                {
                    Message = _localizerShared["DataSourceIsNotFound"].ToString(),
                });
            }
            var dataSourcePath = dataSourcePathParameterResult.Result.FirstOrDefault().Value;
            // For example, folder /data/src and sales.csv combine to /data/src/sales.csv. If
            // filename is itself rooted, Path.Combine returns filename alone.
            filename = System.IO.Path.Combine(dataSourcePath, filename);
        }

        var fileDataSource = _dataHandlersService.GetFileDataSourceHandler(datasourceTypeId);
        // A name with * or #, or any QVD source, takes the multi-file branch. There the handler
        // lists the matching files, and the keys of the returned dictionary are used as file
        // names.
        if (filename.Contains('*') || filename.Contains('#') || datasourceTypeId == DataSourceType.QVD)
        {
            var files = Array.Empty<string>();
            try
            {
                var filesInfo = fileDataSource.GetFilesInfoInPath(filename);
                files = filesInfo.Keys.ToArray();
            }
            catch (NotImplementedException)
            {
                // A handler that does not support listing a path throws NotImplementedException,
                // which is reported as NoPackageLoad.
                return BadRequest(new ErrorResponse(_localizer["NoPackageLoad"].ToString()));
            }
            catch (DirectoryNotFoundException)
            {
                return BadRequest(new ErrorResponse(_localizer["FilePathIsNotFound"].ToString()));
            }
            //что бы при ошибке проверки директории,  не возвращалась ошибка 500 и обрабатывался ответ 400
            catch (Exception e)
            {
                return BadRequest(new ErrorResponse(e.Message));
            }

            // With three matches, the parameters come from files[0] only, Count is 3, and FileName
            // keeps the pattern rather than a concrete file.
            FileParameters fileParameters;
            if (files.Length > 0)
            {
                try
                {
                    // Only Result is read here; the status of the operation result is not
                    // inspected.
                    var fileParametersResult = await fileDataSource.GetFileParameters(files[0], false);
                    var fileParameter = fileParametersResult.Result;
                    fileParameters = new FileParameters
                    {
                        FileName = filename, Parameters = fileParameter, Count = files.Length
                    };
                }
                catch (Exception e)
                {
                    return BadRequest(new ErrorResponse(e.Message));
                }
            }
            else
            {
                // No matching file is not an error: the answer is 200 with a null name, null
                // parameters and a count of 0.
                fileParameters = new FileParameters
                {
                    FileName = null, Parameters = null, Count = 0,
                };
            }

            return Ok(fileParameters);
        }

        try
        {
            // A single concrete path is read directly, and the lambda builds the response body
            // from the same result.
            var fileParametersResult = await fileDataSource.GetFileParameters(filename, false);
            return ResponseHelper.CreateResponse(fileParametersResult, () => new FileParameters
            {
                FileName = filename, Parameters = fileParametersResult.Result
            });
        }
        catch (FileNotFoundException)
        {
            // A missing file maps to the localized FileIsNotFound message, and every other
            // exception becomes a 400 with its own message.
            return BadRequest(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
        }
        catch (Exception e)
        {
            return BadRequest(new ErrorResponse(e.Message));
        }
    }

    /// <summary>
    /// Превью для импорта приложений
    /// </summary>
    /// <response code="200">В результате возвращается модель, которая была получена при превью импорта приложений</response>
    /// <response code="403">У пользователя недостаточно прав, чтобы получить данные</response>
    [HttpPost]
    [ActionName("applications-import-preview")]
    [ProducesResponseType(typeof(ApplicationsImportPreviewViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [Obsolete("Новый api для превью импорта ImportApplicationAsync")]
    public async Task<IActionResult> GetApplicationsImportPreview()
    {
        // Access here comes from the admin page permission for updating Applications, not from the
        // resource access checker used by the other actions.
        var accessRelationshipCheck =
            await _accessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update);

        if (!accessRelationshipCheck)
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;

            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].Value));
        }

        // The form must hold at least one file, and only the first one is used.
        if (Request.Form.Files.Count == 0)
        {
            return BadRequest(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
        }

        var file = Request.Form.Files[0];

        // The comparison is exact and case-sensitive, so apps.ZIP is rejected while apps.zip
        // passes.
        if (Path.GetExtension(file.FileName) != ".zip")
        {
            return BadRequest(new ErrorResponse(_localizer["WrongExtension"].Value));
        }

        var saveFileResult = await _filesService.SaveFormFileToTempFolder(file);

        if (saveFileResult.Status != StatusOperation.Success)
        {
            return ResponseHelper.CreateNotSuccessResponse(saveFileResult);
        }

        var fileName = saveFileResult.Result;

        OperationResult<ApplicationsExportViewModel> applicationViewsRes;
        try
        {
            // The export view is read from the archive saved in the temporary folder a moment
            // earlier.
            applicationViewsRes = await _filesService.GetApplicationExportViewAsync(fileName);
            if (applicationViewsRes.Status == StatusOperation.NotFound)
            {
                return NotFound(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
            }

            // Non-success statuses other than NotFound are turned into exceptions so that the
            // single catch below maps them to 400. When the result carries no exception, a bare
            // Exception is thrown and its default message is returned.
            if (applicationViewsRes.Status != StatusOperation.Success)
            {
                if (applicationViewsRes.Exception == null)
                {
                    throw new Exception();
                }
                
                throw applicationViewsRes.Exception;
            }
        }
        catch (Exception e)
        {
            return BadRequest(new ErrorResponse(e.Message));
        }

        // A successful call with a null Result falls through to the 404 at the end.
        if (applicationViewsRes.Result != null)
        {
            // The preview lists the id and name of each application. The two flags are true when
            // the archive holds at least one data source view and at least one security rule view.
            var appPreview = new ApplicationsImportPreviewViewModel
            {
                FileName = fileName,
                AppInfos = applicationViewsRes.Result.ApplicationViews.Select(s => new AppInfo
                {
                    Id = s.Id,
                    Name = s.Name
                }).ToList(),
                NeedDataSourceExport = applicationViewsRes.Result.DataSourceViews.Count > 0,
                ExportSecurityRules = applicationViewsRes.Result.SecurityRuleExportViews.Count > 0,
            };
            return Ok(appPreview);
        }

        return NotFound(new ErrorResponse(_localizer["FileIsNotFound"].ToString()));
    }
}
