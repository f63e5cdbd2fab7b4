/*
 * Input type for a simple operation set that adds resource descriptions to its fields and tracks
 * deprecated ones. A field with a deprecation reason gets that reason appended to its description
 * and is recorded. When parsed input contains a recorded field's name, a warning goes through the
 * injected time logger, and normal parsing then continues.
 */
using System.Linq;
using System.Collections.Generic;

using GraphQL.Types;

using Briraria.Platform.Logging;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.GraphQL.Services.Types.AutoTypes;

public class OperationSetGraphType<TOperationSet>: 
    AutoRegisteringInputObjectGraphType<TOperationSet>
    where TOperationSet : SimpleOperationSet
{
    /// <summary>
    /// This list stays null until the first deprecated field is created, and ParseDictionary checks
    /// for that null.
    /// </summary>
    private List<FieldType> _deprecateFields;
    private ITimeLogger<TOperationSet> _logger { get; }

    public OperationSetGraphType(ITimeLogger<TOperationSet> logger)
    {
        _logger = logger;
    }

    protected override FieldType? CreateField(System.Reflection.MemberInfo memberInfo)
    {
        var field = base.CreateField(memberInfo);

        if (field != null)
        {
            if (string.IsNullOrEmpty(field.DeprecationReason))
            {
                field.Description = Resources.ResourceManager.GetString($"Operation{field.Name}");
            }
            else
            {
                // Example: a resource text "Equals" and a reason "Use eq" give the description
                // "Equals. Use eq".
                field.Description = Resources.ResourceManager.GetString($"Operation{field.Name}") + $". {field.DeprecationReason}";

                _deprecateFields ??= new List<FieldType>();
                _deprecateFields.Add(field);
            }
        }

        return field;
    }

    public override object? ParseDictionary(IDictionary<string, object?> value)
    {
        // Обработка устаревших полей
        if (_deprecateFields != null)
        {
            foreach (var field in _deprecateFields.Where(x => value.ContainsKey(x.Name)))
                _logger.LogWarning(field.Name, Resources.ObsoleteGraphQLFieldWarningMessage, Name, field.Name, field.DeprecationReason);
        }

        return base.ParseDictionary(value);
    }
}
