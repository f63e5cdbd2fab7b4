using System.Linq.Expressions;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Shop;

/// <summary>
/// The join of the _FtScore order items: the full-text hits (key records of id and score) of a record.
/// </summary>
public static class FullTextScores<TEntity> where TEntity : IKeyedEntity
{
    /// <summary>
    /// e =&gt; hits.Where(r =&gt; r.Item1 == e.Id).
    /// </summary>
    public static LambdaExpression Join(IMain db, IEnumerable<IKeyRecord> scores)
    {
        var hits = ((DbContext)db).FromKeyRecords(scores.Cast<KeyRecord<long, double>>());
        var entity = Expression.Parameter(typeof(TEntity), "e");
        var hit = Expression.Parameter(typeof(KeyRecord<long, double>), "r");
        var ofEntity = Expression.Lambda<Func<KeyRecord<long, double>, bool>>(Expression.Equal(
            Expression.Property(hit, nameof(KeyRecord<long, double>.Item1)),
            Expression.Property(entity, typeof(TEntity).GetRequiredProperty(nameof(ICustomer.Id)))), hit);
        return Expression.Lambda(Expression.Call(typeof(Queryable), nameof(Queryable.Where), [hit.Type], hits.Expression, ofEntity),
            entity);
    }
}
