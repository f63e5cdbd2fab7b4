using System.Linq.Expressions;
using System.Reflection;

namespace Briraria.Platform.Storage.Attributes;

/// <summary>
/// On a property of a per-model order-item class that sorts through a polymorphic (many-to-any) link.
/// <para>
/// <c>[Polymorphic]</c> alone (empty) marks the link property itself; the link to the related entity comes from
/// the nested order item. <c>[Polymorphic(typeof(IRelated), typeof(Owner), nameof(Owner.Method))]</c> marks the
/// branch of one related entity: <c>static LambdaExpression Method(IServiceProvider)</c> returns the lambda
/// <c>(TEntity x) =&gt; IQueryable&lt;IRelated&gt;</c> of the records that x links to (e.g. a correlated query of the
/// data context resolved from the provider), which the sort left-joins.
/// </para>
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class PolymorphicAttribute : Attribute
{
    private readonly Type? _lambdaOwnerType;
    private readonly string? _lambdaMethodName;

    public PolymorphicAttribute()
    {
    }

    public PolymorphicAttribute(Type relationType, Type lambdaOwnerType, string lambdaMethodName)
    {
        RelationType = relationType;
        _lambdaOwnerType = lambdaOwnerType;
        _lambdaMethodName = lambdaMethodName;
    }

    public bool IsEmpty => RelationType == null;

    /// <summary>
    /// The related entity type (element type of the linked query); null when empty.
    /// </summary>
    public Type RelationType { get; } = null!;

    public Func<IServiceProvider, LambdaExpression> GetLambdaExpressionForLinkedQueryable()
    {
        if (IsEmpty)
            throw new InvalidOperationException("An empty Polymorphic attribute has no linked query.");

        var method = _lambdaOwnerType!.GetMethod(_lambdaMethodName!, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                         [typeof(IServiceProvider)])
                     ?? throw new MissingMethodException(_lambdaOwnerType.FullName, _lambdaMethodName);

        return method.CreateDelegate<Func<IServiceProvider, LambdaExpression>>();
    }
}
