/*
 * Builds GraphQL interface types for entities, extensions and component classes, and fills them
 * with fields. Each public EnsureInterface overload creates the interface types, registers them
 * with the schema, and passes every available API property to AddProperty. AddProperty picks how
 * to build a field from the kind of property adapter. Before it adds a field that points at
 * another entity or component, it calls EnsureInterface for that target, so the target's final
 * interface already exists when the field uses it. Entity and component builds make two
 * interfaces, a base one and a final one, and both get fields.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Platform.GraphQL.Connections;
using Briraria.Platform.GraphQL.Extensions;
using Briraria.Platform.GraphQL.Services.Common;
using Briraria.Platform.GraphQL.Services.CustomArgumentResolving;
using Briraria.Platform.GraphQL.Services.Extensions;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters;
using Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo;
using Briraria.Platform.GraphQL.Services.Properties;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Cursored;
using Briraria.Platform.GraphQL.Services.Types.PagingTypes.Paged;
using Briraria.Platform.GraphQL.TypeAdapters;
using Briraria.Platform.GraphQL.TypeAdapters.PrimaryKey;
using Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos;
using Briraria.Platform.Metadata;
using GraphQL.Types;

using Microsoft.Extensions.DependencyInjection;

using PropertyInfo = Briraria.Platform.GraphQL.Services.GqlTypeAdapters.PropertyInfo.Abstractions.IGqlBasePropertyAdapter<Briraria.Platform.GraphQL.TypeAdapters.PropertyInfos.EntityBasePropertyInfo>;

namespace Briraria.Platform.GraphQL.Services.SchemaBuilders;

public class InterfaceGTBuilder : BaseGTBuilder
{
    /// <summary>
    /// Page-info type passed to every CursoredConnectionType that EnsureInterface creates for a
    /// mapped entity.
    /// </summary>
    private CursoredPageInfoType _cursoredPageInfoGT;
    /// <summary>
    /// Page-info type passed to every PagedConnectionType that EnsureInterface creates for a mapped
    /// entity.
    /// </summary>
    private PagedPageInfoType _pagedPageInfoGT;

    public InterfaceGTBuilder(
        BaseGTBuilderArgs args,
        CursoredPageInfoType cursoredPageInfoGT,
        PagedPageInfoType pagedPageInfoGT)
        : base(args)
    {
        _cursoredPageInfoGT = cursoredPageInfoGT;
        _pagedPageInfoGT = pagedPageInfoGT;
    }

    #region Helpers

    /// <summary>
    /// get rootTypeAdapter from Registry by him name
    /// AND
    /// if InterfaceGT (of this rootTypeAdapter) is not yet created or
    /// properties not set to him, need to call it
    /// </summary>
    private GqlEntityAdapter GetEntityWithEnsuredInterface(string entityName, string @namespace)
    {
        var entity = GetRequiredEntity(entityName, @namespace);
        EnsureInterface(entity);
        return entity;
    }

    /// <summary>
    /// example
    /// type Book is Article
    /// Create FinalInterface = Book Interface
    /// </summary>
    private InterfaceGraphType CreateFinalInterfaceFor(GqlBaseAdapter type)
    {
        var gt = new InterfaceGraphType { Name = type.GqlFinalInterfaceName };
        var defaultDescription = Resources.FinalInterfaceDescription;
        gt.Description = type.GetGqlTypeDescription(GetResourceManager(type), defaultDescription);
        return gt;
    }

    /// <summary>
    /// example
    /// type Book is Article
    /// Create Interface = IArticle Interface
    /// </summary>
    private InterfaceGraphType CreateInterfaceFor(GqlBaseAdapter type)
    {
        var gt = new InterfaceGraphType { Name = type.GqlInterfaceName };
        // Extensions get their own default description text; entities and components share the
        // base one.
        var defaultDescription = type is GqlExtensionAdapter
            ? Resources.ExtensionInterfaceDescription
            : Resources.BaseInterfaceDescription;
        gt.Description = type.GetGqlTypeDescription(GetResourceManager(type), defaultDescription);
        return gt;
    }

    private InterfaceGraphType EnsurePolymorphicInterface(
        GqlManyToAnyPropertyAdapter mtaInfo,
        List<GqlEntityAdapter> distinctLinkedEntities)
    {
        // The name comes from the base property, so every owner of the same many-to-any property
        // maps to one shared interface.
        var name = GqlRules.PolymorphicInterfaceName(mtaInfo.BasePropertyInfo);
        // гарантия, чтобы интерфейс не создавался повторно
        if (Registry.NameToPolymorphicInterface.ContainsKey(name))
            return Registry.NameToPolymorphicInterface[name];

        // For example, linked entities Book and Article give "Book, Article" in the description.
        var entityNamesStr = string.Join(", ", distinctLinkedEntities.Select(e => e.Name));
        var gt = new InterfaceGraphType
        {
            Name = name,
            Description = Resources.PolymorphicInterface.F(entityNamesStr)
        };
        Registry.NameToPolymorphicInterface[name] = gt;

        return gt;
    }

    private void AddCustomArgs(FieldType field, IEnumerable<string> ownersGqlInterfaceNames)
    {
        var customArgInfos = GetCustomArgumentForField(field, ownersGqlInterfaceNames);
        AddCustomArgumentsToField(customArgInfos, field);
    }

    private void AddCustomArgs(
        FieldType field,
        IEnumerable<string> ownersGqlInterfaceNames,
        GqlHqlQueryPropertyAdapter propertyInfo)
    {
        var customArgInfos = GetCustomArgumentForField(field, ownersGqlInterfaceNames);
        // The HQL variant adds the query's declared arguments to the custom argument infos before
        // they are attached to the field.
        AddCustomQueryArgs(customArgInfos, propertyInfo.Name, propertyInfo.Arguments);
        AddCustomArgumentsToField(customArgInfos, field);
    }

    #endregion

    #region Property to Interface GT

    private void AddProperty(
        GqlBaseAdapter owner,
        PropertyInfo propInfo,
        InterfaceGraphType interfaceGT)
    {
        // Properties that cannot be read get no field at all.
        if (!propInfo.CanRead)
            return;

        List<string> ownersInterfaceNames;
        // Every current, base and extension type adds two names. For example, Book whose base is
        // Article gives four names, which are used to look up custom arguments.
        if (owner is GqlTypeWithPropertiesAdapter typeWithProps)
            ownersInterfaceNames = typeWithProps.CurrentAndBaseTypesAndExtensions
                .SelectMany(t => new[] { t.GqlInterfaceName, t.GqlFinalInterfaceName })
                .ToList();
        else
            ownersInterfaceNames = [owner.GqlInterfaceName, owner.GqlFinalInterfaceName];

        switch (propInfo)
        {
            case GqlSimplePropertyAdapter simple:
                interfaceGT.AddField(simple).AddDescription(GetResourceManager(owner), owner, propInfo);
                return;
            case GqlComponentPropertyAdapter componentProp:
                // The null-forgiving cast assumes the component adapter is already set.
                // EnsureInterface runs first so that GetFinalInterfaceGT can return the
                // component's final interface.
                var componentClass = (GqlComponentClassAdapter)componentProp.ComponentClass.GqlComponentClass!;
                EnsureInterface(componentClass);
                interfaceGT.AddField(GetFinalInterfaceGT(componentClass), componentProp)
                    .AddDescription(GetResourceManager(owner), owner, propInfo);
                return;
            case GqlSetPropertyAdapter setPropertyAdapter:
                var set = setPropertyAdapter.Set;
                // Only one-to-many and many-to-many set items produce fields. Any other set item
                // kind leaves the interface unchanged.
                switch (set.Item)
                {
                    case HbmOneToMany:
                    case HbmManyToMany:
                        var targetEntityNameInSet = set.GetHbmSetItemClass();
                        GqlEntityAdapter targetEntity = GetEntityWithEnsuredInterface(targetEntityNameInSet, setPropertyAdapter.Namespace);
                        var field = AddListField(owner, interfaceGT, targetEntity, propInfo);

                        AddCustomArgs(field, ownersInterfaceNames);

                        // Connection types exist only for mapped entities (see EnsureInterface),
                        // so connection fields are added only for mapped targets, one per
                        // connection type value.
                        if (targetEntity.Mapped)
                        {
                            foreach (var connectionType in ConnectionTypeEnumManager.GetValues())
                            {
                                var connectionField = AddConnectionField(owner, connectionType, interfaceGT, targetEntity, propInfo);
                                AddCustomArgs(connectionField, ownersInterfaceNames);
                            }
                        }

                        break;
                }

                return;
            case GqlManyToOnePropertyAdapter manyToOne:
                var refEntity = GetEntityWithEnsuredInterface(manyToOne.Mto.Class, manyToOne.Namespace);
                var fieldManyToOne = interfaceGT.AddField(GetFinalInterfaceGT(refEntity), manyToOne);
                AddCustomArgs(fieldManyToOne, ownersInterfaceNames);
                var propertiesNames = manyToOne.FKProperties.Select(prop => prop.Name).ToList();
                fieldManyToOne.AddDescription(GetResourceManager(owner), owner, propInfo, refEntity, propertiesNames);
                return;
            case GqlManyToAnyPropertyAdapter manyToAny:
                // This is null when the owner is not an extension adapter, so the comparison below
                // only skips the field when the Any check really returns true.
                var targetHasSameManyToAny = (manyToAny.Owner as ExtensionAdapter)?.Targets
                    .SelectMany(t => t.ApiPropertiesIncludingBase)
                    .Any(p => p is EntityManyToAnyInfo &&
                              p.Owner != manyToAny.Owner && p.Name == manyToAny.Name);

                // When an extension's target already exposes a many-to-any property of the same
                // name from another owner, no field is added here. The break leaves the switch
                // just as return would.
                if (targetHasSameManyToAny == true)
                    break;

                var linkedEntityNames = manyToAny.LinkedEntities
                    .Select(l => new { l.Name, l.Namespace });
                // Every linked entity needs its interfaces before the polymorphic field is built,
                // including duplicates, because each call returns early once the entity's
                // interfaces exist.
                foreach (var entity in linkedEntityNames)
                    GetEntityWithEnsuredInterface(entity.Name, entity.Namespace);

                var distinctLinkedEntities = manyToAny.LinkedEntities.AsGqlEntities().Distinct().ToList();
                var polymorphicInterfaceGT = EnsurePolymorphicInterface(manyToAny, distinctLinkedEntities);
                var fieldManyToAny = interfaceGT.AddField(polymorphicInterfaceGT, manyToAny);
                AddCustomArgs(fieldManyToAny, ownersInterfaceNames);
                // The list holds one entry, and that entry is null when no FK property is set.
                var fkPropertyNames = new List<string> { manyToAny.FKProperty?.Name };
                fieldManyToAny.AddDescription(
                    GetResourceManager(owner),
                    owner,
                    propInfo,
                    distinctLinkedEntities,
                    fkPropertyNames);
                return;

            case GqlOneToOnePropertyAdapter oneToOne:

                var oneToOneEntity = GetEntityWithEnsuredInterface(oneToOne.Oto.Class, oneToOne.Namespace);
                var fieldOneToOne = interfaceGT.AddField(GetFinalInterfaceGT(oneToOneEntity), oneToOne);
                AddCustomArgs(fieldOneToOne, ownersInterfaceNames);
                // This stays null when the one-to-one has no used key.
                var usedKeyProperties = oneToOne.UsedKey?.Properties.Select(p => p.Name).ToList();
                fieldOneToOne.AddDescription(GetResourceManager(owner), owner, propInfo, oneToOneEntity, usedKeyProperties);
                return;

            case GqlHqlQueryPropertyAdapter hqlQuery:

                // Multi-row queries get a list field plus one connection field per connection
                // type. Unlike sets, this path does not check whether the linked entity is mapped.
                if (!hqlQuery.SingleRow)
                {
                    var linkedEntity = GetEntityWithEnsuredInterface(hqlQuery.LinkedClass, hqlQuery.Namespace);
                    var field = AddListField(owner, interfaceGT, linkedEntity, propInfo);
                    AddCustomArgs(field, ownersInterfaceNames, hqlQuery);
                    field.AddDescription(GetResourceManager(owner), owner, hqlQuery);

                    foreach (var connectionType in ConnectionTypeEnumManager.GetValues())
                    {
                        var connection = AddConnectionField(
                            owner, connectionType, interfaceGT, linkedEntity, propInfo);
                        AddCustomArgs(connection, ownersInterfaceNames, hqlQuery);
                    }

                    return;
                }

                // A single-row query becomes a field of the linked entity's final interface type.
                var singleEntity = GetEntityWithEnsuredInterface(hqlQuery.LinkedClass, hqlQuery.Namespace);
                var fieldSingle = interfaceGT.AddField(GetFinalInterfaceGT(singleEntity), propInfo);
                AddCustomArgs(fieldSingle, ownersInterfaceNames, hqlQuery);
                fieldSingle.AddDescription(GetResourceManager(owner), owner, hqlQuery);
                return;
        }
    }

    #endregion

    #region Ensure Type and it's dependency

    public void EnsureStandardInterfaces()
    {
    }

    public void EnsureInterface(GqlEntityAdapter entity)
    {
        // We would ensure all stuff already called
        if (GetInterfaceGT(entity) != null && GetFinalInterfaceGT(entity) != null)
            return;

        var interfaceGT = CreateInterfaceFor(entity);
        var finalInterfaceGT = CreateFinalInterfaceFor(entity);
        Schema.RegisterType(interfaceGT);
        Schema.RegisterType(finalInterfaceGT);
        // Only mapped entities get paged and cursored connection types. Unmapped entities get
        // neither, so set properties skip connection fields for them.
        if (entity.Mapped)
        {
            entity.PagedConnectionGT =
                new PagedConnectionType(entity.Name, GetFinalInterfaceGT(entity), _pagedPageInfoGT);
            entity.CursoredConnectionGT =
                new CursoredConnectionType(entity.Name, GetFinalInterfaceGT(entity), _cursoredPageInfoGT);
        }

        // в обе добавляю , потому что буду в них использовать
        AddPKFieldsToGT(entity, interfaceGT);
        AddPKFieldsToGT(entity, finalInterfaceGT);

        foreach (var propInfo in entity.GqlAvailableApiPropertiesIncludingBase)
        {
            // Properties owned by an extension go only on the final interface. The base interface
            // keeps the entity's own and inherited properties.
            if (propInfo.Owner is not ExtensionAdapter)
                AddProperty(entity, propInfo, interfaceGT);

            AddProperty(entity, propInfo, finalInterfaceGT);
        }

        // The connection types are registered after the loop, once their node interface has its
        // fields.
        if (entity.Mapped)
        {
            Schema.RegisterType(entity.PagedConnectionGT);
            Schema.RegisterType(entity.CursoredConnectionGT);
        }
    }

    /// <summary>
    /// An extension gets only a base interface, with just its own available properties and no
    /// primary key fields.
    /// </summary>
    public void EnsureInterface(GqlExtensionAdapter extension)
    {
        // We would ensure all stuff already called
        if (GetInterfaceGT(extension) != null)
            return;

        var interfaceGT = CreateInterfaceFor(extension);
        Schema.RegisterType(interfaceGT);
        foreach (var propInfo in extension.GqlAvailableApiProperties)
            AddProperty(extension, propInfo, interfaceGT);
    }

    /// <summary>
    /// This works like the entity overload but adds no primary key fields or connection types, and
    /// every property goes on both interfaces.
    /// </summary>
    public void EnsureInterface(GqlComponentClassAdapter component)
    {
        if (GetInterfaceGT(component) != null && GetFinalInterfaceGT(component) != null)
            return;

        var interfaceGT = CreateInterfaceFor(component);
        var finalInterfaceGT = CreateFinalInterfaceFor(component);
        Schema.RegisterType(interfaceGT);
        Schema.RegisterType(finalInterfaceGT);
        foreach (var propInfo in component.GqlAvailableApiProperties)
        {
            AddProperty(component, propInfo, interfaceGT);
            AddProperty(component, propInfo, finalInterfaceGT);
        }
    }

    #endregion
}
