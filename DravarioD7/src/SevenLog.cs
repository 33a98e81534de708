using System.Buffers;
using System.IO;
using System.Runtime.ExceptionServices;
using Microsoft.Win32.SafeHandles;

namespace Dravario.D7;

/// A file's output: bytes collect in one buffer, whose full ones are handed to a
/// task that writes them by offset while the file keeps collecting, so a write never
/// waits for the disk and the disk never waits for a write. Handed in order, each at
/// the offset after the last one: the buffers are the blocks' bytes in sequence.
sealed class SevenLog : IDisposable {
   const int BufferBytes = 1 << 22;

   readonly SafeFileHandle _file;
   /// <summary>
   /// The buffer being filled; _spare is the other, the one handed to the last write.
   /// </summary>
   byte[] _fill = ArrayPool<byte>.Shared.Rent(BufferBytes);
   byte[]? _spare;
   Task _pending = Task.CompletedTask;
   int _filled;
   long _handed;
   long _size;
   /// <summary>
   /// Always below 16384, since every update is masked by 16384 - 1.
   /// </summary>
   int _inBlock;  // Where the next entry starts, within its block.
   ExceptionDispatchInfo? _failure;
   /// Called with a write's offset before that write reaches the file.
   internal Action<long>? BeforeWrite;

   public SevenLog(SafeFileHandle file) => _file = file;

   /// How many bytes have been appended so far.
   public long Size => _size;

   /// Whether a write has failed.
   public bool Failed => _failure is not null || _pending.IsFaulted;

   /// Writes one entry, split at block ends, each piece behind a two-byte prologue that
   /// carries its size and whether it begins or ends the entry.
   public void Append(ReadOnlySpan<byte> entry) {
      Span<byte> prologue = stackalloc byte[2];
      bool first = true;
      do {
         int room = Seven.Block - _inBlock;
         // At most one byte is left; it is zeroed and the entry starts the next block.
         if (room < sizeof(ushort)) {  // The trailer does not fit a prologue either.
            prologue.Clear();
            Put(prologue[..room]);
            _inBlock = 0;
         }
         // A piece's size stays below 16384, so it fits the prologue's low 14 bits next to the two
         // flags.
         int size = Math.Min(entry.Length, Seven.Block - _inBlock - sizeof(ushort));
         bool last = size == entry.Length;
         int flags = size | (first ? Seven.FragmentBegin : 0) | (last ? Seven.FragmentEnd : 0);
         prologue[0] = (byte)flags;
         prologue[1] = (byte)(flags >> 8);
         Put(prologue);
         Put(entry[..size]);
         entry = entry[size..];
         // For example 16380 + 2 + 2 wraps to 0: the piece filled its block.
         _inBlock = (_inBlock + sizeof(ushort) + size) & Seven.BlockMask;
         first = false;
      } while (!entry.IsEmpty);
   }

   /// Fills the current block with zeros up to its end.
   public void PadToBlock() {
      Span<byte> zeros = stackalloc byte[256];
      zeros.Clear();
      while (_inBlock != 0) {
         int run = Math.Min(zeros.Length, Seven.Block - _inBlock);
         Put(zeros[..run]);
         _inBlock = (_inBlock + run) & Seven.BlockMask;
      }
   }

   /// Writes out what remains and waits for every write: the file is whole when this
   /// returns, and a write's own failure reaches the caller here.
   public void Finish() {
      Wait();
      try {
         // The last partial buffer is written on the calling thread; a failure is remembered so
         // later calls throw it too.
         if (_filled > 0) Write(_fill, _filled, _handed);
      } catch (Exception ex) {
         _failure = ExceptionDispatchInfo.Capture(ex);
         throw;
      }
      _handed += _filled;
      _filled = 0;
   }

   /// Rethrows the failure of a write, if one has failed.
   public void ThrowIfFailed() {
      // Wait captures the faulted task's exception into _failure, which the next line throws.
      if (_failure is null && _pending.IsFaulted) Wait();
      _failure?.Throw();
   }

   /// Waits for the queued write, gives back the buffers and closes the file.
   public void Dispose() {
      try {
         // Waits first so no write is still using a buffer when it goes back to the pool.
         _pending.Wait();
      } catch {
         // A broken write is reported by Wait; this path is for one nobody is
         // waiting for.
      }
      ArrayPool<byte>.Shared.Return(_fill);
      if (_spare is not null) ArrayPool<byte>.Shared.Return(_spare);
      _file.Dispose();
   }

   private void Put(ReadOnlySpan<byte> bytes) {
      while (!bytes.IsEmpty) {
         int run = Math.Min(bytes.Length, _fill.Length - _filled);
         bytes[..run].CopyTo(_fill.AsSpan(_filled));
         _filled += run;
         _size += run;
         bytes = bytes[run..];
         if (_filled == _fill.Length) HandOff();
      }
   }

   // One write at a time, so the buffers come back to the other hand one way or another:
   // waiting here is what makes their reuse safe.
   void HandOff() {
      // Waiting before the swap is what keeps _spare from being filled while it is still being
      // written.
      Wait();
      byte[] full = _fill;
      int length = _filled;
      long at = _handed;
      // Offsets are given out when a buffer is handed, so the buffers land back to back in the
      // order they were filled.
      _handed += length;
      _fill = _spare ?? ArrayPool<byte>.Shared.Rent(BufferBytes);
      _spare = full;
      _filled = 0;
      _pending = Task.Run(() => Write(full, length, at));
   }

   void Write(byte[] buffer, int length, long at) {
      // Runs on the writing task for handed buffers, so it must not assume the caller's thread.
      BeforeWrite?.Invoke(at);
      RandomAccess.Write(_file, buffer.AsSpan(0, length), at);
   }

   void Wait() {
      _failure?.Throw();
      try {
         _pending.GetAwaiter().GetResult();
      } catch (Exception ex) {
         _failure = ExceptionDispatchInfo.Capture(ex);
         throw;
      }
   }
}
