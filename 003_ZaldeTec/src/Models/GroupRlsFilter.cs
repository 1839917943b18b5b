/*
 * GroupRlsFilter is an obsolete entity that ties one group and one application to filter sets kept
 * in a jsonb column, along with an optional restriction id. Clone makes a new instance through an
 * AutoMapper self-map that ignores Id, so the copy keeps the default Id of 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Models.Interfaces;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Models;

[System.Obsolete]
public class GroupRlsFilter: IApplicationRelated, ICloneable
{
    [Key]
    public int Id { get; set; }
    
    public int GroupId { get; set; }
    public Group Group { get; set; }
    
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    
    /// <summary>
    /// The outer list holds inner lists of DataConfigItem, all serialized together into the one
    /// jsonb column.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<List<DataConfigItem>> FiltersTyped { get; set; }
    
    /// <summary>
    /// Устаревшее свойство для плавной миграции между версиями "до версии 1.27"
    /// </summary>
    [System.Obsolete("Использовать FiltersTyped. Это свойство используется для плавной миграции и является устаревшим. Допустимо использовать только в миграция до версии 1.27. Данные в нем не актуальны. Будет скоро удалено")]
    public string Filters { get; set; }

    public int? RestrictionId { get; set; }

    public object Clone()
    {
        // A fresh mapper configuration is built on every Clone call.
        MapperConfiguration configuration = new MapperConfiguration(cfg =>
        {
            cfg.CreateMap<GroupRlsFilter, GroupRlsFilter>()
                .ForMember(x => x.Id, opt => opt.Ignore());
        });

        var mapper = new Mapper(configuration);
        return mapper.Map<GroupRlsFilter>(this);
    }
}
