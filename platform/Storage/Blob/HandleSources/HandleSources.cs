namespace Briraria.Platform.Storage.Blob.HandleSources;

/// <summary>
/// Where the content of a <see cref="Handle"/> comes from.
/// </summary>
public interface IHandleSource
{
}

/// <summary>
/// The content of another handle (a handle that shows the file of another record).
/// </summary>
public class HandleSource(Handle value) : IHandleSource
{
    public Handle Value { get; } = value;
}

/// <summary>
/// A file that a client uploaded to the blob store beforehand, by its id.
/// </summary>
public class FileIdSource(string source) : IHandleSource
{
    public string FileId { get; } = source;
}

/// <summary>
/// A blob that the blob store already keeps, by its address.
/// </summary>
public class BlobUriSource(Uri uri) : IHandleSource
{
    public Uri Uri { get; } = uri;
}
