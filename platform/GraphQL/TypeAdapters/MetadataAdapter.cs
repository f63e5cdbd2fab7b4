using System.Reflection;
using Briraria.Platform.Metadata;

namespace Briraria.Platform.GraphQL.TypeAdapters;

/// <summary>
/// The model read from hbm mapping files (see HbmMappingReader for the format).
/// </summary>
public class MetadataAdapter
{
    private readonly string[] _files;
    private HashSet<string>? _namespaces;

    public MetadataAdapter(string[] files)
    {
        _files = files;
    }

    /// <summary>
    /// The mapping files (*.hbm.xml) of a package in the local NuGet packages folder
    /// (NUGET_PACKAGES, else ~/.nuget/packages).
    /// </summary>
    public MetadataAdapter(string packageName, string packageVersion) : this(FindPackageFiles(packageName, packageVersion))
    {
    }

    /// <summary>
    /// The assembly with the model's per-model classes (resolvers, filters, order items, _Query).
    /// </summary>
    public Assembly ResolversAssembly { get; set; } = null!;

    // Null until Build.
    public TypesRegistry Registry { get; private set; } = null!;

    public IEnumerable<EntityAdapter> RootEntities { get; private set; } = null!;

    /// <summary>
    /// The root entities, each followed by its derived entities.
    /// </summary>
    public IEnumerable<EntityAdapter> AllEntities { get; private set; } = null!;

    public IEnumerable<ComponentClassAdapter> AllComponents { get; private set; } = null!;

    public IEnumerable<EnumAdapter> AllEnums { get; private set; } = null!;

    public IEnumerable<ExtensionAdapter> AllExtensions { get; private set; } = null!;

    public IEnumerable<HqlQueryAdapter> HqlQueries { get; private set; } = null!;

    /// <summary>
    /// Build reads only the mappings of these namespaces.
    /// </summary>
    public void LimitToNamespaces(string[] namespaces)
    {
        _namespaces = [.. namespaces];
    }

    /// <summary>
    /// Reads the files; throws BuildSchemaException on a mapping error.
    /// </summary>
    public void Build()
    {
        var model = new HbmMappingReader(_namespaces).Read(_files);
        Registry = model.Registry;
        RootEntities = model.RootEntities;
        AllEntities = model.RootEntities.SelectMany(e => e.GetCurrentAndDerivedFlat()).ToList();
        AllComponents = model.Components;
        AllEnums = model.Enums;
        AllExtensions = model.Extensions;
        HqlQueries = model.Queries;
    }

    /// <summary>
    /// The {Namespace}._Query classes of the resolvers assembly, one per namespace of the model.
    /// </summary>
    public IEnumerable<Type> GetAllQueryTypes()
    {
        if (ResolversAssembly == null)
            throw new InvalidOperationException("The resolvers assembly is not set.");

        return (AllEntities ?? []).Select(e => e.Namespace)
            .Concat((HqlQueries ?? []).Select(q => q.Namespace))
            .Distinct()
            .Select(ns => ResolversAssembly.GetType($"{ns}._Query"))
            .OfType<Type>()
            .ToList();
    }

    private static string[] FindPackageFiles(string packageName, string packageVersion)
    {
        var root = Environment.GetEnvironmentVariable("NUGET_PACKAGES") is { Length: > 0 } packages
            ? packages
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        var folder = Path.Combine(root, packageName.ToLowerInvariant(), packageVersion.ToLowerInvariant());
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException($"The model package {packageName} {packageVersion} is not in the NuGet packages folder: {folder} does not exist.");

        var files = Directory.GetFiles(folder, "*.hbm.xml", SearchOption.AllDirectories);
        if (files.Length == 0)
            throw new FileNotFoundException($"The model package {packageName} {packageVersion} has no mapping files (*.hbm.xml) in {folder}.");

        Array.Sort(files, StringComparer.Ordinal);
        return files;
    }
}
