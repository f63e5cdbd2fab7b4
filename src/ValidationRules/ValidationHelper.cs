/*
 * Builds the core validation rules once, in the static constructor, replacing the library's
 * fields-on-correct-type rule with the custom one and keeping every other rule in its original
 * order.
 */
using GraphQL.Validation;
using GraphQL.Validation.Rules;

namespace Briraria.Platform.GraphQL.Services.ValidationRules;

public static class ValidationHelper
{
    public static IEnumerable<IValidationRule> ValidationRules { get; }
    static ValidationHelper()
    {
        ValidationRules = DocumentValidator.CoreRules.Select(coreRule =>
        {
            if (coreRule is FieldsOnCorrectType)
            {
                return BrirariaFieldsOnCorrectType.Instance;
            }
            return coreRule;
        }).ToList();
    }
}
