namespace Dravario.One.Flim;

/// <summary>An analysis frame: the file it came from and its axes.</summary>
public sealed record FrameKey(Guid? File, long Start, long Stop, int PixelSize, int TdcChannel);

/// <summary>The key of the counts computed out of one frame.</summary>
public sealed record CountsKey(FrameKey Frame) : IFrameKeyed {
	/// <inheritdoc />
	public ResultRow? Row => null;
}

/// <summary>The key of a per-pixel map poured over a board: the frame, the picked row, the board's rows, the response and the photon minimum.</summary>
public sealed record MapKey(FrameKey Frame, ResultRow? Row, ValueList<ResultRow> Rows, ResponseDecay? Response, int Photons) : IFrameKeyed;
