/*
 * Operation sets of ordered scalars offer equality, the four orderings and In/NotIn lists, and
 * each property is nullable so an unset operation can be told apart from a set value such as zero.
 * The struct constraint makes T? a Nullable<T>. The Nullable subclasses keep every comparison of
 * their base and add only IsNull.
 */
using Briraria.Platform.Storage.Filters.Abstractions;

namespace Briraria.Platform.Storage.Filters.OperationSets;

/// <summary>
/// Operations of an ordered scalar; the values are converted to the member's type.
/// </summary>
public abstract class ComparableOperationSet<T> : SimpleOperationSet where T : struct
{
    public T? Equal { get; set; }
    public T? NotEqual { get; set; }
    public T? Greater { get; set; }
    public T? GreaterOrEqual { get; set; }
    public T? Less { get; set; }
    public T? LessOrEqual { get; set; }
    /// <summary>
    /// The lists are arrays that are null when unset, so an empty array is a distinct, set value.
    /// </summary>
    public T[]? In { get; set; }
    public T[]? NotIn { get; set; }
}

public class LongOperationSet : ComparableOperationSet<long>;

public class NullableLongOperationSet : LongOperationSet
{
    public bool? IsNull { get; set; }
}

public class DoubleOperationSet : ComparableOperationSet<double>;

public class NullableDoubleOperationSet : DoubleOperationSet
{
    public bool? IsNull { get; set; }
}

public class DecimalOperationSet : ComparableOperationSet<decimal>;

public class NullableDecimalOperationSet : DecimalOperationSet
{
    public bool? IsNull { get; set; }
}

public class DateTimeOperationSet : ComparableOperationSet<DateTime>;

public class NullableDateTimeOperationSet : DateTimeOperationSet
{
    public bool? IsNull { get; set; }
}

public class TimeSpanOperationSet : ComparableOperationSet<TimeSpan>;

public class NullableTimeSpanOperationSet : TimeSpanOperationSet
{
    public bool? IsNull { get; set; }
}
