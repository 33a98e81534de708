namespace Dravario.Proto.OneV1;

// The generated requests that carry a document id, as the services take them.
public sealed partial class DocumentRequest : IRequest;
public sealed partial class IntRequest : IRequest;
public sealed partial class DoubleRequest : IRequest;
public sealed partial class OptionalDoubleRequest : IRequest;
public sealed partial class BoolRequest : IRequest;
public sealed partial class StringRequest : IRequest;
public sealed partial class PathRequest : IRequest;
public sealed partial class TimeWindowRequest : IRequest;
public sealed partial class PhotonWindowRequest : IRequest;
public sealed partial class AmplitudeWindowRequest : IRequest;
public sealed partial class EstimatorRequest : IRequest;
public sealed partial class ModeRequest : IRequest;
public sealed partial class ModelKindRequest : IRequest;
public sealed partial class OrientationRequest : IRequest;
public sealed partial class PhasorCursorsRequest : IRequest;
public sealed partial class PhasorCursorRequest : IRequest;
public sealed partial class RenameRequest : IRequest;
public sealed partial class SplitRequest : IRequest;
public sealed partial class MoveFrameRequest : IRequest;
public sealed partial class AddRegionRequest : IRequest;
public sealed partial class ReshapeRegionRequest : IRequest;
