using Dravario.Runtime.BinAxes;

namespace Dravario.UI.Bots
{
	/// <summary>
	/// The two axes of a 2D histogram; its counts run X fastest, bin y * X.BinCount + x.
	/// </summary>
	public sealed record BinAxis2D(BinAxis X, BinAxis Y)
	{
		public int TotalBins => X.BinCount * Y.BinCount;
	}
}
