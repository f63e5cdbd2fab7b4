namespace Briraria.Platform.GraphQL.Mutations;

/// <summary>
/// What a mutation does with one record. The lower-case names (used by the mutation nodes) and the
/// other names are aliases of the four actions: Add is a create, CreateOrUpdate is the attach of an
/// existing record (its input is the update data), RemoveFromArray is the delete of a collection item.
/// </summary>
public enum MutationActionType
{
    Create = 0,
    create = Create,
    Add = Create,
    Update = 1,
    update = Update,
    Attach = 2,
    attach = Attach,
    CreateOrUpdate = Attach,
    Delete = 3,
    delete = Delete,
    RemoveFromArray = Delete,
}
