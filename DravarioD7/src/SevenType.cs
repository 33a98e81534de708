/*
 * The element types a dataset's values can have, numbered by position.
 */
namespace Dravario.D7;

enum SevenType : byte {
   /// <summary>
   /// Headers name these by number, and anything past Double is refused.
   /// </summary>
   Int8, Int16, Int32, Int64, UInt8, UInt16, UInt32, UInt64, Single, Double
}
