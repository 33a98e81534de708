/*
 * Declares the theme and remote-access choices as protobuf-mapped enums; under proto3 defaults an
 * unset field reads as the zero member, System or Off.
 */
namespace Dravario.Proto.OneV1;

/// Application color theme.
public enum Theme
{
    [global::Google.Protobuf.Reflection.OriginalName("THEME_SYSTEM")]
    System = 0,
    [global::Google.Protobuf.Reflection.OriginalName("THEME_LIGHT")]
    Light = 1,
    [global::Google.Protobuf.Reflection.OriginalName("THEME_DARK")]
    Dark = 2,
}

/// Remote access level.
public enum RemoteAccess
{
    [global::Google.Protobuf.Reflection.OriginalName("REMOTE_ACCESS_OFF")]
    Off = 0,
    [global::Google.Protobuf.Reflection.OriginalName("REMOTE_ACCESS_NETWORK")]
    Network = 1,
}
