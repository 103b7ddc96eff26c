// Stand-in for the MonoTorrent package (no registry reachable here serves it): the engine and its
// torrent managers, with the members VelleNix calls. It opens no network connection: no peers,
// trackers or DHT, so a magnet link waits for metadata and rates and transfer counters stay 0.
// What it does for real: each manager's state, bitfield and file priorities, hash-checking the
// files on disk against the piece hashes, resume data in the cache directory, and moving files.
using System.Net;
using System.Security.Cryptography;
using MonoTorrent.Connections;

namespace MonoTorrent.Connections
{
    public enum EncryptionType
    {
        PlainText,
        RC4Header,
        RC4Full,
    }
}

namespace MonoTorrent.Client
{
    public enum TorrentState
    {
        Stopped,
        Paused,
        Starting,
        Downloading,
        Seeding,
        Hashing,
        HashingPaused,
        Stopping,
        Error,
        Metadata,
        FetchingHashes,
    }

    public sealed class EngineSettingsBuilder
    {
        public IList<EncryptionType> AllowedEncryption { get; set; } = [EncryptionType.RC4Full, EncryptionType.RC4Header, EncryptionType.PlainText];
        public bool AllowLocalPeerDiscovery { get; set; } = true;
        public bool AllowPortForwarding { get; set; } = true;
        public string CacheDirectory { get; set; } = "";
        public IPEndPoint? DhtEndPoint { get; set; }
        public int DiskCacheBytes { get; set; }
        public Dictionary<string, IPEndPoint> ListenEndPoints { get; set; } = [];
        public int MaximumConnections { get; set; } = 150;
        public int MaximumHalfOpenConnections { get; set; } = 8;
        public int MaximumDownloadRate { get; set; }
        public int MaximumUploadRate { get; set; }

        public EngineSettings ToSettings() => new((EngineSettingsBuilder)MemberwiseClone());
    }

    /// <summary>Immutable snapshot of a builder.</summary>
    public sealed class EngineSettings(EngineSettingsBuilder values)
    {
        public string CacheDirectory => values.CacheDirectory;
        public int MaximumDownloadRate => values.MaximumDownloadRate;
        public int MaximumUploadRate => values.MaximumUploadRate;
    }

    public sealed class TorrentSettingsBuilder
    {
        public bool AllowDht { get; set; } = true;
        public bool AllowPeerExchange { get; set; } = true;
        public int MaximumDownloadRate { get; set; }
        public int MaximumUploadRate { get; set; }

        public TorrentSettings ToSettings() => new((TorrentSettingsBuilder)MemberwiseClone());
    }

    public sealed class TorrentSettings(TorrentSettingsBuilder values)
    {
        public bool AllowDht => values.AllowDht;
        public bool AllowPeerExchange => values.AllowPeerExchange;
        public int MaximumDownloadRate => values.MaximumDownloadRate;
        public int MaximumUploadRate => values.MaximumUploadRate;
    }

    public sealed class ClientEngine(EngineSettings settings)
    {
        private readonly List<TorrentManager> torrents = [];
        public EngineSettings Settings { get; private set; } = settings;

        public Task<TorrentManager> AddAsync(Torrent torrent, string saveDirectory, TorrentSettings settings)
            => Add(new TorrentManager(torrent, new MagnetLink(torrent.InfoHashes, torrent.Name), saveDirectory, settings, ResumePath(torrent.InfoHashes)));

        public Task<TorrentManager> AddAsync(MagnetLink magnetLink, string saveDirectory, TorrentSettings settings)
            => Add(new TorrentManager(null, magnetLink, saveDirectory, settings, null));

        /// <summary>Where a stopped torrent's checked pieces are kept, so a restart needs no new check.</summary>
        private string? ResumePath(InfoHashes hashes) => Settings.CacheDirectory.Length == 0
            ? null
            : Path.Combine(Settings.CacheDirectory, "fastresume", (hashes.V1 ?? hashes.V2)!.ToHex() + ".fresume");

        private Task<TorrentManager> Add(TorrentManager manager)
        {
            if (torrents.Any(t => t.InfoHashes.Equals(manager.InfoHashes)))
                throw new TorrentException("Этот торрент уже добавлен в движок.");
            torrents.Add(manager);
            return Task.FromResult(manager);
        }

        public async Task RemoveAsync(TorrentManager manager)
        {
            await manager.StopAsync();
            torrents.Remove(manager);
            if (File.Exists(manager.ResumePath)) File.Delete(manager.ResumePath);
        }

        public Task UpdateSettingsAsync(EngineSettings settings)
        {
            Settings = settings;
            return Task.CompletedTask;
        }

        public async Task StopAllAsync()
        {
            foreach (var manager in torrents) await manager.StopAsync();
        }
    }

    public interface ITorrentManagerFile : ITorrentFile
    {
        string FullPath { get; }
        Priority Priority { get; }
        ReadOnlyBitField BitField { get; }
    }

    public static class TorrentFileExtensions
    {
        public static long BytesDownloaded(this ITorrentManagerFile file) => ((TorrentManagerFile)file).Downloaded();
    }

    internal sealed class TorrentManagerFile(TorrentManager manager, TorrentFile file) : ITorrentManagerFile
    {
        public TorrentFile File => file;
        public string Path => file.Path;
        public long Length => file.Length;
        public string FullPath => System.IO.Path.Combine(manager.ContainingDirectory, file.Path);
        public Priority Priority { get; set; } = Priority.Normal;
        public ReadOnlyBitField BitField => manager.Bitfield.Slice(file.StartPieceIndex, file.EndPieceIndex);

        /// <summary>The bytes of this file that lie in pieces which passed the hash check.</summary>
        public long Downloaded()
        {
            var torrent = manager.Torrent!;
            long total = 0;
            for (var piece = file.StartPieceIndex; piece <= file.EndPieceIndex && piece < torrent.PieceCount; piece++)
            {
                if (!manager.Bitfield[piece]) continue;
                var start = (long)piece * torrent.PieceLength;
                total += Math.Max(0, Math.Min(start + torrent.PieceLength, file.Offset + file.Length) - Math.Max(start, file.Offset));
            }
            return total;
        }
    }

    public sealed class TorrentManager
    {
        private readonly List<TorrentManagerFile> files;
        private bool hashChecked;

        internal TorrentManager(Torrent? torrent, MagnetLink magnetLink, string savePath, TorrentSettings settings, string? resumePath)
        {
            ResumePath = resumePath;
            Torrent = torrent;
            MagnetLink = magnetLink;
            SavePath = savePath;
            Settings = settings;
            // For a magnet link this list stays empty here, because metadata never arrives;
            // MonoTorrent fills the files in once it has downloaded the metadata.
            files = torrent?.Files.Select(f => new TorrentManagerFile(this, (TorrentFile)f)).ToList() ?? [];
            Files = [.. files];
            Bitfield = new ReadOnlyBitField(torrent?.PieceCount ?? 0);
            TrackerManager = new TrackerManager(torrent?.AnnounceUrls ?? [magnetLink.AnnounceUrls]);
            if (resumePath is not null && File.Exists(resumePath) && File.ReadAllBytes(resumePath) is var saved && saved.Length == Bitfield.Length)
            {
                for (var piece = 0; piece < saved.Length; piece++) Bitfield.Set(piece, saved[piece] == 1);
                hashChecked = true;
            }
        }

        internal string? ResumePath { get; }

        public Torrent? Torrent { get; }
        public MagnetLink MagnetLink { get; }
        public InfoHashes InfoHashes => MagnetLink.InfoHashes;
        public bool HasMetadata => Torrent is not null;
        public string SavePath { get; private set; }
        /// <summary>A multi-file torrent keeps its files in a folder named after it.</summary>
        internal string ContainingDirectory => Torrent is { Files.Count: > 1 } torrent ? Path.Combine(SavePath, torrent.Name) : SavePath;
        public TorrentSettings Settings { get; private set; }
        public TorrentState State { get; private set; } = TorrentState.Stopped;
        public Error? Error { get; private set; }
        public ReadOnlyBitField Bitfield { get; }
        public IList<ITorrentManagerFile> Files { get; }
        public bool Complete => HasMetadata && Bitfield.AllTrue;
        public double PartialProgress
        {
            get
            {
                var selected = files.Where(f => f.Priority != Priority.DoNotDownload).ToList();
                var size = selected.Sum(f => f.Length);
                return size == 0 ? 0 : 100.0 * selected.Sum(f => f.Downloaded()) / size;
            }
        }
        public ConnectionMonitor Monitor { get; } = new();
        public PeerManager Peers { get; } = new();
        public int OpenConnections => 0;
        public TrackerManager TrackerManager { get; }

        // Without a network no peer ever connects, so these are never raised.
#pragma warning disable CS0067
        public event EventHandler<PeerConnectedEventArgs>? PeerConnected;
        public event EventHandler<PeerDisconnectedEventArgs>? PeerDisconnected;
#pragma warning restore CS0067

        public Task StartAsync()
        {
            if (State is TorrentState.Downloading or TorrentState.Seeding or TorrentState.Metadata or TorrentState.Hashing)
                return Task.CompletedTask;
            if (!HasMetadata)
                State = TorrentState.Metadata;
            // Without resume data the engine first checks what is already on disk, in the
            // background, and starts when the check ends.
            else if (!hashChecked)
                _ = HashCheckAsync(true);
            else
            {
                // Resume data holds only while stopped: after a crash the data is checked again.
                if (File.Exists(ResumePath)) File.Delete(ResumePath);
                Error = null;
                State = files.Where(f => f.Priority != Priority.DoNotDownload).All(f => f.BitField.AllTrue)
                    ? TorrentState.Seeding
                    : TorrentState.Downloading;
            }
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            State = TorrentState.Stopped;
            // The resume file here is one byte per piece, 1 for a piece that passed the check and
            // 0 otherwise, and it is kept only when its length matches the piece count;
            // MonoTorrent writes its fast-resume data in bencoded form.
            if (hashChecked && ResumePath is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ResumePath)!);
                File.WriteAllBytes(ResumePath, Enumerable.Range(0, Bitfield.Length).Select(piece => (byte)(Bitfield[piece] ? 1 : 0)).ToArray());
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// MonoTorrent throws a TorrentException when a hash check is asked for while the manager
        /// is not stopped; this stub starts the check in any state once metadata is present, and it
        /// overwrites the current state with Hashing.
        /// </summary>
        public async Task HashCheckAsync(bool autoStart)
        {
            if (Torrent is not { } torrent) throw new TorrentException("Метаданные ещё не получены.");
            State = TorrentState.Hashing;
            try
            {
                await Task.Run(() =>
                {
                    var buffer = new byte[torrent.PieceLength];
                    for (var piece = 0; piece < torrent.PieceCount; piece++)
                        Bitfield.Set(piece, ReadPiece(torrent, piece, buffer, out var read)
                            && SHA1.HashData(buffer.AsSpan(0, read)).AsSpan().SequenceEqual(torrent.PieceHashes.AsSpan(piece * 20, 20)));
                });
            }
            catch (Exception exception)
            {
                Error = new Error(exception);
                State = TorrentState.Error;
                return;
            }
            hashChecked = true;
            // A stop during the check wins over autoStart.
            if (State != TorrentState.Hashing) return;
            State = TorrentState.Stopped;
            if (autoStart) await StartAsync();
        }

        /// <summary>False when a file the piece lies in is missing or too short.</summary>
        private bool ReadPiece(Torrent torrent, int piece, byte[] buffer, out int read)
        {
            var start = (long)piece * torrent.PieceLength;
            read = (int)Math.Min(torrent.PieceLength, torrent.Size - start);
            foreach (var file in files)
            {
                var from = Math.Max(start, file.File.Offset);
                var to = Math.Min(start + read, file.File.Offset + file.Length);
                if (from >= to) continue;
                if (!File.Exists(file.FullPath)) return false;
                using var stream = File.OpenRead(file.FullPath);
                if (stream.Length < to - file.File.Offset) return false;
                stream.Position = from - file.File.Offset;
                stream.ReadExactly(buffer, (int)(from - start), (int)(to - from));
            }
            return true;
        }

        public Task MoveFilesAsync(string path, bool overwrite)
        {
            var oldFolder = ContainingDirectory;
            var newFolder = Torrent is { Files.Count: > 1 } torrent ? Path.Combine(path, torrent.Name) : path;
            foreach (var file in files)
            {
                var (from, to) = (file.FullPath, Path.Combine(newFolder, file.Path));
                if (!File.Exists(from)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Move(from, to, overwrite);
            }
            SavePath = path;
            // A multi-file torrent's own folder goes along when nothing else is left in it.
            if (Torrent is { Files.Count: > 1 } && oldFolder != newFolder && Directory.Exists(oldFolder)
                && !Directory.EnumerateFiles(oldFolder, "*", SearchOption.AllDirectories).Any())
                Directory.Delete(oldFolder, true);
            return Task.CompletedTask;
        }

        public Task SetFilePriorityAsync(ITorrentManagerFile file, Priority priority)
        {
            ((TorrentManagerFile)file).Priority = priority;
            return Task.CompletedTask;
        }

        public Task UpdateSettingsAsync(TorrentSettings settings)
        {
            Settings = settings;
            return Task.CompletedTask;
        }

        public Task<List<PeerId>> GetPeersAsync() => Task.FromResult(new List<PeerId>());
    }

    public sealed class Error(Exception exception)
    {
        public Exception Exception { get; } = exception;
    }

    public sealed class ConnectionMonitor
    {
        public long DownloadRate => 0;
        public long UploadRate => 0;
        public long DataBytesReceived => 0;
        public long DataBytesSent => 0;
    }

    public sealed class PeerManager
    {
        public int Available => 0;
    }

    public sealed class TrackerManager(IEnumerable<IList<string>> tiers)
    {
        public IList<TrackerTier> Tiers { get; } = tiers
            .Select(tier => new TrackerTier(tier.Select(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null).OfType<Uri>()))
            .Where(tier => tier.Trackers.Count > 0)
            .ToList();

        public Task AddTrackerAsync(Uri uri)
        {
            Tiers.Add(new TrackerTier([uri]));
            return Task.CompletedTask;
        }
    }

    public sealed class TrackerTier(IEnumerable<Uri> uris)
    {
        public IList<Tracker> Trackers { get; } = uris.Select(uri => new Tracker(uri)).ToList();
        public Tracker ActiveTracker => Trackers[0];
    }

    public enum TrackerState
    {
        Unknown,
        Connecting,
        Ok,
        Offline,
        InvalidResponse,
    }

    /// <summary>Never announced: there is no network, so the status stays Unknown.</summary>
    public sealed class Tracker(Uri uri)
    {
        public Uri Uri { get; } = uri;
        public TrackerState Status => TrackerState.Unknown;
        public string? FailureMessage => null;
        public string? WarningMessage => null;
    }

    public enum ClientApp
    {
        Unknown,
    }

    public readonly record struct Software(ClientApp Client);

    public sealed class PeerId(Uri uri, Software clientApp, bool isSeeder, ReadOnlyBitField bitField)
    {
        public Uri Uri { get; } = uri;
        public Software ClientApp { get; } = clientApp;
        public bool IsSeeder { get; } = isSeeder;
        public ReadOnlyBitField BitField { get; } = bitField;
        public ConnectionMonitor Monitor { get; } = new();
    }

    public sealed class PeerConnectedEventArgs(PeerId peer) : EventArgs
    {
        public PeerId Peer { get; } = peer;
    }

    public sealed class PeerDisconnectedEventArgs(PeerId peer) : EventArgs
    {
        public PeerId Peer { get; } = peer;
    }
}
