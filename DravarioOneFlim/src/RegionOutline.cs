using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

using Dravario.Runtime.Geometry;

namespace Dravario.One.Flim;

/// <summary>
/// An object's outline in its detector plane of its image.
/// </summary>
[JsonConverter(typeof(RegionOutlineConverter))]
public abstract record RegionOutline
{
	/// <summary>
	/// The chord tolerance, in detector pixels, to which a <see cref="Path" />
	/// is flattened where it is rasterized.
	/// </summary>
	/// <remarks>
	/// A chord within a fraction of a detector pixel of the curve is no
	/// truer. A binary power of two is exactly representable in every number
	/// type that meets it and makes the chords it forces come by halves.
	/// </remarks>
	public const double Tolerance = 0.015625D;

	/// <summary>
	/// An outline, or why a value of it could not be one.
	/// </summary>
	/// <param name="outline">The outline, or <see langword="null" />.</param>
	/// <returns>
	/// Why <paramref name="outline" /> is not well-formed, as a phrase; or
	/// <see langword="null" /> when it is one.
	/// </returns>
	internal static string? Fault(RegionOutline? outline) => outline switch
	{
		Path p when p.Anchors is null => "a path with no anchors",
		Path p when p.Anchors.Any(a => !Finite(a.In) || !Finite(a.At) || !Finite(a.Out))
			=> "a path with a point that is not finite",
		Path p when p.Anchors.Select(a => a.At).Distinct().Count() < 3
			=> "a path of fewer than three anchors",
		Mask { Bits: null or { IsEmpty: true } } => "a mask with no position",
		null => "a region with no outline",
		_ => null,
	};

	/// <summary>
	/// A shape of a kind, as a path.
	/// </summary>
	/// <param name="shape">The kind of shape.</param>
	/// <param name="points">What the kind reads, in
	/// <see cref="RegionShape" />'s order.</param>
	/// <exception cref="ArgumentException">The points do not form a
	/// non-degenerate shape of the kind.</exception>
	/// <remarks>
	/// A shape survives only as an outline: the path does not keep the kind
	/// of shape it was made from.
	/// </remarks>
	public static Path Of(RegionShape shape, IReadOnlyList<DetectorPoint> points)
	{
		// The check runs before any point is read, so later indexing never meets a short list.
		if (Fault(shape, points) is { } fault)
		{
			throw new ArgumentException(fault);
		}

		if (shape is RegionShape.Polygon)
		{
			return new([.. points.Select(PathAnchor.Corner)]);
		}

		// Past the check, a rectangle or ellipse has exactly two points with the first strictly
		// less than the second on both axes.
		var (min, max) = (points[0], points[1]);

		if (shape is RegionShape.Rectangle)
		{
			// Corners go least, then along X, then greatest, then back along Y, so consecutive
			// anchors are joined by the box's sides.
			return new([
				PathAnchor.Corner(min),
				PathAnchor.Corner(new(max.X, min.Y)),
				PathAnchor.Corner(max),
				PathAnchor.Corner(new(min.X, max.Y)),
			]);
		}

		// An ellipse is built from four cubic segments, one per quadrant, meeting at the midpoints
		// of the bounding box's sides; the handles lie along those sides.
		var (mx, my) = ((min.X + max.X) / 2D, (min.Y + max.Y) / 2D);
		// Each handle reaches a fraction Kappa of the half-width or half-height; from a box (0,0)
		// to (4,2), rx is 2·Kappa and ry is Kappa.
		var (rx, ry) = (Cubic.Kappa * (max.X - min.X) / 2D,
			Cubic.Kappa * (max.Y - min.Y) / 2D);
		// Anchors run top, right, bottom, left, so each handle pair points the way the outline
		// travels and the closing segment returns to the top.
		return new([
			new(new(mx - rx, min.Y), new(mx, min.Y), new(mx + rx, min.Y)),
			new(new(max.X, my - ry), new(max.X, my), new(max.X, my + ry)),
			new(new(mx + rx, max.Y), new(mx, max.Y), new(mx - rx, max.Y)),
			new(new(min.X, my + ry), new(min.X, my), new(min.X, my - ry)),
		]);
	}

	/// <summary>
	/// Whether a set of points forms a non-degenerate shape of a kind.
	/// </summary>
	/// <param name="shape">The kind of shape.</param>
	/// <param name="points">What the kind reads, in
	/// <see cref="RegionShape" />'s order.</param>
	/// <returns>
	/// Why those points do not form a non-degenerate shape of that kind as
	/// a phrase, or <see langword="null" /> when they do.
	/// </returns>
	/// <remarks>
	/// A rectangle or ellipse is read by two opposite corners, least to
	/// greatest; a rectangle whose corners run the other way has no width or
	/// height, and an ellipse on it no diameters.
	/// </remarks>
	private static string? Fault(RegionShape shape, IReadOnlyList<DetectorPoint> points)
	{
		// A point that is not finite is rejected first, for every kind of shape.
		if (points.Any(p => !Finite(p)))
		{
			return "a region off every position";
		}

		if (shape is RegionShape.Polygon)
		{
			// Repeated vertices count once, so three points with two equal do not make a polygon.
			return points.Distinct().Count() < 3
				? "a polygon of fewer than three vertices"
				: null;
		}

		// Any count other than two, or corners that are equal on an axis or reversed, is rejected;
		// the fault names the shape in lower case.
		return points is [{ X: var minX, Y: var minY }, { X: var maxX, Y: var maxY }]
			&& minX < maxX && minY < maxY
			? null
			: "a " + shape.ToString().ToLowerInvariant() + " not from its least corner to its greatest";
	}

	/// <summary>
	/// Whether a point is finite.
	/// </summary>
	/// <param name="p">The point.</param>
	/// <returns>
	/// <see langword="true" /> if <see cref="DetectorPoint.X" /> and
	/// <see cref="DetectorPoint.Y" /> are both finite, otherwise
	/// <see langword="false" />.
	/// </returns>
	private static bool Finite(DetectorPoint p) => double.IsFinite(p.X) && double.IsFinite(p.Y);

	/// <summary>
	/// A closed sequence of anchors, each an outgoing cubic Bezier to the next,
	/// closing to the first; the segment beyond the last anchor wraps around.
	/// </summary>
	public sealed record Path(ValueList<PathAnchor> Anchors) : RegionOutline
	{
		/// <summary>
		/// Samples this path to within <see cref="Tolerance" />.
		/// </summary>
		/// <returns>The polygon in detector-pixel coordinates; the first vertex
		/// is not repeated at the end.</returns>
		public Point2[] Flatten() => Flatten(Tolerance);

		/// <summary>
		/// Samples this path to within a chord tolerance.
		/// </summary>
		/// <param name="tolerance">The chord tolerance, in detector pixels.</param>
		/// <returns>The polygon in detector-pixel coordinates; the first vertex
		/// is not repeated at the end.</returns>
		public Point2[] Flatten(double tolerance)
		{
			// The flattened polygon starts at the first anchor, and each cubic adds only the
			// points after its start, so shared anchors appear once.
			List<Point2> points = [Point(this.Anchors[0].At)];

			for (int i = 0; i < this.Anchors.Count; ++i)
			{
				PathAnchor from = this.Anchors[i];
				// The modulo wraps the last anchor onto the first, closing the outline.
				PathAnchor to = this.Anchors[(i + 1) % this.Anchors.Count];

				new Cubic(Point(from.At), Point(from.Out), Point(to.In), Point(to.At))
					.Flatten(tolerance, points);
			}

			// Each segment appends its own end, so the last appended point is the first anchor's
			// position again; dropping it keeps the polygon from repeating its first vertex.
			points.RemoveAt(points.Count - 1);

			return [.. points];
		}

		/// <summary>
		/// A detector point as a geometry point.
		/// </summary>
		/// <param name="p">The detector point.</param>
		/// <returns>The point with the same coordinates.</returns>
		private static Point2 Point(DetectorPoint p) => new(p.X, p.Y);
	}

	/// <summary>
	/// An outline given as a set of detector pixels.
	/// </summary>
	public sealed record Mask(BitMask Bits) : RegionOutline;
}
