/*
 * Checks rasterisation, point tests, curve flattening and bit masks. Capsule.Rows and
 * Polyline.Rows report filled pixels through a callback as (row, first column, last column) runs
 * with both ends inclusive, judged at pixel centres. Polyline.Contains applies even-odd filling,
 * and Cubic.Flatten appends points to a list. BitMask is built from the same runs and checked
 * under transposition, mirroring, moving, affine resampling, and painting or erasing capsules.
 */
using Dravario.Runtime.Geometry;
using Xunit;

namespace Dravario.Tests.Runtime;

public class GeometryTests
{
    /// <summary>
    /// Gathers each callback into a list in call order, so a whole raster can be compared at once.
    /// </summary>
    static List<(int, int, int)> Runs(Action<Action<int, int, int>> rows)
    {
        var runs = new List<(int, int, int)>();
        rows((y, from, to) => runs.Add((y, from, to)));
        return runs;
    }

    [Fact]
    public void CapsulesAndPolygonsRasteriseByPixelCentres()
    {
        // A disc of radius 1.5 about (2, 2): centres within 1.5 of it.
        Assert.Equal([(1, 1, 2), (2, 1, 2)], Runs(run => Capsule.Rows(new(2, 2), new(2, 2), 1.5, run)));
        // Row 1's centres (y 1.5) lie on the segment, but row 2's (y 2.5) are 1.5 away, beyond
        // radius 1. Column 5's centre (5.5, 1.5) is √1.25 from the end point, so the run stops at
        // 4.
        Assert.Equal([(0, 0, 4), (1, 0, 4)], Runs(run => Capsule.Rows(new(0.5, 1), new(4.5, 1), 1, run)));
        // A NaN radius yields no runs rather than an exception.
        Assert.Empty(Runs(run => Capsule.Rows(new(0, 0), new(1, 1), double.NaN, run)));

        // A triangle (x + 2y < 8) clipped to a 4 by 3 box, and a square with a square hole (even-odd).
        Point2[] triangle = [new(0, 0), new(8, 0), new(0, 4)];
        // At row centres y 0.5, 1.5 and 2.5 the triangle spans x < 7, 5 and 3. With a width of 4
        // the first two clip to columns 0..3, and the last is columns 0..2.
        Assert.Equal([(0, 0, 3), (1, 0, 3), (2, 0, 2)], Runs(run => Polyline.Rows(triangle, 4, 3, run)));
        // Row 3's centre y 3.5 leaves x < 1, so only column 0; row 4's leaves nothing.
        Assert.Equal([(0, 0, 6), (1, 0, 4), (2, 0, 2), (3, 0, 0)], Runs(run => Polyline.Rows(triangle, 10, 10, run)));
        Point2[] ring = [new(0, 0), new(4, 0), new(4, 4), new(0, 4), new(0, 0), new(1, 1), new(1, 3), new(3, 3), new(3, 1), new(1, 1)];
        // Row 1's centres 1.5 and 2.5 fall in the hole (1..3), leaving columns 0 and 3.
        Assert.Equal([(1, 0, 0), (1, 3, 3)], Runs(run => Polyline.Rows(ring, 4, 4, run)).Where(r => r.Item1 == 1));

        Assert.True(Polyline.Contains(triangle, new(1, 1)));
        Assert.False(Polyline.Contains(triangle, new(5, 5)));
        Assert.False(Polyline.Contains(ring, new(2, 2)));
        // (0.5, 2) lies between the outer and inner outlines, so it is inside; (2, 2) lies in the
        // hole.
        Assert.True(Polyline.Contains(ring, new(0.5, 2)));
    }

    [Fact]
    public void CubicsFlattenWithinTheirTolerance()
    {
        // A quarter circle of radius 10 drawn with Kappa stays within 0.03 of the circle.
        var points = new List<Point2>();
        new Cubic(new(10, 0), new(10, 10 * Cubic.Kappa), new(10 * Cubic.Kappa, 10), new(0, 10)).Flatten(0.01, points);
        Assert.Equal(new Point2(0, 10), points[^1]);
        // More than four points shows the arc was subdivided rather than kept as one segment.
        Assert.True(points.Count > 4);
        Assert.All(points, p => Assert.InRange(Math.Sqrt(Point2.Dot(p, p)), 9.97, 10.03));

        var line = new List<Point2>();
        new Cubic(new(0, 0), new(1, 0), new(2, 0), new(3, 0)).Flatten(0.01, line);
        // Collinear control points flatten to one segment. Only the end point is appended, never
        // the start.
        Assert.Equal([new Point2(3, 0)], line);
    }

    [Fact]
    public void MasksPaintEraseAndTransform()
    {
        var mask = BitMask.FromRows([(0, 0, 2), (1, 0, 0)]);   // an L: ### / #..
        Assert.Equal(4, mask.Count);
        Assert.Equal(mask, mask.Transposed().Transposed());
        // Transposing swaps x and y: row 0's columns 0..2 become column 0's rows 0..2.
        Assert.Equal(BitMask.FromRows([(0, 0, 1), (1, 0, 0), (2, 0, 0)]), mask.Transposed());
        // Mirroring across width 10 maps column x to 9 - x, so 0..2 becomes 7..9. MirroredDown
        // does the same for rows.
        Assert.Equal(BitMask.FromRows([(0, 7, 9), (1, 9, 9)]), mask.MirroredAcross(10));
        Assert.Equal(BitMask.FromRows([(9, 0, 2), (8, 0, 0)]), mask.MirroredDown(10));
        // The first argument shifts x and the second y: (0, 0, 2) becomes row 5, columns 3..5.
        Assert.Equal(BitMask.FromRows([(5, 3, 5), (6, 3, 3)]), mask.Moved(3, 5));
        Assert.Equal(mask.Moved(2, 1), mask.Resampled(Affine2.Translation(2, 1)));
        // Scaling by 2 about the origin turns each pixel into a 2 by 2 block: the run 0..2 becomes
        // rows 0 and 1 over columns 0..5.
        Assert.Equal(BitMask.FromRows([(0, 0, 5), (1, 0, 5), (2, 0, 1), (3, 0, 1)]), mask.Resampled(Affine2.Scaling(2, 2, new(0, 0))));

        var painted = BitMask.Empty.Painted(new(2, 2), new(2, 2), 1.5);
        Assert.Equal([(1, 1, 2), (2, 1, 2)], Runs(painted.Rows));
        // A radius 0.5 disc at (1.5, 1.5) reaches only pixel (1, 1)'s centre, since every other
        // centre is at least 1 away, leaving 4 - 1 = 3.
        var erased = painted.Erased(new(1.5, 1.5), new(1.5, 1.5), 0.5);
        Assert.Equal(3, erased.Count);
        Assert.False(erased[1, 1]);
        // A radius 3 disc covers every painted centre, so the mask empties.
        Assert.True(painted.Erased(new(2, 2), new(2, 2), 3).IsEmpty);
    }
}
