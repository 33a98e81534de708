/*
 * Defines a marker contract for requests that carry an Id string, plus two protobuf-mapped enums
 * for analysis mode and region shape whose attributes keep the schema's names.
 */
namespace Dravario.Proto.OneV1;

/// Marker contract for requests carrying an application identifier.
public interface IRequest
{
    /// Application identifier.
    string Id { get; }
}

/// FLIM analysis mode.
public enum FlimMode
{
    /// <summary>
    /// Zero is the proto3 default, so an unset mode field reads as Intensity.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_MODE_INTENSITY")]
    Intensity = 0,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_MODE_LIFETIME")]
    Lifetime = 1,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_MODE_FITTED")]
    Fitted = 2,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_MODE_PHASOR")]
    Phasor = 3,
    [global::Google.Protobuf.Reflection.OriginalName("FLIM_MODE_CURSORS")]
    Cursors = 4,
}

/// Measurement-region shape.
public enum RegionShape
{
    /// <summary>
    /// Likewise, an unset shape field reads as Rectangle.
    /// </summary>
    [global::Google.Protobuf.Reflection.OriginalName("REGION_SHAPE_RECTANGLE")]
    Rectangle = 0,
    [global::Google.Protobuf.Reflection.OriginalName("REGION_SHAPE_ELLIPSE")]
    Ellipse = 1,
    [global::Google.Protobuf.Reflection.OriginalName("REGION_SHAPE_POLYGON")]
    Polygon = 2,
}
