/*
 * Links an application id to a visualization id, recording the creating user id and creation time.
 */
using System;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.Repositories.RepositoryModel
{
    /// <summary>
    /// Being a record, two instances compare equal when all five property values match.
    /// </summary>
    public sealed record ApplicationVisualizationRepositoryModel : IRepositoryModel<int>
    {
        public int Id { get; set; }
        public int ApplicationsId { get; set; }
        public int VisualizationsId { get; set; }
        public string UserId { get; set; }
        public DateTime DateCreated { get; set; }
    }
}
