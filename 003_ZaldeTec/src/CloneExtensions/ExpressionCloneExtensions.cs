/*
 * Clones an Expression in two passes. The first pass copies everything except Id and
 * FieldReferences, and the second maps the references on their own.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.CloneExtensions
{
    public static class ExpressionCloneExtensions
    {
        public static Expression Clone(this Expression expression)
        {
            var configMapper = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<Expression, Expression>()
                    .ForMember(x => x.Id, opt => opt.Ignore())
                    .ForMember(x => x.FieldReferences, opt => opt.Ignore());

                cfg.CreateMap<ExpressionFieldReference, ExpressionFieldReference>()
                    .ForMember(x => x.Id, opt => opt.Ignore());
            });

            var configurationCloneMapper = new Mapper(configMapper);
            var datasourceCloned = configurationCloneMapper.Map<Expression>(expression);
            // This is the only place the references are copied, so an expression with three
            // references gets three new ones, each with a default Id.
            datasourceCloned.FieldReferences = configurationCloneMapper.Map<IEnumerable<ExpressionFieldReference>>(expression.FieldReferences);

            return datasourceCloned;
        }
    }
}
