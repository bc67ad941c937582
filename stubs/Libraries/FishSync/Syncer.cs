// Stand-in for FishSyncClient's syncer and progress types (not served by any registry): brings a
// folder in line with a file list, downloading what differs, several files at once.
using System.Collections.Concurrent;
using FishSyncClient.FileComparers;
using FishSyncClient.Files;
using FishSyncClient.Progress;
using Microsoft.Extensions.FileSystemGlobbing;

namespace FishSyncClient.Progress
{
    /// <summary>Reported as increments: a file first adds its total, then each chunk adds its bytes.</summary>
    public readonly record struct ByteProgress(long TotalBytes, long ProgressedBytes)
    {
        public double GetRatio() => TotalBytes <= 0 ? 0 : (double)ProgressedBytes / TotalBytes;
    }

    public readonly record struct SyncFileByteProgress(SyncFile File, ByteProgress Progress);

    public class ConcurrentByteProgressAggregator
    {
        private long _total;
        private long _progressed;

        public void Report(ByteProgress progress)
        {
            Interlocked.Add(ref _total, progress.TotalBytes);
            Interlocked.Add(ref _progressed, progress.ProgressedBytes);
        }

        public ByteProgress AggregateProgress() => new(Interlocked.Read(ref _total), Interlocked.Read(ref _progressed));
    }
}

namespace FishSyncClient.Syncer
{
    public class SyncerOptions
    {
        /// <summary>Glob patterns relative to the folder; a matching path is neither written nor deleted.</summary>
        public IReadOnlyList<string> Excludes { get; set; } = [];
        public CancellationToken CancellationToken { get; set; }
        public IProgress<SyncFileByteProgress>? ByteProgress { get; set; }
    }

    public record SyncResult(IReadOnlyList<RootedPath> DeletedFiles);

    public class ParallelSyncFilePairSyncer
    {
        private const int MaxParallelism = 4;

        public Task SyncFilePairs(IEnumerable<(SyncFile Source, string Target)> pairs, SyncerOptions options)
            => Parallel.ForEachAsync(pairs,
                new ParallelOptions { MaxDegreeOfParallelism = MaxParallelism, CancellationToken = options.CancellationToken },
                async (pair, ct) =>
                {
                    options.ByteProgress?.Report(new SyncFileByteProgress(pair.Source, new ByteProgress(pair.Source.Metadata?.Size ?? 0, 0)));
                    Directory.CreateDirectory(Path.GetDirectoryName(pair.Target)!);
                    await using var source = await pair.Source.OpenReadStreamAsync(ct);
                    await using var target = File.Create(pair.Target);
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), ct);
                        options.ByteProgress?.Report(new SyncFileByteProgress(pair.Source, new ByteProgress(0, read)));
                    }
                });
    }

    public class LocalSyncer(string root, PathOptions pathOptions, ParallelSyncFilePairSyncer pairSyncer)
    {
        private readonly string _root = Path.GetFullPath(root);

        /// <summary>
        /// Downloads every listed file whose local copy differs, and lists the local files that no
        /// entry names (DeletedFiles) without deleting them.
        /// </summary>
        public async Task<SyncResult> CompareAndSyncFiles(IEnumerable<SyncFile> files, IFileComparer comparer, SyncerOptions options)
        {
            var excludes = new Matcher(StringComparison.OrdinalIgnoreCase);
            excludes.AddIncludePatterns(options.Excludes);
            bool Excluded(string subPath) => options.Excludes.Count > 0 && excludes.Match(subPath).HasMatches;

            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pairs = new List<(SyncFile Source, string Target)>();
            foreach (var file in files)
            {
                listed.Add(file.Path.SubPath);
                if (Excluded(file.Path.SubPath)) continue;
                var target = file.Path.GetFullPath(_root);
                if (!comparer.AreEqual(file, target)) pairs.Add((file, target));
            }

            await pairSyncer.SyncFilePairs(pairs, options);

            var deleted = Directory.Exists(_root)
                ? Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(_root, f).Replace('\\', '/'))
                    .Where(sub => !listed.Contains(sub) && !Excluded(sub))
                    .Select(sub => RootedPath.FromSubPath(sub, pathOptions))
                    .ToList()
                : [];
            return new SyncResult(deleted);
        }

        public void DeleteLocalFiles(IEnumerable<RootedPath> files)
        {
            foreach (var file in files) File.Delete(file.GetFullPath(_root));
        }
    }
}
