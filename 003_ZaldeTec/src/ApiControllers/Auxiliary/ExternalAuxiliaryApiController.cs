/*
 * Exposes the application version at api/external/v0/version, reusing the version and hash pair
 * from AuxiliaryApiControllerBase but shaping it through ExternalVersionResponseMapper instead of
 * AppVersionRecord.
 */
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.ViewModels.Auxiliary.External.GetVersion;

namespace ZaldeTec.ApiControllers.Auxiliary
{
    /// <summary>
    /// Внешний контроллер для вспомогательных действий
    /// </summary>
    [Route("api/external/v0/[action]")]
    [Produces("application/json")]
    [Consumes("application/json")]
    [Tags("Auxiliary External API")]
    [ApiController]
    public sealed class ExternalAuxiliaryApiController : AuxiliaryApiControllerBase
    {
        /// <summary>
        /// Получить версию приложения
        /// </summary>
        /// <response code="200">Версия приложения</response>
        [HttpGet]
        [ActionName("version")]
        [ProducesResponseType(typeof(ExternalVersionResponse), 200)]
        public new IActionResult GetVersion()
        {
            // GetVersionData is protected static, so the tuple is taken directly instead of
            // calling the base GetVersion, which would already wrap it in an OkObjectResult.
            return Ok(ExternalVersionResponseMapper.ToExternalVersionResponse(GetVersionData()));
        }
    }
}
