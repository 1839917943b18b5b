using ZaldeTec.UserAuth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ZaldeTec.ApiControllers.DataSets;

/// <summary>
/// Provides access to large data sets and their analysis.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/v0")]
[ApiController]
[Produces("application/json")]
[Consumes("application/json")]
[Tags("DataSets API")]
public sealed partial class DataSetsApiController : DataSetsApiControllerBase
{
}
