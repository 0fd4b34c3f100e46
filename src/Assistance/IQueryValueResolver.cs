namespace TelerikMvcGridCustomBindingHelper.Assistance
{
    /// <summary>
    /// Turns the grid's filter value into the value queried.
    /// </summary>
    public interface IQueryValueResolver
    {
        object Resolve(object value);
    }

    /// <summary>
    /// Names the entity properties that are searched case-insensitively.
    /// </summary>
    public interface ICaseOptions<TEntity>
    {
        ICaseOptions<TEntity> Property(System.Linq.Expressions.Expression<System.Func<TEntity, object>> property);
    }
}
