/*
 * Subclass of PersistentDataService whose file setup passes each _files key to SetValue, then
 * stores the mapper and sets member info and allowed graph type schemas.
 */
using AutoMapper;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;

namespace ZaldeTec.Services;

public class TestsPersistentDataService : PersistentDataService
{
    public TestsPersistentDataService(IMapper mapper, IOptions<AppSettings> appSettings) : base(mapper, appSettings)
    {
        // Runs the overridden setup after the base constructor has finished.
        InitializeFiles(mapper, appSettings);
    }

    protected override void InitializeFiles(IMapper mapper, IOptions<AppSettings> appSettings)
    {
        foreach (var file in _files)
        {
            SetValue(file.Key);
        }

        _mapper = mapper;
        SetMembersInfo();
        SetAllowedGraphTypeSchemas(appSettings.Value);
    }
}
