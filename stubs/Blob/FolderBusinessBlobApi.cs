// Stands in for the blob server behind IBusinessBlobApi (the platform's client of the store that keeps the files of
// handle properties). It keeps the files in a folder: the file of a handle is <folder>/<root>/<path>/<key values
// joined by '_'>, e.g. blobs/ICustomer/Photo/1, and a client uploads the content of a new file by putting it into
// <folder>/uploads/<file id> before it sends that id in a mutation. Its blob addresses are file URIs.
using System.Globalization;
using Briraria.Platform.Storage.Blob;
using Briraria.Platform.Storage.Blob.HandleSources;
using Briraria.Platform.Storage.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace Stubs.Blob;

public sealed class FolderBusinessBlobApi(string folder) : IBusinessBlobApi
{
    public const string UploadsFolder = "uploads";

    private readonly string _folder = Path.GetFullPath(folder);

    public bool Exists(string root, string path, object[] keyValues) => File.Exists(FileOf(root, path, keyValues));

    public Task<BlobInfo> GetBlobInfoAsync(BlobLoadClientHandle clientHandle, CancellationToken cancellationToken)
    {
        var file = FileOf(clientHandle.InterfaceName, clientHandle.Path, clientHandle.PKValues);
        return File.Exists(file)
            ? Task.FromResult(new BlobInfo(new Uri(file)))
            : throw new BusinessLogicException($"No file is kept for the handle {clientHandle.InterfaceName}.{clientHandle.Path} of {Key(clientHandle.PKValues)}.");
    }

    /// <summary>
    /// Copies the source's file (an upload, a blob of this store, another handle's file) to the handle's file, or
    /// removes that file when the handle is Deleted or has no content (no source, or a file id null: the client sent
    /// null).
    /// </summary>
    public Task SaveAsync(Handle handle, CancellationToken cancellationToken)
    {
        if (handle.State == EntityState.Unchanged)
            return Task.CompletedTask;

        var target = FileOf(handle.Root, handle.Path, handle.KeyValues);
        var source = handle.GetSource() switch
        {
            FileIdSource { FileId: null } or null => null,
            FileIdSource upload => InFolder(UploadsFolder, upload.FileId),
            BlobUriSource blob => blob.Uri.LocalPath,
            HandleSource other => FileOf(other.Value.Root, other.Value.Path, other.Value.KeyValues),
            var other => throw new NotSupportedException($"The blob store takes no {other.GetType().Name}.")
        };
        if (handle.State == EntityState.Deleted || source == null)
            File.Delete(target);
        else if (source != target)
        {
            if (!File.Exists(source))
                throw new BusinessLogicException($"No file {Path.GetFileName(source)} to store.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target, overwrite: true);
        }

        return Task.CompletedTask;
    }

    private string FileOf(string root, string path, object[] keyValues) => InFolder(root, path, Key(keyValues));

    /// <summary>The file of these parts in the folder; parts that lead out of it are refused.</summary>
    private string InFolder(params string[] parts)
    {
        var file = Path.GetFullPath(Path.Combine([_folder, .. parts]));
        return file.StartsWith(_folder + Path.DirectorySeparatorChar) ? file : throw new BusinessLogicException("Wrong file.");
    }

    private static string Key(object[] keyValues) =>
        string.Join("_", keyValues.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));
}
