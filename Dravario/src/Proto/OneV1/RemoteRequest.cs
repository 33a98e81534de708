/*
 * Defines three protobuf request messages, each pairing a string Id in field 1 with one payload in
 * field 2: a repeated list of LifetimeGuess, a single ParameterGuess, or a single SpectrumGrid.
 * Each type serializes through the Google.Protobuf buffer path. WriteTo and
 * MergeFrom(CodedInputStream) hand control to the library, which calls back into the explicit
 * InternalWriteTo and InternalMergeFrom implementations. CalculateSize has to agree byte for byte
 * with InternalWriteTo, because the library uses it to length-prefix nested messages. Fields left
 * at their defaults are not written, and fields the parser doesn't recognize are kept and written
 * back out.
 */
#nullable disable
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Dravario.Proto.OneV1;

/// <summary>
/// Request of the remote system for a set of lifetime guesses.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class LifetimesRequest
    : IRequest, IMessage<LifetimesRequest>, IEquatable<LifetimesRequest>, IDeepCloneable<LifetimesRequest>, IBufferMessage
{
    /// <summary>
    /// Field numbers from the schema. Combined with the length-delimited wire type 2, they give the
    /// tags used below: (1 &lt;&lt; 3) | 2 = 10 for Id and (2 &lt;&lt; 3) | 2 = 18 for the payload.
    /// </summary>
    public const int IdFieldNumber = 1;
    public const int LifetimesFieldNumber = 2;

    /// <summary>
    /// The factory yields an empty instance, and parsing then merges input into it.
    /// </summary>
    private static readonly MessageParser<LifetimesRequest> _parser = new(() => new LifetimesRequest());
    /// <summary>
    /// Shared by write, size and parse, so all three agree: it emits tag 18 before every element
    /// and reads elements with LifetimeGuess.Parser.
    /// </summary>
    private static readonly FieldCodec<LifetimeGuess> RepeatedLifetimesCodec =
        FieldCodec.ForMessage(18u, LifetimeGuess.Parser);

    /// <summary>
    /// Stays null until a field with an unrecognized tag is parsed or merged in, so the null checks
    /// below cost nothing in the common case.
    /// </summary>
    private UnknownFieldSet _unknownFields;
    /// <summary>
    /// Starts empty rather than null, and the setter keeps it non-null, so the Id.Length checks
    /// below cannot throw.
    /// </summary>
    private string id_ = "";
    /// <summary>
    /// Never replaced: callers change the list through Lifetimes, and merges append to it.
    /// </summary>
    private readonly RepeatedField<LifetimeGuess> lifetimes_ = new();

    public static MessageParser<LifetimesRequest> Parser => _parser;

    /// <summary>
    /// Looks the descriptor up by position in OneV1Reflection's list, so the index has to match
    /// this message's place there.
    /// </summary>
    public static MessageDescriptor Descriptor => OneV1Reflection.Descriptor.MessageTypes[43];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public LifetimesRequest()
    {
    }

    /// <summary>
    /// A deep copy: the list clone copies each LifetimeGuess, so later edits to either request
    /// don't reach the other.
    /// </summary>
    public LifetimesRequest(LifetimesRequest other) : this()
    {
        id_ = other.id_;
        lifetimes_ = other.lifetimes_.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public LifetimesRequest Clone() => new(this);

    public string Id
    {
        get => id_;
        // Null is rejected with an exception, and the empty string serves as the unset value.
        set => id_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public RepeatedField<LifetimeGuess> Lifetimes => lifetimes_;

    public override bool Equals(object other) => Equals(other as LifetimesRequest);

    public bool Equals(LifetimesRequest other)
    {
        if (other == null)
            return false;
        if (ReferenceEquals(other, this))
            return true;
        // Compares Id, then the list element by element in order, then the unknown fields. Two
        // requests that differ only in preserved unknown data are therefore unequal.
        if (Id != other.Id)
            return false;
        if (!lifetimes_.Equals(other.lifetimes_))
            return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        // XORs only the parts that are present. An empty Id adds nothing, which stays consistent
        // with Equals.
        var hash = 1;
        if (Id.Length != 0)
            hash ^= Id.GetHashCode();
        hash ^= lifetimes_.GetHashCode();
        if (_unknownFields != null)
            hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        // An empty Id is skipped on the wire, and a reader then leaves Id as "".
        if (Id.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Id);
        }
        // An empty list writes nothing. Otherwise each element gets its own tag 18 and length
        // prefix.
        lifetimes_.WriteTo(ref output, RepeatedLifetimesCodec);
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        // Example: Id "abc" costs 1 tag byte + 1 length byte + 3 UTF-8 bytes = 5.
        if (Id.Length != 0)
            size += 1 + CodedOutputStream.ComputeStringSize(Id);
        size += lifetimes_.CalculateSize(RepeatedLifetimesCodec);
        if (_unknownFields != null)
            size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(LifetimesRequest other)
    {
        if (other == null)
            return;
        // Only a non-empty Id overwrites ours. List entries are appended rather than replaced, so
        // merging the same request twice duplicates them.
        if (other.Id.Length != 0)
            Id = other.Id;
        lifetimes_.Add(other.lifetimes_);
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of input, which ends the loop.
        while ((tag = input.ReadTag()) != 0u)
        {
            // Wire type 4 marks the end of a group, and returning here leaves that tag for the
            // enclosing reader.
            if ((tag & 7u) == 4u)
                return;

            switch (tag)
            {
                // If tag 10 appears more than once, the last value wins.
                case 10:
                    Id = input.ReadString();
                    break;
                case 18:
                    // Each occurrence of tag 18 appends one more element.
                    lifetimes_.AddEntriesFrom(ref input, RepeatedLifetimesCodec);
                    break;
                default:
                    // The switch matches whole tags, so anything else lands here and is preserved,
                    // including field 1 or 2 carried with an unexpected wire type.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Request of the remote system for a parameter guess.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class ParameterRequest
    : IRequest, IMessage<ParameterRequest>, IEquatable<ParameterRequest>, IDeepCloneable<ParameterRequest>, IBufferMessage
{
    public const int IdFieldNumber = 1;
    public const int GuessFieldNumber = 2;

    private static readonly MessageParser<ParameterRequest> _parser = new(() => new ParameterRequest());

    private UnknownFieldSet _unknownFields;
    private string id_ = "";
    /// <summary>
    /// Null means no guess at all. An empty ParameterGuess is different: it is still written as tag
    /// 18 with a zero length.
    /// </summary>
    private ParameterGuess guess_;

    public static MessageParser<ParameterRequest> Parser => _parser;

    public static MessageDescriptor Descriptor => OneV1Reflection.Descriptor.MessageTypes[44];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public ParameterRequest()
    {
    }

    public ParameterRequest(ParameterRequest other) : this()
    {
        id_ = other.id_;
        // Copies a present guess deeply and keeps null as null.
        guess_ = other.guess_?.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public ParameterRequest Clone() => new(this);

    public string Id
    {
        get => id_;
        set => id_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public ParameterGuess Guess
    {
        get => guess_;
        // Accepts null, which clears the field.
        set => guess_ = value;
    }

    public override bool Equals(object other) => Equals(other as ParameterRequest);

    public bool Equals(ParameterRequest other)
    {
        if (other == null)
            return false;
        if (ReferenceEquals(other, this))
            return true;
        if (Id != other.Id)
            return false;
        // The static Equals treats two nulls as equal and otherwise defers to ParameterGuess
        // equality.
        if (!Equals(Guess, other.Guess))
            return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;
        if (Id.Length != 0)
            hash ^= Id.GetHashCode();
        if (guess_ != null)
            hash ^= Guess.GetHashCode();
        if (_unknownFields != null)
            hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Id.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Id);
        }
        // Presence, not content, decides whether the field is written, so an empty guess still
        // costs 2 bytes.
        if (guess_ != null)
        {
            output.WriteRawTag(18);
            output.WriteMessage(Guess);
        }
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        if (Id.Length != 0)
            size += 1 + CodedOutputStream.ComputeStringSize(Id);
        // Example: a guess whose own size is 4 costs 1 tag byte + 1 length byte + 4 = 6.
        if (guess_ != null)
            size += 1 + CodedOutputStream.ComputeMessageSize(Guess);
        if (_unknownFields != null)
            size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(ParameterRequest other)
    {
        if (other == null)
            return;
        if (other.Id.Length != 0)
            Id = other.Id;
        // Merges field by field into the existing guess rather than replacing it, so values that
        // other leaves unset keep ours.
        if (other.guess_ != null)
        {
            if (guess_ == null)
                Guess = new ParameterGuess();
            Guess.MergeFrom(other.Guess);
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0u)
        {
            if ((tag & 7u) == 4u)
                return;

            switch (tag)
            {
                case 10:
                    Id = input.ReadString();
                    break;
                case 18:
                    // Repeated occurrences of tag 18 all merge into the same instance, following
                    // the protobuf rule for singular message fields.
                    if (guess_ == null)
                        Guess = new ParameterGuess();
                    input.ReadMessage(Guess);
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}

/// <summary>
/// Request of the remote system for a spectrum grid.
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
public sealed class SpectrumRequest
    : IRequest, IMessage<SpectrumRequest>, IEquatable<SpectrumRequest>, IDeepCloneable<SpectrumRequest>, IBufferMessage
{
    public const int IdFieldNumber = 1;
    public const int GridFieldNumber = 2;

    private static readonly MessageParser<SpectrumRequest> _parser = new(() => new SpectrumRequest());

    private UnknownFieldSet _unknownFields;
    private string id_ = "";
    /// <summary>
    /// As with Guess above, null means absent, while an empty SpectrumGrid is still serialized.
    /// </summary>
    private SpectrumGrid grid_;

    public static MessageParser<SpectrumRequest> Parser => _parser;

    public static MessageDescriptor Descriptor => OneV1Reflection.Descriptor.MessageTypes[46];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public SpectrumRequest()
    {
    }

    public SpectrumRequest(SpectrumRequest other) : this()
    {
        id_ = other.id_;
        // The grid is cloned, not shared, so the copy can be changed independently.
        grid_ = other.grid_?.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public SpectrumRequest Clone() => new(this);

    public string Id
    {
        get => id_;
        set => id_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public SpectrumGrid Grid
    {
        get => grid_;
        set => grid_ = value;
    }

    public override bool Equals(object other) => Equals(other as SpectrumRequest);

    public bool Equals(SpectrumRequest other)
    {
        if (other == null)
            return false;
        if (ReferenceEquals(other, this))
            return true;
        if (Id != other.Id)
            return false;
        if (!Equals(Grid, other.Grid))
            return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode()
    {
        var hash = 1;
        if (Id.Length != 0)
            hash ^= Id.GetHashCode();
        if (grid_ != null)
            hash ^= Grid.GetHashCode();
        if (_unknownFields != null)
            hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString() => JsonFormatter.ToDiagnosticString(this);

    public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (Id.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(Id);
        }
        // Written as a length-delimited nested message, and the size in CalculateSize below must
        // count the same tag and length prefix.
        if (grid_ != null)
        {
            output.WriteRawTag(18);
            output.WriteMessage(Grid);
        }
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        var size = 0;
        if (Id.Length != 0)
            size += 1 + CodedOutputStream.ComputeStringSize(Id);
        if (grid_ != null)
            size += 1 + CodedOutputStream.ComputeMessageSize(Grid);
        if (_unknownFields != null)
            size += _unknownFields.CalculateSize();
        return size;
    }

    public void MergeFrom(SpectrumRequest other)
    {
        if (other == null)
            return;
        if (other.Id.Length != 0)
            Id = other.Id;
        // Creates a grid only when needed, then merges into it, so a grid already present is
        // combined with other's rather than overwritten.
        if (other.grid_ != null)
        {
            if (grid_ == null)
                Grid = new SpectrumGrid();
            Grid.MergeFrom(other.Grid);
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0u)
        {
            if ((tag & 7u) == 4u)
                return;

            switch (tag)
            {
                case 10:
                    Id = input.ReadString();
                    break;
                case 18:
                    // A grid split across several tag-18 occurrences ends up as one merged grid.
                    if (grid_ == null)
                        Grid = new SpectrumGrid();
                    input.ReadMessage(Grid);
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
