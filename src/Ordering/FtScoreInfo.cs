/*
 * Holds what sorting by a full-text score needs, read from an FtScoreAttribute: the DbContext
 * type, the key-record type, the score property on it, and a public static join method found by
 * name on a declaring type. LambdaExpressionByPrimaryKeys resolves the DbContext from the service
 * provider and invokes that method with the context and the key records. The method's return value
 * is the join lambda that the ordering code correlates with each row.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.Filters.Attributes;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.GraphQL.Services.Ordering;

public class FtScoreInfo
{
    private readonly Type _declaringType;
    private readonly string _joinMethodName;

    public FtScoreInfo(FtScoreAttribute ftScoreAttribute)
    {
        DbContextType = ftScoreAttribute.DbContextType;
        KeyRecordType = ftScoreAttribute.KeyRecordType;
        ScorePropertyInfo = ftScoreAttribute.KeyRecordType.GetProperty(ftScoreAttribute.FtScorePropertyName)!;
        _declaringType = ftScoreAttribute.DeclaringType;
        _joinMethodName = ftScoreAttribute.JoinMethodName;
    }

    public Type KeyRecordType { get; }
    public Type DbContextType { get; }
    public PropertyInfo ScorePropertyInfo { get; }
    public IEnumerable<IKeyRecord>? KeyRecords { get; set; }

    public LambdaExpression LambdaExpressionByPrimaryKeys<TFtRecord>(
        IServiceProvider serviceProvider, IEnumerable<TFtRecord> keyRecords
    )
    {
        if (DbContextType == null)
        {
            throw new NullReferenceException(nameof(DbContextType));
        }

        if (_declaringType == null)
        {
            throw new NullReferenceException(nameof(_declaringType));
        }

        var db = serviceProvider.GetRequiredService(DbContextType);
        // Only a public static method is found. Invoke passes a null target and the arguments in
        // the order context, key records, so the join method must take them in that order.
        var method = _declaringType.GetMethod(_joinMethodName, BindingFlags.Static | BindingFlags.Public);
        if (method == null)
        {
            throw new NullReferenceException(nameof(_joinMethodName));
        }

        // The method's return value must be a LambdaExpression, or the cast throws.
        return (LambdaExpression)method.Invoke(null, new[] { db, keyRecords })!;
    }
}
