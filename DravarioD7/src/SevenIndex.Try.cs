namespace Dravario.D7;

sealed partial class SevenIndex {
   /// ParseIndex on a whole message; false, with nothing to trust, if the entry does not decode.
   private static unsafe bool TryParseIndex(ReadOnlySpan<byte> message, List<(uint Dataset, long Offset)> found,
                                            Dictionary<string, string> attributes) {
      try {
         fixed (byte* p = message) ParseIndex(p, p + message.Length, found, attributes);
         return true;
      } catch (InvalidDataException) {
         return false;
      }
   }
}
