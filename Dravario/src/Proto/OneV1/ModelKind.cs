/*
 * Lists the fit-model families as a protobuf-mapped enum; an unset field reads as Tail, the zero
 * value.
 */
namespace Dravario.Proto.OneV1;

/// Fit-model family.
public enum ModelKind
{
    [global::Google.Protobuf.Reflection.OriginalName("MODEL_KIND_TAIL")]
    Tail = 0,
    [global::Google.Protobuf.Reflection.OriginalName("MODEL_KIND_GAUSS_IRF")]
    GaussIrf = 1,
    [global::Google.Protobuf.Reflection.OriginalName("MODEL_KIND_MEASURED_IRF")]
    MeasuredIrf = 2,
}
