// Stand-in for FishSyncClient's file model (not served by any registry): the files a sync brings
// into a folder, each with its size and checksum, read from an HTTP location.
using System.Security.Cryptography;

namespace FishSyncClient
{
    public class PathOptions
    {
    }

    /// <summary>A '/'-separated path relative to the synced folder.</summary>
    public sealed class RootedPath
    {
        private RootedPath(string subPath) => SubPath = subPath;

        public string SubPath { get; }

        public static RootedPath FromSubPath(string subPath, PathOptions options)
            => new(subPath.Replace('\\', '/').TrimStart('/'));

        public string GetFullPath(string root) => Path.GetFullPath(Path.Combine(root, SubPath));
    }
}

namespace FishSyncClient.Files
{
    public abstract class SyncFile(RootedPath path)
    {
        public RootedPath Path { get; } = path;
        public SyncFileMetadata? Metadata { get; set; }

        public abstract Task<Stream> OpenReadStreamAsync(CancellationToken cancellationToken);
    }

    public class ReadableHttpSyncFile(RootedPath path, HttpClient httpClient) : SyncFile(path)
    {
        public DateTimeOffset Uploaded { get; set; }
        public required Uri Location { get; set; }

        public override async Task<Stream> OpenReadStreamAsync(CancellationToken cancellationToken)
        {
            var response = await httpClient.GetAsync(Location, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync(cancellationToken);
        }
    }

    public class SyncFileMetadata
    {
        public long Size { get; set; }
        public SyncFileChecksum? Checksum { get; set; }
    }

    public class SyncFileChecksum(string algorithmName, string checksum)
    {
        public string AlgorithmName { get; } = algorithmName;
        public string Checksum { get; } = checksum;

        /// <summary>Hex of the file's hash in this algorithm; an algorithm it doesn't know throws.</summary>
        public string Compute(Stream stream) => Convert.ToHexString(AlgorithmName.ToLowerInvariant() switch
        {
            "sha1" => SHA1.HashData(stream),
            "sha256" => SHA256.HashData(stream),
            "md5" => MD5.HashData(stream),
            _ => throw new NotSupportedException("지원하지 않는 해시 알고리즘입니다: " + AlgorithmName),
        });
    }
}

namespace FishSyncClient.FileComparers
{
    using FishSyncClient.Files;

    public interface IFileComparer
    {
        bool AreEqual(SyncFile file, string localPath);
    }

    public class LocalFileComparerFactory
    {
        public IFileComparer CreateFullComparer() => new FullComparer();

        /// <summary>Same size and same checksum; a file with no checksum never matches.</summary>
        private sealed class FullComparer : IFileComparer
        {
            public bool AreEqual(SyncFile file, string localPath)
            {
                var info = new FileInfo(localPath);
                if (!info.Exists || file.Metadata?.Checksum is not { } checksum || info.Length != file.Metadata.Size) return false;
                using var stream = info.OpenRead();
                return string.Equals(checksum.Compute(stream), checksum.Checksum, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
