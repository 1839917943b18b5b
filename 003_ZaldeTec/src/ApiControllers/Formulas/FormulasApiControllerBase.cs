/*
 * Returns the aggregate group of functions over HTTP, optionally filtered by the data type in the
 * "field_data_type" query value. The constructor stores the localizers, mapper and read-only
 * functions repository for derived controllers; results are mapped to FunctionViewModel lists and
 * wrapped in a data body response.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Responses;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.ViewModels.Formula;

namespace ZaldeTec.ApiControllers.Formulas;

public abstract class FormulasApiControllerBase : ControllerBase
{
    protected readonly IStringLocalizer<FormulasApiController> Localizer;
    protected readonly IStringLocalizer<SharedResource> LocalizerShared;
    protected readonly IMapper Mapper;
    protected readonly IReadOnlyFunctionsRepository FunctionsRepository;

    protected FormulasApiControllerBase(
        IStringLocalizer<FormulasApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IMapper mapper,
        IReadOnlyFunctionsRepository functionsRepository
    )
    {
        Localizer = localizer;
        LocalizerShared = localizerShared;
        Mapper = mapper;
        FunctionsRepository = functionsRepository;
    }

    public ActionResult GetAggregationFunctions(
        [FromQuery(Name = "field_data_type")] DataSetFieldDataType? dataType
    )
    {
        // Without a data type the whole aggregate group is returned with 200, even if it is empty.
        if (dataType == null)
        {
            var aggregationFunctionsComplete = FunctionsRepository
                .GetGroupFunctions(FunctionsGroup.Aggregate);

            return Ok(
                DataBodyResponse.Create(
                    Mapper.Map<List<FunctionViewModel>>(aggregationFunctionsComplete)
                )
            );
        }

        // ToArray enumerates the filtered query once, so its Length can be checked and the same
        // items mapped.
        var aggregationFunctions = FunctionsRepository
            .GetGroupFunctions(FunctionsGroup.Aggregate, dataType.Value)
            .ToArray();

        // An empty filtered result counts as an invalid data type and gets a 400 with a localized
        // message naming the value.
        if (aggregationFunctions.Length == 0)
        {
            return BadRequest(
                new ErrorResponse(Localizer["InvalidInputValue", dataType].ToString())
            );
        }

        return Ok(
            DataBodyResponse.Create(Mapper.Map<List<FunctionViewModel>>(aggregationFunctions))
        );
    }
}
