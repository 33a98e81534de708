using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using Dravario.D7;
using Dravario.Forky;
using Dravario.Runtime.Geometry;

namespace Dravario.One.Flim;


/// <summary>An open FLIM recording: its photon columns, its millisecond marks and the
/// tags it was written with</summary>
public sealed class Recording {
    /// <summary>
    /// Dataset paths inside the file; a TDC file carries /start/time and /stop/time in place of
    /// /photons/dt.
    /// </summary>
    const string X = "/photons/x", Y = "/photons/y", Dt = "/photons/dt",
                 Start = "/start/time", Stop = "/stop/time", Ms = "/photons/ms";
    /// <summary>
    /// Photons a Differences pass reads at a time, so each worker holds two buffers of 2 MiB each
    /// rather than the whole range.
    /// </summary>
    const int Chunk = 262144;
    readonly D7FileReader _reader;


    /// <summary>
    /// The reader is owned once construction succeeds; Open disposes it if this throws.
    /// </summary>
    Recording(string path, D7FileReader reader) {
        Path = path;
        _reader = reader;
        long xLength = Column<ushort>(X) ?? throw No("/photons/x of 16 bits");
        long yLength = Column<ushort>(Y) ?? throw No("/photons/y of 16 bits");
        // A start or stop column that is absent, of another type or empty counts as 0, and then
        // the file is read as a TAC file.
        long start = Column<ulong>(Start) ?? 0, stop = Column<ulong>(Stop) ?? 0;
        // Tdc is assigned here, and the test needs both stamp columns to be non-empty.
        if (Tdc = start > 0 && stop > 0) {
            // TDC differences are raw picoseconds, each cut to 16 bits, so 65535 values.
            ChannelPicoseconds = 1;
            Channels = 65535;
            // The count is the shortest of the columns, so no read runs past any of them.
            PhotonCount = Math.Min(Math.Min(xLength, yLength), Math.Min(start, stop));
        }
        else {
            long dtLength = Column<ushort>(Dt) ?? throw No("/photons/dt of 16 bits, nor a TDC's /start/time and /stop/time");
            // A missing, unparsable, zero or negative channel width rejects the file rather than
            // scaling every lifetime wrongly.
            ChannelPicoseconds = Number("/photons/TacChannel") is double channel && channel > 0
                ? channel : throw No("/photons/TacChannel, picoseconds a channel");
            // TacBits defaults to 16 when absent, giving 65536 channels; 12 bits would give 4096.
            Channels = 1 << Bits("/photons/TacBits", 16);
            PhotonCount = Math.Min(Math.Min(xLength, yLength), dtLength);
        }
        // PositionBits defaults to 12, which is a 4096 by 4096 frame.
        Positions = 1 << Bits("/photons/PositionBits", 12);
        Milliseconds = Column<ulong>(Ms) ?? 0;
        // A missing or malformed FileGuid leaves the recording without an identity, and Checked
        // then matches it only to a reference with no UUID.
        FileGuid = Guid.TryParse(reader.Attributes.GetValueOrDefault("FileGuid"), out Guid guid) ? guid : null;
        // The tags are sorted ordinally so they list the same way under any culture.
        Attributes = reader.Attributes.ToImmutableSortedDictionary(StringComparer.Ordinal);
    }


    /// <summary>the file's full path</summary>
    public string Path { get; }

    /// <summary>photons in the file</summary>
    public long PhotonCount { get; }

    /// <summary>ms of recording in the file</summary>
    public long Milliseconds { get; }

    /// <summary>whether the differences are computed from a TDC's start and stop times
    /// rather than read from /photons/dt</summary>
    public bool Tdc { get; }

    /// <summary>how many picoseconds one unit of the difference is</summary>
    public double ChannelPicoseconds { get; }

    /// <summary>how many values the difference takes</summary>
    public int Channels { get; }

    /// <summary>positions along each axis of the frame</summary>
    public int Positions { get; }

    /// <summary>the recording's own identity, if the file carries one</summary>
    public Guid? FileGuid { get; }

    /// <summary>the file's tags, as they are written</summary>
    public ImmutableSortedDictionary<string, string> Attributes { get; }

    /// <summary>the serial number of the system the file was recorded with, if it
    /// carries one</summary>
    public string? Serial => Attributes.GetValueOrDefault("SystemSerialNumber")?.Length > 0
        ? Attributes["SystemSerialNumber"]
        : Attributes.GetValueOrDefault("SystemSerial")?.Length > 0 ? Attributes["SystemSerial"] : null;


    /// <summary>which file the recording is, to open it again by</summary>
    public RecordingReference Reference => new(Path, null, FileGuid);


    /// <summary>the file's millisecond marks, each capped at the photon count</summary>
    public ulong[] ReadMilliseconds() {
        // A mark can point past the shortest column, so each is capped below to keep it a valid
        // photon index.
        ulong[] result = new ulong[Milliseconds];
        if (result.Length > 0)
            _reader.Read([D7Column.Of(Ms, result)], 0, result.Length, null);
        for (int index = 0; index < result.Length; index++)
            result[index] = Math.Min(result[index], (ulong)PhotonCount);
        return result;
    }


    /// <summary>
    /// Path is made full so RecordingFile can compare paths from different working folders.
    /// </summary>
    internal static Recording Open(string path) {
        D7FileReader reader = new(path);
        try { return new(System.IO.Path.GetFullPath(path), reader); }
        catch { reader.Dispose(); throw; }
    }

    internal void Close() => _reader.Dispose();


    /// <summary>the photons from <paramref name="from"/> on; a TDC file's differences are
    /// computed from its start and stop times in units of <paramref name="tdcChannel"/></summary>
    public Photons Read(long from, int count, ParallelOptions? options = null, int tdcChannel = 1) {
        // tdcChannel divides start minus stop, so 0 must be refused; on a TAC file it is ignored.
        ArgumentOutOfRangeException.ThrowIfLessThan(tdcChannel, 1);
        ushort[] x = new ushort[count], y = new ushort[count], result = new ushort[count];
        if (Tdc) {
            _reader.Read([D7Column.Of(X, x), D7Column.Of(Y, y)], from, count, options);
            // The TDC photons carry tdcChannel picoseconds a channel, not ChannelPicoseconds.
            Differences(from, result, (uint)tdcChannel, options);
            return new Photons(this, from, x, y, result, tdcChannel);
        }
        _reader.Read([D7Column.Of(X, x), D7Column.Of(Y, y), D7Column.Of(Dt, result)], from, count, options);
        return new Photons(this, from, x, y, result, ChannelPicoseconds);
    }


    /// <summary>a range of the photons' differences, computed from a TDC's start and stop
    /// times or read from the file</summary>
    public ushort[] ReadTimes(long from, int count, ParallelOptions? options = null, int tdcChannel = 1) {
        ArgumentOutOfRangeException.ThrowIfLessThan(tdcChannel, 1);
        ushort[] result = new ushort[count];
        if (Tdc)
            Differences(from, result, (uint)tdcChannel, options);
        else
            _reader.Read([D7Column.Of(Dt, result)], from, count, options);
        return result;
    }


    // start minus stop in units of channel, chunk by chunk; a stop after its start, or a
    // difference too large for 16 bits, reads as 65535
    void Differences(long from, ushort[] dt, ulong channel, ParallelOptions? options) {
        // Ceiling division, so 262145 photons make 2 chunks, the last holding 1.
        int chunks = (dt.Length + Chunk - 1) / Chunk;
        if (options == null) {
            // Without options the chunks run in order and share one pair of buffers.
            ulong[] start = new ulong[Chunk], stop = new ulong[Chunk];
            for (var chunk = 0; chunk < chunks; chunk++)
                Difference(chunk, start, stop);
            return;
        }
        // Each worker gets its own start and stop buffers, and every chunk writes a disjoint slice
        // of dt, so no lock is needed.
        _ = Parallel.For(0, chunks, options,
            () => (start: new ulong[Chunk], stop: new ulong[Chunk]),
            (chunk, _, own) => {
                Difference(chunk, own.start, own.stop);
                return own;
            }, _ => { });


        // one chunk's differences
        void Difference(int chunk, ulong[] start, ulong[] stop) {
            int offset = chunk * Chunk;
            int count = Math.Min(Chunk, dt.Length - offset);
            _reader.Read([D7Column.Of(Start, start), D7Column.Of(Stop, stop)], from + offset, count, null);
            for (var index = 0; index < count; index++) {
                // This subtraction wraps when stop is after start, but the test below maps that
                // case to 65535.
                ulong since = (start[index] - stop[index]) / channel;
                // For example, start 5000, stop 1000 and channel 16 give 250; a gap of 1048560 or
                // more clamps to 65535.
                dt[offset + index] = stop[index] <= start[index] && since < ushort.MaxValue ? (ushort)since : ushort.MaxValue;
            }
        }
    }


    /// <summary>
    /// The column's length, only if it exists, is one-dimensional and has exactly type T; otherwise
    /// null.
    /// </summary>
    long? Column<T>(string name) {
        if (_reader.Datasets.TryGetValue(name, out D7DatasetInfo? info) && info.Type == typeof(T) && info.Rank == 1)
            return info.Items;
        return null;
    }


    /// <summary>
    /// The invariant culture keeps "12.5" from being read as 125 where a comma is the decimal
    /// point.
    /// </summary>
    double? Number(string attribute) =>
        _reader.Attributes.TryGetValue(attribute, out string? text)
        && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value : null;


    /// <summary>
    /// An absent tag gives the default, but a present one that is fractional or outside 1 to 16
    /// rejects the file.
    /// </summary>
    int Bits(string attribute, int otherwise) =>
        Number(attribute) is not double bits ? otherwise
        : bits >= 1 && bits <= 16 && bits == Math.Floor(bits) ? (int)bits
        : throw No(attribute + " from 1 to 16");


    static InvalidDataException No(string what) => new("no FLIM recording: no " + what);
}
