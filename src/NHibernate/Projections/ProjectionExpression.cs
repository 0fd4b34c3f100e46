/*
 * Runs a QueryOver projected to only the properties that a grid model maps from TSource. From
 * checks the mappings, builds a selector, projects each mapped source path and lists the results
 * as TSource; To then maps those results to TResult. Dotted paths are joined through sub-criteria,
 * and results are rebuilt by ComplexResultTransformer.
 */
using NHibernate;
using TelerikMvcGridCustomBindingHelper.Mapper;
using TelerikMvcGridCustomBindingHelper.NHibernate.Util;
using TelerikMvcGridCustomBindingHelper.Projections;
using NHibernate.Criterion;
using System.Linq;
using System.Collections.Generic;
using NHibernate.Transform;

namespace TelerikMvcGridCustomBindingHelper.NHibernate.Projections
{
    internal class ProjectionExpression<TSource> : IProjectionExpression<TSource> where TSource : class
    {
        private readonly IQueryOver<TSource, TSource> _source;
        private readonly ProjectionsEngine _projectionsEngine = new ProjectionsEngine();
        private readonly ProjectionsOptionsImpl<TSource> _projectionsOptions;

        public ProjectionExpression(IQueryOver<TSource, TSource> source, ProjectionsOptionsImpl<TSource> projectionsOptions)
        {
            _source = source;
            _projectionsOptions = projectionsOptions;
        }

        public IEnumerable<TResult> To<TResult>() where TResult : class
        {
            // Runs the projected query through From and maps each result to TResult.
            return GridModelMapper.Map<TSource, TResult>(From<TResult>());
        }

        public IEnumerable<TSource> From<TResult>() where TResult : class
        {
            GridModelMapper.AssertMappings<TSource, TResult>();

            var selector = _projectionsEngine.BuildSelector<TSource, TResult>(_projectionsOptions);

            // The keys of the selector's property maps are the source property paths to project.
            SetProjections(selector.PropertyMaps.Select(pair => pair.Key).ToList());

            return _source.List();
        }

        private void SetProjections(List<string> propertyPaths)
        {
            var projectionList = global::NHibernate.Criterion.Projections.ProjectionList();

            // Plain property names are read through the root alias and projected under their own
            // name.
            foreach (var property in propertyPaths.Where(x => !x.Contains('.')))
                projectionList.Add(global::NHibernate.Criterion.Projections.Property(_source.RootCriteria.Alias + "." + property), property);

            // Each dotted path adds a sub-criteria for the alias Generator returns, and it is read
            // through that criteria and projected under that alias's SourceValue.
            foreach (var alias in propertyPaths.Where(x => x.Contains('.')).Select(Generator.GetCriteriaAliasFor))
            {
                _source.CreateCriteria(alias);
                projectionList.Add(global::NHibernate.Criterion.Projections.Property(Generator.GetCriteriaPropertyFor(alias.SourceValue)), alias.SourceValue);
            }

            // Changes the wrapped query itself, not a copy, so the projection and transformer stay
            // on it after From returns.
            _source.RootCriteria.SetProjection(projectionList);
            _source.TransformUsing(new ComplexResultTransformer(typeof(TSource)));
        }
    }
}
