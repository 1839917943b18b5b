using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.DataSets;
using ZaldeTec.DataStorage;
using ZaldeTec.UserAuth;


namespace ZaldeTec.ApiControllers.DataSets;


[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0")]
[Produces("application/json")]
[Consumes("application/json")]
[Tags("DataSets API")]
public sealed partial class DataSetsApiController : DataSetsApiControllerBase
{
}
