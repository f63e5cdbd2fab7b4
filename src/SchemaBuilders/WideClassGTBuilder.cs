/*
 * Builds the GraphQL object type that exposes every readable property of an entity or component
 * type, including those inherited from its base types, and attaches a resolver to each field that
 * needs one. EnsureWideClassGT creates and registers the type and walks the properties of the
 * current and base types. Each property kind picks its own path: plain fields, blob handle fields,
 * components, sets, references, polymorphic references and query properties. Reference fields get
 * resolvers that call methods on a resolver class looked up by name in the resolvers assembly.
 * After the fields are added, the type is given the interfaces of its own types and their
 * extensions.
 */
using System.Reflection;
using GraphQL.Builders;
using GraphQL.Instrumentation;
using GraphQL.Resolvers;
using GraphQL.Types;
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.Services;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions;
using Briraria.Platform.GraphQL.Services.Services;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Blob;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders
{
  public class WideClassGTBuilder : BaseGTBuilder
  {

    public WideClassGTBuilder(BaseGTBuilderArgs args) : base(args) { }

    /// <summary>
    /// Replaces the field's resolver so that a blob handle property is returned as a string. The
    /// string comes from a matching handle source serializer if there is one; otherwise it is a
    /// serialized download handle.
    /// </summary>
    private void AddHandleResolver(FieldType field, string propertyName)
    {
      field.Resolver = new FuncFieldResolver<string>(async resolveContext =>
      {
        var currentEntityInstance = resolveContext.Source;
        if (currentEntityInstance == null)
          return null;

        // Requires whoever runs the query to place the service provider in the user context under
        // this key.
        var serviceProvider = resolveContext.UserContext["ServiceProvider"] as IServiceProvider;

        // The property is read by reflection on the runtime type, so it works for any entity class
        // that has a property with this name.
        var handleProp = currentEntityInstance.GetType().GetProperty(propertyName);
        var handle = (Handle)handleProp.GetValue(currentEntityInstance);

        // A handle that wraps another handle is unwrapped one level, and the wrapped handle's own
        // entity becomes the instance that the null check below uses.
        if (handle.GetSource() is Briraria.Platform.Storage.Blob.HandleSources.HandleSource handleSource)
        {
          handle = handleSource.Value;
          currentEntityInstance = handleSource.Value.Entity;
        }

        var actualSource = handle.GetSource();
        if (actualSource is not null)
        {
          // Every registered serializer whose CanSerialize accepts the source is collected. Two or
          // more matches throw, exactly one is used, and none falls through to the download handle
          // below.
          var actualSourceSerializers = serviceProvider.GetServices<IHandleSourceSerializer>()
              .Where(x => x.CanSerialize(actualSource))
              .ToArray();

          if(actualSourceSerializers.Length > 1)
          {
            throw new InvalidOperationException(String.Format(Properties.Resources.AmbigiousCall, nameof(IHandleSourceSerializer)));
          }

          if(actualSourceSerializers.Length == 1)
          {
            return await actualSourceSerializers[0].SerializeAsync(actualSource);
          }
        }

        // An empty handle resolves to null, so no download handle is built for it.
        if (serviceProvider.GetServices<IBusinessBlobApi>().IsNullHandle(currentEntityInstance, handle.Root, handle.Path))
          return null;

        // The download handle carries the handle's root as the interface name, its path and its
        // key values, and may also carry a token.
        var handleClient = new BlobLoadClientHandle
        {
          InterfaceName = handle.Root,
          Path = handle.Path
        };
        var jsonWebToken = serviceProvider.GetService<BlobApiJsonWebToken>();
        // The token must outlive the way from this answer to the client's download of the file: an hour.
        if (jsonWebToken is not null)
          handleClient.JsonWebToken = jsonWebToken.GenerateToken(secondsPeriod: 60 * 60);
        handleClient.PKValues = handle.KeyValues;

        return handleClient.Serialize();
      });
    }

    /// <summary>
    /// Sets up a list or connection field for a set or a multi-row query property. With no
    /// connection type it binds the plain list resolver method; with one it binds the connection
    /// resolver method for that type.
    /// </summary>
    private void AddOneToManyResolverAndCustomArgs(GqlTypeWithPropertiesAdapter type, FieldType field,
        IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo, Assembly resolversAssembly, ConnectionTypeEnum? connectionType = null)
    {
      // The resolver class is found by a name derived from the owning type's name.
      var resolverType = this.GetResolverType(type, CSNames.GetLinkedEntitiesResolversClassName(type.Name), resolversAssembly);

      var customArgumentInfos = this.GetCustomArgumentForField(
                field,
                type.CurrentAndBaseTypesAndExtensions);

      // Multi-row query properties add their own declared query arguments to the custom arguments
      // found for the field.
      if (propInfo is GqlHqlQueryPropertyAdapter hqlProp)
        this.AddCustomQueryArgs(customArgumentInfos, hqlProp.Name, hqlProp.Arguments);

      // Arguments are put on the field before the resolver is built, and the same argument list is
      // passed to the resolver factory.
      this.AddCustomArgumentsToField(customArgumentInfos, field);

      if (connectionType == null)
      {
        var resolverMethodName = CSMethodNames.ResolveLinkedEntity(propInfo.BasePropertyInfo);
        field.Resolver = this.GetResolver(resolverType, resolverMethodName, customArgumentInfos);
      }
      else
      {
        var resolverMethodName = CSMethodNames.ResolveLinkedEntitiesConnection(propInfo.BasePropertyInfo);
        field.Resolver = this.GetConnectionResolver(resolverType, resolverMethodName, connectionType.Value, customArgumentInfos);
      }
    }

    /// <summary>
    /// Binds a single-object reference field to the ResolveLinkedEntity method of the owning type's
    /// linked-entities resolver class.
    /// </summary>
    private void AddManyToOneResolverAndCustomArgs(GqlTypeWithPropertiesAdapter type, FieldType field,
        IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo, Assembly resolversAssembly)
    {
      var resolverType = this.GetResolverType(type, CSNames.GetLinkedEntitiesResolversClassName(type.Name), resolversAssembly);

      var customArgumentInfos = this.GetCustomArgumentForField(
                field,
                type.CurrentAndBaseTypesAndExtensions);

      // A single-row query property also receives its own declared query arguments.
      if (propInfo is GqlHqlQueryPropertyAdapter hqlProp)
        this.AddCustomQueryArgs(customArgumentInfos, hqlProp.Name, hqlProp.Arguments);

      this.AddCustomArgumentsToField(customArgumentInfos, field);

      var resolverMethodName = CSMethodNames.ResolveLinkedEntity(propInfo.BasePropertyInfo);
      field.Resolver = this.GetResolver(resolverType, resolverMethodName, customArgumentInfos);
    }

    /// <summary>
    /// Polymorphic references use the same single-object resolver setup as many-to-one references.
    /// </summary>
    private void AddManyToAnyResolverAndCustomArgs(GqlTypeWithPropertiesAdapter type, FieldType field,
        IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo, Assembly resolversAssembly)
    {
      this.AddManyToOneResolverAndCustomArgs(type, field, propInfo, resolversAssembly);
    }

    /// <summary>
    /// One-to-one references and single-row queries also use the many-to-one setup.
    /// </summary>
    private void AddOneToOneResolverAndCustomArgs(GqlTypeWithPropertiesAdapter type, FieldType field,
        IGqlBasePropertyAdapter<EntityBasePropertyInfo> propInfo, Assembly resolversAssembly)
    {
      this.AddManyToOneResolverAndCustomArgs(type, field, propInfo, resolversAssembly);
    }

    private ObjectGraphType CreateWideClassGTFor(GqlBaseAdapter type)
    {
      var wideClassGT = new ObjectGraphType
      {
        Name = GqlRules.GetWideClassGqlName(type.Name),
        Description = type.GetGqlTypeDescription(this.GetResourceManager(type), Properties.Resources.TypeDescription),
      };
      // The type is registered as soon as it is created, before any fields or interfaces are
      // added.
      this.Schema.RegisterType(wideClassGT);

      // Decides whether a runtime object belongs to this type. Null matches; otherwise the
      // object's class name must equal the type's name, or its meta info must report that entity
      // name. For example, an object of a class named Order matches the type built for Order.
      wideClassGT.IsTypeOf = x => x == null
        || x.GetType().Name == type.Name
        || x is IEntityMetaInfo info && info.EntityName == type.Name;

      return wideClassGT;
    }

    public void EnsureWideClassGT(GqlTypeWithPropertiesAdapter type)
    {
      // Makes the method idempotent. Because WideClassGT is assigned before any field is added, a
      // recursive call through a polymorphic reference that comes back to this type stops here.
      if (type.WideClassGT is not null)
        return;

      // Holds the current type and its base types, so inherited properties appear on the same
      // object type.
      var customTypes = type.CurrentAndBaseTypes;

      var wideClassGT = type.WideClassGT = this.CreateWideClassGTFor(type);

      if (type is GqlEntityAdapter entity)
        this.AddPKFieldsToGT(entity, wideClassGT);

      foreach (var customType in customTypes)
      {
        foreach (var prop in customType.GqlAvailableApiProperties.Where(p => p.CanRead))
        {
          FieldType field = null;

          switch (prop)
          {
            case GqlSimplePropertyAdapter simpleProp:

              field = wideClassGT.AddField(simpleProp);
              field.AddDescription(this.GetResourceManager(customType), customType, prop);

              // Only simple properties whose mapping type is in the handle list get the blob
              // handle resolver; other simple fields keep the default resolver.
              if (StandardHbmTypeRegistry.Handles.Contains(simpleProp.HbmType?.name))
              {
                this.AddHandleResolver(field, simpleProp.Name);
              }

              break;

            case GqlComponentPropertyAdapter componentProp:

              var gqlComponentClass = (GqlComponentClassAdapter)componentProp.ComponentClass.GqlComponentClass;

              field = wideClassGT.AddField(
                  this.GetFinalInterfaceGT(gqlComponentClass),
                  componentProp);

              field.AddDescription(this.GetResourceManager(customType), customType, prop);

              break;

            case GqlSetPropertyAdapter setProp:

              var hbmSet = setProp.Set;

              // Only one-to-many and many-to-many sets become fields; other sets are skipped.
              // Inside the switch, continue moves on to the next property.
              if (hbmSet.Item is not Briraria.Platform.Metadata.HbmOneToMany and not Briraria.Platform.Metadata.HbmManyToMany)
                continue;

              var itemClass = hbmSet.GetHbmSetItemClass();
              var gqlItemClass = this.GetRequiredEntity(itemClass, setProp.Namespace);
              field = this.AddListField(customType, wideClassGT, gqlItemClass, prop);

              // The list field is already added at this point, but when the item entity is not
              // mapped it gets no resolver and no connection fields.
              if (!gqlItemClass.Mapped)
                continue;

              this.AddOneToManyResolverAndCustomArgs(customType, field, prop, this.ResolversAssembly);

              // Each connection type produces an extra connection field next to the plain list
              // field, and each gets its own connection resolver.
              foreach (var connectionType in ConnectionTypeEnumManager.GetValues())
              {
                var connectionField = this.AddConnectionField(customType, connectionType, wideClassGT, gqlItemClass, prop);
                this.AddOneToManyResolverAndCustomArgs(customType, connectionField, prop, this.ResolversAssembly, connectionType);
              }

              break;

            case GqlManyToOnePropertyAdapter manyToOneProp:

              var gqlMtoClass = this.GetRequiredEntity(manyToOneProp.Mto.Class, manyToOneProp.Namespace);
              field = wideClassGT.AddField(
                  this.GetFinalInterfaceGT(gqlMtoClass),
                  manyToOneProp);

              var fkPropertyNames = manyToOneProp.FKProperties.Select(prop => prop.Name).ToList();
              field.AddDescription(this.GetResourceManager(customType), customType, prop, gqlMtoClass, fkPropertyNames);

              // As with sets, the field stays on the type but has no resolver when the target
              // entity is not mapped.
              if (!gqlMtoClass.Mapped)
                continue;

              this.AddManyToOneResolverAndCustomArgs(customType, field, prop, this.ResolversAssembly);
              break;

            case GqlManyToAnyPropertyAdapter manyToAnyProp:

              // GetRequiredEntity is called for every linked entity before the references are
              // mapped to entity adapters; its result is not used here.
              foreach (var mtaClassRef in manyToAnyProp.LinkedEntities)
                this.GetRequiredEntity(mtaClassRef.Name, mtaClassRef.Namespace);

              var linkedEntities = manyToAnyProp.LinkedEntities.AsGqlEntities()
                                                .Distinct()
                                                .ToList();

              // The polymorphic interface is looked up by a name derived from the property, so
              // every property with that name shares one interface.
              var polymorphicInterface =
                  this.Registry.NameToPolymorphicInterface[GqlRules.PolymorphicInterfaceName(manyToAnyProp.BasePropertyInfo)];

              foreach (var linkedEntity in linkedEntities)
              {
                // Each linked entity records the interfaces already added to its type, so an
                // interface shared by several properties is added only once. The linked type is
                // built first if it does not exist yet.
                if (!linkedEntity.PolymorphicManyToAnyInterfacesImplementedByWideClass.Contains(polymorphicInterface))
                {
                  this.EnsureWideClassGT(linkedEntity);
                  linkedEntity.WideClassGT.AddResolvedInterface(polymorphicInterface);
                  linkedEntity.PolymorphicManyToAnyInterfacesImplementedByWideClass.Add(polymorphicInterface);
                }
              }

              field = wideClassGT.AddField(polymorphicInterface, manyToAnyProp);

              // A polymorphic reference has one key property, so its description gets a list with
              // a single name.
              var fkNames = new List<string>() { manyToAnyProp.FKProperty.Name };
              field.AddDescription(this.GetResourceManager(customType), customType, manyToAnyProp, linkedEntities, fkNames);

              this.AddManyToAnyResolverAndCustomArgs(customType, field, prop, this.ResolversAssembly);
              break;

            case GqlOneToOnePropertyAdapter oneToOneProp:

              var gqlOtoClass = this.GetRequiredEntity(oneToOneProp.Oto.Class, oneToOneProp.Namespace);
              field = wideClassGT.AddField(
                  this.GetFinalInterfaceGT(gqlOtoClass),
                  oneToOneProp);

              // When the one-to-one has no key, null is passed as the list of key names.
              var otoKeyPropertyNames = oneToOneProp.UsedKey?.Properties.Select(p => p.Name).ToList();
              field.AddDescription(this.GetResourceManager(customType), customType, prop, gqlOtoClass, otoKeyPropertyNames);

              this.AddOneToOneResolverAndCustomArgs(customType, field, prop, this.ResolversAssembly);
              break;

            case GqlHqlQueryPropertyAdapter hqlProp:
              // A multi-row query is handled like a set, with a list field and connection fields.
              // A single-row query is handled like a one-to-one reference.
              if (!hqlProp.SingleRow)
              {
                var gqlLinkedClass = this.GetRequiredEntity(hqlProp.LinkedClass, hqlProp.Namespace);
                field = this.AddListField(customType, wideClassGT, gqlLinkedClass, prop);
                field.AddDescription(this.GetResourceManager(customType), customType, hqlProp);

                this.AddOneToManyResolverAndCustomArgs(customType, field, prop, this.ResolversAssembly);
                foreach (var connectionType in ConnectionTypeEnumManager.GetValues())
                {
                  var connectionField = this.AddConnectionField(customType, connectionType, wideClassGT, gqlLinkedClass, prop);
                  this.AddOneToManyResolverAndCustomArgs(customType, connectionField, prop, this.ResolversAssembly, connectionType);
                }
              }
              else
              {
                var gqlLinkedClass = this.GetRequiredEntity(hqlProp.LinkedClass, hqlProp.Namespace);
                field = wideClassGT.AddField(
                    this.GetFinalInterfaceGT(gqlLinkedClass),
                    prop);

                field.AddDescription(this.GetResourceManager(customType), customType, hqlProp);

                this.AddOneToOneResolverAndCustomArgs(customType, field, prop, this.ResolversAssembly);
              }

              break;
          }
        }
      }

      // Interfaces are added only after all fields, with two interfaces for each type in the
      // chain.
      foreach (var customType in customTypes)
      {
        wideClassGT.AddResolvedInterface(this.GetInterfaceGT(customType));
        wideClassGT.AddResolvedInterface(this.GetFinalInterfaceGT(customType));
      }

      // Extensions shared by several types in the chain are removed as duplicates, so each
      // interface is added once.
      foreach (var extension in customTypes.SelectMany(e => e.Extensions).Distinct())
        wideClassGT.AddResolvedInterface(this.GetInterfaceGT(extension));
    }
  }
}
