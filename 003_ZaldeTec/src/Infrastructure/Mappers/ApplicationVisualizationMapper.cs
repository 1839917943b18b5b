/*
 * Converts application-visualization link records between the repository model and the database
 * entity, in both directions. Both methods reject null input and copy the same five members (Id,
 * UserId, ApplicationsId, VisualizationsId and DateCreated), so a round trip keeps all five and
 * nothing is computed.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.RepositoryModel;
using System;

namespace ZaldeTec.Infrastructure.Mappers
{
    public static  class ApplicationVisualizationMapper
    {
        /// <summary>
        /// Отображает модель ApplicationVisualizationRepositoryModel в сущность ApplicationVisualization.
        /// </summary>
        /// <param name="model">Модель ApplicationVisualizationRepositoryModel.</param>
        /// <returns>Сущность ApplicationVisualization.</returns>
        public static ApplicationVisualization MapToApplicationVisualization(this ApplicationVisualizationRepositoryModel model)
        {
            ArgumentNullException.ThrowIfNull(model, nameof(model));

            // Id is copied as well, so the entity keeps an existing key. A default Id coming from
            // a new model is passed through unchanged.
            return new ApplicationVisualization
            {
                Id = model.Id,
                UserId = model.UserId,

                ApplicationsId = model.ApplicationsId,
                VisualizationsId = model.VisualizationsId,

                DateCreated = model.DateCreated,
            };
        }

        /// <summary>
        /// Отображает сущность ApplicationVisualization в модель ApplicationVisualizationRepositoryModel.
        /// </summary>
        /// <param name="entity">Cущность ApplicationVisualization.</param>
        /// <returns>Модель ApplicationVisualizationRepositoryModel.</returns>
        public static ApplicationVisualizationRepositoryModel MapToApplicationVisualizationRepositoryModel(this ApplicationVisualization entity)
        {
            ArgumentNullException.ThrowIfNull(entity, nameof(entity));

            // DateCreated is copied from the entity rather than reset, so the model keeps the
            // stored creation time.
            return new ApplicationVisualizationRepositoryModel
            {
                Id = entity.Id,
                ApplicationsId = entity.ApplicationsId,
                VisualizationsId = entity.VisualizationsId,
                UserId = entity.UserId,
                DateCreated = entity.DateCreated,
            };
        }
    }
}
