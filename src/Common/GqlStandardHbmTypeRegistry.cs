/*
 * Maps hbm type names to a pair of GraphQL type descriptions, with the nullable form as Item1 and
 * the non-null form as Item2. The static constructor fills the map once. Each entry starts from
 * StandardHbmTypeRegistry data checked by GetRawInfo, and its non-null graph type is the nullable
 * one wrapped in NonNullGraphType<>. Lookups return null for names that were never registered.
 */
using System.Numerics;
using Briraria.Platform.GraphQL.Common;
using Briraria.Platform.GraphQL.Services.Types.Scalars;
using Briraria.Platform.Metadata;
using Briraria.Platform.Storage.Filters.Abstractions;
using Briraria.Platform.Storage.Filters.OperationSets;
using GraphQL.Types;
using DateTime = System.DateTime;
using TimeSpan = System.TimeSpan;

namespace Briraria.Platform.GraphQL.Services.Common;

// ReSharper disable once InconsistentNaming

/// <summary>
/// Регистр общих хбм типов с типами graphql.<br/>
/// Но помимо этого у нас есть nullable или нет типы, которым используются в атрибутах и запросах.<br/>
/// Поэтому у нас словарь с кортежем двух типов: nullable и notNull gql типы.
/// </summary>
public static class GqlStandardHbmTypeRegistry
{
    /// <summary>
    /// Keyed by hbm type name. Only the static constructor writes to it; the rest of the shown code
    /// only reads it.
    /// </summary>
    static readonly Dictionary<string, Tuple<GqlHbmTypeInfo, GqlHbmTypeInfo>> _hbmTypeToNullAndNonNullInfo = new();

    #region инициализация

    /// <summary>
    /// Every registration goes through Dictionary.Add, so a name that appears in two
    /// StandardHbmTypeRegistry lists throws here and makes the first use of this class fail with a
    /// TypeInitializationException.
    /// </summary>
    static GqlStandardHbmTypeRegistry()
    {
        Add<Guid, GuidOperationSet, NullableGuidOperationSet>(nameof(Guid), typeof(GuidGraphType));

        AddNumeric<decimal, DecimalOperationSet, NullableDecimalOperationSet>("Decimal",
            typeof(BrirariaDecimalGraphType));

        // Every name in each list gets the same operation sets and the same graph type.
        foreach (var name in StandardHbmTypeRegistry.Longs)
            AddNumeric<long, LongOperationSet, NullableLongOperationSet>(name, typeof(LongGraphType));

        foreach (var name in StandardHbmTypeRegistry.Doubles)
            AddNumeric<double, DoubleOperationSet, NullableDoubleOperationSet>(name, typeof(FloatGraphType));

        AddNumeric<TimeSpan, TimeSpanOperationSet, NullableTimeSpanOperationSet>("TimeSpan",
            typeof(TimeSpanMicrosecondsGraphType));

        // но строки только одни в системе, сделано таким образом именно из за nullable.
        // т.к. в приложении все строки nullable
        _hbmTypeToNullAndNonNullInfo.Add("String",
            Tuple.Create(
                new GqlHbmTypeInfo(
                    GetRawInfo("String", true,
                        new CSTypeInfo(typeof(NullableStringOperationSet))), // сначала nullable
                    typeof(StringGraphType)),
                new GqlHbmTypeInfo(
                    GetRawInfo("String", false,
                        new CSTypeInfo(typeof(StringOperationSet))),
                    typeof(NonNullGraphType<>).MakeGenericType(typeof(StringGraphType)))
            ));

        foreach (var name in StandardHbmTypeRegistry.Dates)
            AddNumeric<DateTime, DateTimeOperationSet, NullableDateTimeOperationSet>(name,
                typeof(BrirariaDateTimeGraphType));

        Add<bool, BoolOperationSet, NullableBoolOperationSet>("Boolean", typeof(BooleanGraphType));

        // The non-null byte-array side passes no operation set, so GetRawInfo requires the raw
        // info to have none as well.
        foreach (var name in StandardHbmTypeRegistry.ByteArrays)
            _hbmTypeToNullAndNonNullInfo.Add(name,
                Tuple.Create(
                    new GqlHbmTypeInfo(
                        GetRawInfo(name, true, new CSTypeInfo(typeof(NullableByteArrayOperationSet))),
                        typeof(ByteArrayGraphType)),
                    new GqlHbmTypeInfo(
                        GetRawInfo(name, false, null),
                        typeof(NonNullGraphType<>).MakeGenericType(typeof(ByteArrayGraphType)))));

        // Handles use HandleOperationSet on both sides and are exposed as strings.
        foreach (var name in StandardHbmTypeRegistry.Handles)
            _hbmTypeToNullAndNonNullInfo.Add(name,
                Tuple.Create(
                    new GqlHbmTypeInfo(
                        GetRawInfo(name, true, new CSTypeInfo(typeof(HandleOperationSet))), typeof(StringGraphType)),
                    new GqlHbmTypeInfo(
                        GetRawInfo(name, false, new CSTypeInfo(typeof(HandleOperationSet))),
                        typeof(NonNullGraphType<>).MakeGenericType(typeof(StringGraphType)))));
    }

    // ReSharper disable once InconsistentNaming
    static HbmTypeInfo GetRawInfo(string hbmType, bool isApiNullable, CSTypeInfo operationSetType = null)
    {
        // When the two values differ, a null on only one side throws, and non-null sets with
        // different Name values also throw. When only the instance differs, the raw info is given
        // the passed CSTypeInfo.
        var rawHbmTypeInfo = StandardHbmTypeRegistry.GetHbmTypeInfo(hbmType, isApiNullable);
        if (rawHbmTypeInfo.OperationSetType != operationSetType)
        {
            if (rawHbmTypeInfo.OperationSetType == null && operationSetType != null ||
                rawHbmTypeInfo.OperationSetType != null && operationSetType == null)
                throw new ArgumentException(
                    $"Объекты OperationSetType должны быть одновременно равны или не равны null.");
            if (rawHbmTypeInfo.OperationSetType != null &&
                rawHbmTypeInfo.OperationSetType.Name != operationSetType.Name)
                throw new ArgumentException($"Тип класса с набором операций должен быть одинаковым " +
                                            $"({rawHbmTypeInfo.OperationSetType.Name} не равно {operationSetType.Name}.");

            rawHbmTypeInfo.OperationSetType = operationSetType;
        }

        return rawHbmTypeInfo;
    }

    // ReSharper disable once InconsistentNaming
    static void Add<T, TNonNullableOpSet, TNullableOpSet>(string hbmType, Type nullableGraphType)
        where T : struct where TNonNullableOpSet : SimpleOperationSet where TNullableOpSet : SimpleOperationSet
    {
        // The nullable info is built first because it becomes Item1 of the tuple.
        var rawNullableHbmTypeInfo = GetRawInfo(hbmType, true, new CSTypeInfo(typeof(TNullableOpSet)));
        var rawNonNullableHbmTypeInfo = GetRawInfo(hbmType, false, new CSTypeInfo(typeof(TNonNullableOpSet)));


        _hbmTypeToNullAndNonNullInfo.Add(hbmType, Tuple.Create(
            new GqlHbmTypeInfo(rawNullableHbmTypeInfo, nullableGraphType),
            new GqlHbmTypeInfo(rawNonNullableHbmTypeInfo,
                typeof(NonNullGraphType<>).MakeGenericType(nullableGraphType))));
    }

    // ReSharper disable once InconsistentNaming
    static void AddNumeric<T, TNonNullableOpSet, TNullableOpSet>(string hbmType, Type nullableGraphType)
        where T : struct where TNonNullableOpSet : SimpleOperationSet where TNullableOpSet : SimpleOperationSet
    {
        // Forwards to Add unchanged.
        Add<T, TNonNullableOpSet, TNullableOpSet>(hbmType, nullableGraphType);
    }

    #endregion

    // ReSharper disable once InconsistentNaming
    public static GqlHbmTypeInfo GetHbmTypeInfo(HbmType hbmType, bool notNull)
    {
        var name = hbmType.name;
        // notNull true selects Item2 and false selects Item1. An unknown name returns null.
        if (_hbmTypeToNullAndNonNullInfo.ContainsKey(name))
        {
            var tuple = _hbmTypeToNullAndNonNullInfo[name];
            return notNull ? tuple.Item2 : tuple.Item1;
        }

        return null;
    }

    public static Type ConvertToGqlType(HbmType hbmType, bool notNull)
    {
        var hbmTypeInfo = GetHbmTypeInfo(hbmType, notNull);
        // Returns null when the name is not registered.
        return hbmTypeInfo?.GraphType;
    }
}
