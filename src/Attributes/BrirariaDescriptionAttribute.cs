using System.ComponentModel;
using System.Reflection;

namespace Briraria.Platform.GraphQL.Services.Attributes;

/// <summary>
/// Атрибут описывает класс описания.
/// </summary>
public class BrirariaDescriptionAttribute : DescriptionAttribute
{
    readonly Type _resourceType;
    readonly string _resourceName;
    private string? _description;

    /// <summary>
    /// The resolved text is cached after the first read, so the resource is read only once per
    /// attribute instance.
    /// </summary>
    public override string Description => _description ?? GetDescription();

    /// <summary>
    /// Указывается тип класса ресурсов, в котором находится описание интерфейса.
    /// </summary>
    /// <param name="resourceName">
    /// Имя описания взятое из класса, определенного в указанном параметр resourceType.
    /// </param>
    /// <param name="resourceType">
    /// Класс ресурсов.
    /// </param>
    public BrirariaDescriptionAttribute(string resourceName, Type resourceType)
    {
        _resourceName = resourceName;
        _resourceType = resourceType;
    }

    /// <summary>
    /// Указываем простое описание.
    /// </summary>
    /// <param name="description">
    /// Описание.
    /// </param>
    public BrirariaDescriptionAttribute(string description)
    {
        _description = description;
    }

    private string GetDescription()
    {
        // Only a public static property of the resource type is looked up.
        var propertyInfo = _resourceType.GetProperty(_resourceName, BindingFlags.Public | BindingFlags.Static);

        // When no such property exists the resource name itself becomes the description rather
        // than failing.
        return _description = propertyInfo == null
            ? _resourceName
            : (string)propertyInfo.GetValue(null, null);
    }
}
