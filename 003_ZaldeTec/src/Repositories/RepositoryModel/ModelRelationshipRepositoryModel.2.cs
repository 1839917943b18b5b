/*
 * Links two fields as one relationship within an application, each field paired with its data set
 * id. Only Id can change after initialisation.
 */
using System;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel;



public sealed record ModelRelationshipRepositoryModel: IRepositoryModel<int>
{
    public int Id { get; set; }
    public int ApplicationId { get; init; }
    public int LeftFieldId { get; init; }
    public int LeftFieldDataSetId { get; init; }
    public int RightFieldId { get; init; }
    public int RightFieldDataSetId { get; init; }
}
