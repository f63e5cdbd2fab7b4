namespace Briraria.Platform.Storage.Filters.Abstractions;

/// <summary>
/// Base of the operation sets of one scalar member. Each non-null public property is one operation
/// named like the property (Equal, In, Contains, IsNull, FullText, ...); set operations are AND-ed.
/// </summary>
public abstract class SimpleOperationSet;
