namespace Briraria.Platform.Storage.Blob;

/// <summary>
/// The client of a blob store that keeps the files of handles under (root, path, key values).
/// </summary>
public interface IBusinessBlobApi
{
    /// <summary>Whether a file is kept under (root, path, key values).</summary>
    bool Exists(string root, string path, object[] keyValues);

    /// <summary>The file that a client handle (from <see cref="BlobLoadClientHandle.Serialize"/>) points to.</summary>
    Task<BlobInfo> GetBlobInfoAsync(BlobLoadClientHandle clientHandle, CancellationToken cancellationToken);

    /// <summary>
    /// Writes the handle's change: for Added or Modified, the content of its source becomes the file under
    /// (Root, Path, KeyValues), and a source without content (none, or a file id null: the client set the field to
    /// null) removes that file; for Deleted, that file is removed; Unchanged does nothing.
    /// </summary>
    Task SaveAsync(Handle handle, CancellationToken cancellationToken);
}

/// <summary>A file of the blob store.</summary>
public class BlobInfo(Uri uri)
{
    public Uri Uri { get; } = uri;
}
