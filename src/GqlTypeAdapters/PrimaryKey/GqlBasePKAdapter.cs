/*
 * Pairs a raw primary key description with GraphQL adapters for its key properties, which are
 * assigned after construction and stay null until then.
 */
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;

namespace Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PrimaryKey;

public class GqlBasePKAdapter
{
  public BasePKInfo BasePKInfo { get; }
  public List<GqlSimplePropertyAdapter> Properties { get; set; }

  public GqlBasePKAdapter(BasePKInfo basePKInfo)
  {
    BasePKInfo = basePKInfo;
  }
}
