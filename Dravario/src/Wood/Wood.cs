namespace Dravario.Wood;


/// <summary>What a connection carries, as its Hello declares it.</summary>
public enum Kind : byte
{
    /// <summary>Numbered requests, each answered by a reply or a fault.</summary>
    Request = 1,
}


/// <summary>What each side of a connection says first: its kind, its
/// build, and the largest payload it reads.</summary>
public sealed record Hello(Kind Kind, string Build, int MaxPayload);


/// <summary>The wood's own words.</summary>
public static class Wood
{
    /// <summary>The Hello a side sends to open a connection.</summary>
    public static Hello Hello(Kind kind, string build, int maxPayload) => new(kind, build, maxPayload);
}


/// <summary>What a frame is.</summary>
public enum FrameType : byte
{
    Request = 1,
    Reply = 2,
    Fault = 3,
}


/// <summary>A frame's head: its type, the call it belongs to, and the
/// method a request calls (0 in answers).</summary>
public readonly record struct Header(FrameType Type, ulong Id, uint Method);


/// <summary>A frame read off a connection.</summary>
public sealed record Frame(Header Header, ReadOnlyMemory<byte> Payload);
