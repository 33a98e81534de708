/*
 * Defines three protocol buffer request messages, each a flat record of a string Id plus index or
 * millisecond numbers, that are serialized to and parsed from the protobuf wire format through the
 * Google.Protobuf runtime. Every class follows one pattern: a static parser creates empty
 * instances that InternalMergeFrom fills tag by tag, while CalculateSize and InternalWriteTo walk
 * the same fields in the same order. Equals, GetHashCode and Clone cover that same field set plus
 * any unrecognised fields kept from parsing. Fields left at their default of empty or zero are
 * never written, so a default message serializes to zero bytes and a receiver cannot tell zero
 * from absent.
 */
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Dravario.One.Kernel;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Linq;

namespace Dravario.Proto.OneV1 {

  /// <summary>
  /// Carries an Id string, an int Index and a long AtMs; ToString, which the debugger display also
  /// uses, renders the message as diagnostic JSON.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class CutFrameRequest: IRequest, IMessage<CutFrameRequest>, IMessage, System.IEquatable<CutFrameRequest>, IDeepCloneable<CutFrameRequest>, IBufferMessage {

    /// <summary>
    /// Shared by every parse of this type; its factory returns a fresh empty instance each time, so
    /// parsing never changes an existing message.
    /// </summary>
    private static readonly MessageParser<CutFrameRequest> _parser = new MessageParser<CutFrameRequest>(() => new CutFrameRequest());
    /// <summary>
    /// Holds fields whose tags this class does not recognise; it stays null until one is read or
    /// merged, and each use below checks for null first.
    /// </summary>
    private UnknownFieldSet _unknownFields;

    /// <summary>
    /// Each wire tag below is the field number shifted left by three, combined with the wire type:
    /// field 1 as length-delimited (2) gives 10, field 2 as varint (0) gives 16, and field 3 as
    /// varint gives 24.
    /// </summary>
    public const int IdFieldNumber = 1;
    public const int IndexFieldNumber = 2;
    public const int AtMsFieldNumber = 3;

    /// <summary>
    /// Starts empty rather than null because the setter rejects null, and the size, hash and write
    /// code read Id.Length without a null check.
    /// </summary>
    private string id_ = "";
    private int index_;
    private long atMs_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<CutFrameRequest> Parser { get { return _parser; } }

    /// <summary>
    /// Index 53 is this message's position in the file descriptor's message list, so it must stay
    /// in step with that descriptor or reflection and JSON output would describe another type.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor { get { return OneV1Reflection.Descriptor.MessageTypes[53]; } }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public CutFrameRequest() { }

    /// <summary>
    /// Sharing the string reference is enough because .NET strings cannot change; the unknown
    /// fields go through UnknownFieldSet.Clone instead of being assigned directly.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public CutFrameRequest(CutFrameRequest other) : this() {
      id_ = other.id_;
      index_ = other.index_;
      atMs_ = other.atMs_;
      _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public CutFrameRequest Clone() { return new CutFrameRequest(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Id {
      get { return id_; }
      // A null value throws ArgumentNullException through CheckNotNull; an empty string is
      // accepted but then counts as unset and is not written.
      set { id_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int Index {
      get { return index_; }
      // Any value is stored; zero is dropped on write, and a negative value takes ten bytes on the
      // wire because int32 varints are sign-extended to 64 bits.
      set { index_ = value; }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public long AtMs {
      get { return atMs_; }
      // Negative values such as -1 are kept as given but also take ten bytes as an int64 varint.
      set { atMs_ = value; }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) { return Equals(other as CutFrameRequest); }

    /// <summary>
    /// String fields are compared with ordinal equality, and the unknown-field sets must match too,
    /// so two messages that differ only in unrecognised data are not equal.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(CutFrameRequest other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Id != other.Id) return false;
      if (Index != other.Index) return false;
      if (AtMs != other.AtMs) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts from 1 and XORs in only the non-default fields; because a field left at its default
      // adds nothing, equal messages always produce equal hashes.
      int hash = 1;
      if (Id.Length != 0) hash ^= Id.GetHashCode();
      if (Index != 0) hash ^= Index.GetHashCode();
      if (AtMs != 0L) hash ^= AtMs.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() { return JsonFormatter.ToDiagnosticString(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) { output.WriteRawMessage(this); }

    /// <summary>
    /// Fields go out in ascending field number, each as its tag byte followed by the value, and
    /// unknown fields are appended last so that data this class could not interpret survives a
    /// parse-and-write round trip. With Id "ab" and Index 5 the bytes are 10, 2, 'a', 'b', 16, 5.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      if (Id.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Id);
      }
      if (Index != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(Index);
      }
      if (AtMs != 0L) {
        output.WriteRawTag(24);
        output.WriteInt64(AtMs);
      }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Id.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Id);
      if (Index != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Index);
      if (AtMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(AtMs);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CutFrameRequest other) {
      if (other == null) return;
      if (other.Id.Length != 0) Id = other.Id;
      if (other.Index != 0) Index = other.Index;
      if (other.AtMs != 0L) AtMs = other.AtMs;
      _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) { input.ReadRawMessage(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          case 10: Id = input.ReadString(); break;
          case 16: Index = input.ReadInt32(); break;
          case 24: AtMs = input.ReadInt64(); break;
          default: _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
        }
      }
    }
  }

  /// <summary>
  /// Same pattern as CutFrameRequest, with two long time fields and a Name string as field 4, whose
  /// length-delimited tag is 4&lt;&lt;3|2 = 34.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class AddFrameRequest: IRequest, IMessage<AddFrameRequest>, IMessage, System.IEquatable<AddFrameRequest>, IDeepCloneable<AddFrameRequest>, IBufferMessage {

    private static readonly MessageParser<AddFrameRequest> _parser = new MessageParser<AddFrameRequest>(() => new AddFrameRequest());
    private UnknownFieldSet _unknownFields;

    public const int IdFieldNumber = 1;
    public const int StartMsFieldNumber = 2;
    public const int StopMsFieldNumber = 3;
    public const int NameFieldNumber = 4;

    private string id_ = "";
    private long startMs_;
    private long stopMs_;
    /// <summary>
    /// Empty by default, for the same reason as id_: the length checks below read it directly.
    /// </summary>
    private string name_ = "";

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<AddFrameRequest> Parser { get { return _parser; } }

    /// <summary>
    /// Slot 54 in the same descriptor list; it must track the descriptor just as slot 53 does.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor { get { return OneV1Reflection.Descriptor.MessageTypes[54]; } }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public AddFrameRequest() { }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public AddFrameRequest(AddFrameRequest other) : this() {
      id_ = other.id_;
      startMs_ = other.startMs_;
      stopMs_ = other.stopMs_;
      name_ = other.name_;
      _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public AddFrameRequest Clone() { return new AddFrameRequest(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Id {
      get { return id_; }
      set { id_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public long StartMs {
      get { return startMs_; }
      set { startMs_ = value; }
    }

    /// <summary>
    /// Nothing ties StopMs to StartMs, so any pair is stored and serialized as given, including
    /// StopMs below StartMs.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public long StopMs {
      get { return stopMs_; }
      set { stopMs_ = value; }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Name {
      get { return name_; }
      // Rejects null like Id; an empty Name is treated as unset and left off the wire.
      set { name_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) { return Equals(other as AddFrameRequest); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(AddFrameRequest other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Id != other.Id) return false;
      if (StartMs != other.StartMs) return false;
      if (StopMs != other.StopMs) return false;
      if (Name != other.Name) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (Id.Length != 0) hash ^= Id.GetHashCode();
      if (StartMs != 0L) hash ^= StartMs.GetHashCode();
      if (StopMs != 0L) hash ^= StopMs.GetHashCode();
      if (Name.Length != 0) hash ^= Name.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() { return JsonFormatter.ToDiagnosticString(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) { output.WriteRawMessage(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      if (Id.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Id);
      }
      if (StartMs != 0L) {
        output.WriteRawTag(16);
        output.WriteInt64(StartMs);
      }
      if (StopMs != 0L) {
        output.WriteRawTag(24);
        output.WriteInt64(StopMs);
      }
      if (Name.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(Name);
      }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Id.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Id);
      if (StartMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(StartMs);
      if (StopMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(StopMs);
      if (Name.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Name);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(AddFrameRequest other) {
      if (other == null) return;
      if (other.Id.Length != 0) Id = other.Id;
      if (other.StartMs != 0L) StartMs = other.StartMs;
      if (other.StopMs != 0L) StopMs = other.StopMs;
      if (other.Name.Length != 0) Name = other.Name;
      _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) { input.ReadRawMessage(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          case 10: Id = input.ReadString(); break;
          case 16: StartMs = input.ReadInt64(); break;
          case 24: StopMs = input.ReadInt64(); break;
          case 34: Name = input.ReadString(); break;
          default: _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
        }
      }
    }
  }

  /// <summary>
  /// Has the same wire shape as CutFrameRequest, an Id, an int at field 2 and a long at field 3, so
  /// bytes from a CutFrameRequest parse into this type without error, with AtMs landing in StartMs,
  /// because only field numbers and wire types appear on the wire.
  /// </summary>
  [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class DuplicateFrameRequest: IRequest, IMessage<DuplicateFrameRequest>, IMessage, System.IEquatable<DuplicateFrameRequest>, IDeepCloneable<DuplicateFrameRequest>, IBufferMessage {

    private static readonly MessageParser<DuplicateFrameRequest> _parser = new MessageParser<DuplicateFrameRequest>(() => new DuplicateFrameRequest());
    private UnknownFieldSet _unknownFields;

    public const int IdFieldNumber = 1;
    public const int IndexFieldNumber = 2;
    public const int StartMsFieldNumber = 3;

    private string id_ = "";
    private int index_;
    private long startMs_;

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageParser<DuplicateFrameRequest> Parser { get { return _parser; } }

    /// <summary>
    /// Slot 55, next after AddFrameRequest in the descriptor's message list.
    /// </summary>
    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor { get { return OneV1Reflection.Descriptor.MessageTypes[55]; } }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor { get { return Descriptor; } }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public DuplicateFrameRequest() { }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public DuplicateFrameRequest(DuplicateFrameRequest other) : this() {
      id_ = other.id_;
      index_ = other.index_;
      startMs_ = other.startMs_;
      _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public DuplicateFrameRequest Clone() { return new DuplicateFrameRequest(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public string Id {
      get { return id_; }
      set { id_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int Index {
      get { return index_; }
      set { index_ = value; }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public long StartMs {
      get { return startMs_; }
      set { startMs_ = value; }
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override bool Equals(object other) { return Equals(other as DuplicateFrameRequest); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public bool Equals(DuplicateFrameRequest other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Id != other.Id) return false;
      if (Index != other.Index) return false;
      if (StartMs != other.StartMs) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (Id.Length != 0) hash ^= Id.GetHashCode();
      if (Index != 0) hash ^= Index.GetHashCode();
      if (StartMs != 0L) hash ^= StartMs.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public override string ToString() { return JsonFormatter.ToDiagnosticString(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void WriteTo(CodedOutputStream output) { output.WriteRawMessage(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      if (Id.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Id);
      }
      if (Index != 0) {
        output.WriteRawTag(16);
        output.WriteInt32(Index);
      }
      if (StartMs != 0L) {
        output.WriteRawTag(24);
        output.WriteInt64(StartMs);
      }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Id.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Id);
      if (Index != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Index);
      if (StartMs != 0L) size += 1 + CodedOutputStream.ComputeInt64Size(StartMs);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(DuplicateFrameRequest other) {
      if (other == null) return;
      if (other.Id.Length != 0) Id = other.Id;
      if (other.Index != 0) Index = other.Index;
      if (other.StartMs != 0L) StartMs = other.StartMs;
      _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    public void MergeFrom(CodedInputStream input) { input.ReadRawMessage(this); }

    [DebuggerNonUserCode, GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          case 10: Id = input.ReadString(); break;
          case 16: Index = input.ReadInt32(); break;
          case 24: StartMs = input.ReadInt64(); break;
          default: _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
        }
      }
    }
  }

}
