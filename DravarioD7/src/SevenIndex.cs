using System.Buffers;
using System.IO;
using Microsoft.Win32.SafeHandles;
using static Dravario.D7.Seven;

namespace Dravario.D7;

/// Where every decodable page of a file lies and which dataset holds it: the global
/// index when the file has one. Otherwise the strided block indexes, and after the last
/// one trusted, a scan of the entries that follow.
sealed partial class SevenIndex {
   public Dataset[] ById = [];
   public readonly Dictionary<string, string> Attributes = new(StringComparer.Ordinal);
   /// How many bytes a page decodes to.
   public int BytesPerPage = DefaultBytesPerPage;
   /// <summary>
   /// Blocks between block indexes; zero or less means the file has none to walk in recovery.
   /// </summary>
   public int IndexStep;
   public uint VersionPatch;
   /// No valid global index: the pages were found by recovery.
   public bool Recovered;
   /// <summary>
   /// Sorted page starts of every dataset, with the end of the data appended, so each page's
   /// successor is the next element.
   /// </summary>
   private long[] _starts = [];

   public static SevenIndex Open(SafeFileHandle file, long length) {
      SevenIndex index = new();
      EntryCursor cursor = new(file, length);
      index.ReadHeader(cursor);
      if (!index.ReadGlobalIndex(cursor)) {
         index.Recovered = true;
         index.Recover(cursor);
      }
      index.Count(cursor);
      return index;
   }

   /// Where the page after the one starting at offset starts.
   public long NextStart(long offset) => _starts[Array.BinarySearch(_starts, offset) + 1];

   private unsafe void ReadHeader(EntryCursor cursor) {
      if (!cursor.Read(0, out ReadOnlySpan<byte> message, out _))
         throw new InvalidDataException("not a seven file: no header");
      fixed (byte* start = message) {
         if (Payload(start, message.Length, out byte* p, out byte* end) != Kind.Header)
            throw new InvalidDataException("not a seven file: no header");
         ParseHeader(p, end);
      }
   }

   // The datasets come in the order of their ids. Anything else unknown is skipped.
   private unsafe void ParseHeader(byte* p, byte* end) {
      List<Dataset> all = [];
      bool isSeven = false;
      while (p < end) {
         ulong prefix = Varint(ref p, end);
         switch (prefix) {
            case 10:
               isSeven = Str(ref p, end) == HeaderSignature;
               break;
            case 16:
               // The major version is read as a uint, so a value past 32 bits that wraps to 0 or 1
               // is still accepted.
               if ((uint)Varint(ref p, end) > 1) throw new InvalidDataException("seven of a version after 1");
               break;
            case 32:
               VersionPatch = (uint)Varint(ref p, end);
               break;
            case 48:
               // Capped at 2^30 so that block * 16384 in recovery cannot overflow a long.
               IndexStep = (int)Math.Min((uint)Varint(ref p, end), 1u << 30);
               break;
            case 64:
               uint bytes = (uint)Varint(ref p, end);
               if (bytes > 1 << 24) throw new InvalidDataException($"pages of {bytes} bytes");
               // Zero keeps the default of 16384 bytes.
               if (bytes != 0) BytesPerPage = (int)bytes;
               break;
            case 58:
               // A dataset's id is its position among the dataset fields, counted from zero.
               all.Add(ParseDataset(ref p, end, (uint)all.Count));
               break;
            default:
               Skip(ref p, end, prefix);
               break;
         }
      }
      if (!isSeven) throw new InvalidDataException("not a seven file");
      HashSet<string> names = new(StringComparer.Ordinal);
      foreach (Dataset ds in all) {
         if (!names.Add(ds.Name)) throw new InvalidDataException($"two datasets named '{ds.Name}'");
         // A value that did not fit a page would not be a value here: refusing saves
         // the spread from reading, for every value, past a page's end.
         if (BytesPerPage % ds.ElemBytes != 0)
            throw new InvalidDataException($"pages of {BytesPerPage} bytes split values of '{ds.Name}'");
         // For example 16384-byte pages of 8-byte values hold 2048 values each.
         ds.PerPage = BytesPerPage / ds.ElemBytes;
      }
      ById = [.. all];
   }

   private static unsafe Dataset ParseDataset(ref byte* p, byte* end, uint id) {
      byte* message = Len(ref p, end);
      string name = "";
      ulong type = 0;
      List<ulong> dims = [];
      while (p < message) {
         ulong tag = Varint(ref p, message);
         if (tag == 10) name = Str(ref p, message);
         else if (tag == 16) type = Varint(ref p, message);
         else if (tag == 24) dims.Add(Varint(ref p, message));
         else if (tag == 26) {
            byte* packed = Len(ref p, message);
            while (p < packed) dims.Add(Varint(ref p, packed));
         } else Skip(ref p, message, tag);
      }
      // Past the last kind nothing's size is known.
      if (type > (ulong)SevenType.Double) throw new InvalidDataException($"'{name}' of the unknown type {type}");
      if (dims.Count is < 1 or > 3) throw new InvalidDataException($"'{name}' of rank {dims.Count}");
      long[] shape = new long[dims.Count];
      // Starts at 1: the first dimension is left at zero and never checked against int.MaxValue.
      for (int i = 1; i < shape.Length; i++) {
         if (dims[i] > int.MaxValue) throw new InvalidDataException($"'{name}' of dimension {dims[i]}");
         shape[i] = (long)dims[i];
      }
      return new Dataset(name, id, (SevenType)(byte)type, shape);
   }

   /// Look for the epilogue, whose offset the file names in its last block. False if
   /// there is none, or it does not check out, or a page it points at is gone.
   private unsafe bool ReadGlobalIndex(EntryCursor cursor) {
      long length = cursor.Length;
      try {
         // The last block start at or below the length; a file of 40000 bytes is looked at from
         // 32768.
         long last = length / Block * Block;
         if (!cursor.Read(last, out ReadOnlySpan<byte> message, out _))
            return false;
         long offset;
         fixed (byte* start = message) {
            if (Payload(start, message.Length, out byte* p, out byte* end) != Kind.Epilogue)
               return false;
            offset = ParseEpilogue(p, end);
         }
         // Zero is refused too, since the header entry sits there.
         if (offset <= 0 || offset >= length) return false;

         List<(uint Dataset, long Offset)> found = [];
         Dictionary<string, string> attributes = new(StringComparer.Ordinal);
         bool hadMarker = false;
         for (long at = offset; ; ) {
            if (!cursor.Read(at, out message, out long next)) return false;
            fixed (byte* start = message) {
               Kind kind = Payload(start, message.Length, out byte* q, out byte* entryEnd);
               if (kind == Kind.Epilogue) break;
               if (kind != Kind.Index) return false;
               hadMarker |= ParseIndex(q, entryEnd, found, attributes);
            }
            at = next;
         }
         // Index entries without the global index's mark are strided ones, so this is no
         // epilogue's index.
         if (!hadMarker) return false;

         Check(found, length);
         List<long>[] pages = Group(found);
         // Each dataset's last page has to be a data entry of that dataset that begins
         // where the index says.
         if (!LastPagesBegin(cursor, pages)) return false;
         Commit(pages, attributes, offset);
         return true;
      } catch (InvalidDataException) {
         return false;
      }
   }

   private static bool LastPagesBegin(EntryCursor cursor, List<long>[] pages) {
      for (int i = 0; i < pages.Length; i++) {
         if (pages[i].Count == 0) continue;
         long at = pages[i][^1];
         if (!TryEntry(cursor, at, out Kind kind, out ReadOnlySpan<byte> message, out _) ||
             cursor.Begin > at + 1 || kind != Kind.Data || !TryDataId(message, out uint id) ||
             id != i)
            return false;
      }
      return true;
   }

   private static unsafe long ParseEpilogue(byte* p, byte* end) {
      long offset = 0;
      bool hasLabel = false;
      while (p < end) {
         ulong prefix = Varint(ref p, end);
         if (prefix == 8) offset = (long)Math.Min(Varint(ref p, end), long.MaxValue);
         else if (prefix == 18) hasLabel = Str(ref p, end) == EpilogueSignature;
         else Skip(ref p, end, prefix);
      }
      return hasLabel ? offset : -1;
   }

   /// Walks the strided block indexes while they make sense, then reads entry by entry
   /// from behind the last one until the entries stop making sense: what a cut file or a
   /// damaged block leaves.
   private void Recover(EntryCursor cursor) {
      long length = cursor.Length;
      List<long>[] pages = new List<long>[ById.Length];
      for (int i = 0; i < pages.Length; i++) pages[i] = [];
      long[] last = new long[ById.Length];  // The last page each dataset's indexes gave.
      Array.Fill(last, -1L);
      Dictionary<string, string> attributes = new(StringComparer.Ordinal);
      List<(uint Dataset, long Offset)> found = [];
      Dictionary<string, string> indexAttributes = [];
      long streamEnd = 0;
      // Only whole blocks count; a partly written last block is left to the entry scan.
      long indexed = IndexStep > 0 ? length / Block : 0;
      for (long block = IndexStep; block < indexed; block += IndexStep) {
         // An index entry may have started in the block before and spilled over, so the block
         // after the stride is tried too.
         if (!TryEntry(cursor, block * Block, out Kind kind, out ReadOnlySpan<byte> message, out long after) ||
             (kind != Kind.Index &&
              (!TryEntry(cursor, (block + 1) * Block, out kind, out message, out after) ||
               kind != Kind.Index)))
            break;
         found.Clear();
         indexAttributes.Clear();
         // Any error stops the walk: the pages already taken stay, and the scan goes on from the
         // last trusted index.
         if (!TryParseIndex(message, found, indexAttributes)) break;
         try { Check(found, length); } catch (InvalidDataException) { break; }
         if (!Ascends(found, last)) break;
         foreach ((uint id, long offset) in found) {
            pages[id].Add(offset);
            last[id] = offset;
         }
         foreach ((string name, string value) in indexAttributes) attributes[name] = value;
         streamEnd = after;
      }
      // Only data entries move the end, so trailing index entries or a damaged tail stay outside
      // the last page.
      long beginning = streamEnd;
      for (long at = streamEnd; TryEntry(cursor, at, out Kind kind, out ReadOnlySpan<byte> message,
                                        out long afterIt); at = afterIt) {
         if (kind == Kind.Data) {
            // An id past the listed datasets means the entries stopped making sense.
            if (!TryDataId(message, out uint id) || id >= ById.Length) break;
            pages[id].Add(at);
            beginning = afterIt;
         } else if (kind == Kind.Index) {
            found.Clear();
            // Index entries met in the scan are parsed only to check they decode; their pages are
            // already found by the scan itself.
            if (!TryParseIndex(message, found, indexAttributes)) break;
         }
      }
      Commit(pages, attributes, beginning);
   }

   private static bool Ascends(List<(uint Dataset, long Offset)> found, long[] last) {
      // Each dataset's pages have to climb past the last ones already taken.
      if (found.Count == 0) return false;
      // Works on a copy so a rejected index leaves last as it was.
      long[] next = (long[])last.Clone();
      foreach ((uint id, long offset) in found) {
         // Also rejects one dataset's page named twice within the same index.
         if (offset <= next[id]) return false;
         next[id] = offset;
      }
      return true;
   }

   private static unsafe bool TryEntry(EntryCursor cursor, long offset, out Kind kind,
                                       out ReadOnlySpan<byte> message, out long next) {
      kind = Kind.None;
      message = default;
      next = offset;
      try {
         if (!cursor.Read(offset, out ReadOnlySpan<byte> entry, out next) || entry.IsEmpty) return false;
         fixed (byte* start = entry) {
            kind = Payload(start, entry.Length, out byte* p, out byte* end);
            // An entry of unknown kind comes back with an empty message but still counts as read,
            // so the scan steps over it.
            if (kind != Kind.None) message = entry.Slice((int)(p - start), (int)(end - p));
         }
         return true;
      } catch (InvalidDataException) {
         return false;
      }
   }

   private static unsafe bool TryDataId(ReadOnlySpan<byte> message, out uint id) {
      id = 0;
      try {
         fixed (byte* p = message) id = DataView.Message(p, p + message.Length).Id;
         return true;
      } catch (InvalidDataException) {
         return false;
      }
   }

   /// Reads an index entry's pages into found and its attributes into attributes; true if
   /// it carries the mark of the global index.
   internal static unsafe bool ParseIndex(byte* p, byte* end, List<(uint Dataset, long Offset)> found,
                                          Dictionary<string, string> attributes) {
      bool isGlobal = false;
      while (p < end) {
         ulong prefix = Varint(ref p, end);
         if (prefix == 10) {
            byte* link = Len(ref p, end);
            uint d = 0;
            ulong off = 0;
            while (p < link) {
               ulong tag = Varint(ref p, link);
               if (tag == 8) d = (uint)Varint(ref p, link);
               else if (tag == 16) off = Varint(ref p, link);
               else Skip(ref p, link, tag);
            }
            // Offsets past long.MaxValue are clamped so the bounds check later refuses them rather
            // than seeing a negative.
            found.Add((d, (long)Math.Min(off, long.MaxValue)));
         } else if (prefix == 18) {
            byte* attr = Len(ref p, end);
            string name = "", value = "";
            while (p < attr) {
               ulong tag = Varint(ref p, attr);
               if (tag == 10) name = Str(ref p, attr);
               else if (tag == 18) value = Str(ref p, attr);
               else Skip(ref p, attr, tag);
            }
            // This attribute marks the global index and is kept out of the file's attributes.
            if (name == GlobalIndexAttribute) isGlobal = true;
            else attributes[name] = value;
         } else Skip(ref p, end, prefix);
      }
      return isGlobal;
   }

   // Every page named has to be of a listed dataset and lie inside the file.
   private void Check(List<(uint Dataset, long Offset)> found, long length) {
      foreach ((uint id, long offset) in found) {
         if (id >= ById.Length) throw new InvalidDataException($"a page of dataset {id}, unlisted");
         if (offset >= length) throw new InvalidDataException($"a page at {offset}, past the end");
      }
   }

   private List<long>[] Group(List<(uint Dataset, long Offset)> found) {
      List<long>[] pages = new List<long>[ById.Length];
      for (int i = 0; i < pages.Length; i++) pages[i] = [];
      foreach ((uint id, long offset) in found) pages[id].Add(offset);
      return pages;
   }

   private void Commit(List<long>[] pages, Dictionary<string, string> attributes, long end) {
      List<long> starts = [];
      foreach (List<long> list in pages) starts.AddRange(list);
      starts.Sort();
      for (int i = 1; i < starts.Count; i++)
         if (starts[i] == starts[i - 1]) throw new InvalidDataException($"two pages at {starts[i]}");
      // end closes the last page, so no page may start at or past it.
      if (starts.Count > 0 && starts[^1] >= end) throw new InvalidDataException($"a page at {starts[^1]}, past the data");
      // The data's end closes the last page, so NextStart works for every page.
      starts.Add(end);
      for (int i = 0; i < pages.Length; i++) ById[i].Pages = [.. pages[i]];
      foreach ((string name, string value) in attributes) Attributes[name] = value;
      _starts = [.. starts];
   }

   /// Counts each dataset's values: full pages before the last, plus what the last one
   /// decodes to.
   private unsafe void Count(EntryCursor cursor) {
      // The decoded values go here only to be counted; one page's worth at most.
      byte[] scratch = new byte[BytesPerPage];
      foreach (Dataset ds in ById) {
         if (ds.Pages.Length == 0) continue;
         if (!cursor.Read(ds.Pages[^1], out ReadOnlySpan<byte> message, out _))
            throw new InvalidDataException("the last page of " + ds.Name + " is cut");
         fixed (byte* p = message)
         fixed (byte* scratchBytes = scratch) {
            int last = Decode.Page(ds, p, message.Length, scratchBytes, ds.PerPage);
            // For example 3 pages of 2048 values and a last that decodes to 100 give 4196.
            ds.Elems = (long)(ds.Pages.Length - 1) * ds.PerPage + last;
         }
      }
   }
}
