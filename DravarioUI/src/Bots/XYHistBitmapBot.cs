using System;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using Dravario.Forky;
using Dravario.Runtime.BinAxes;
using Dravario.Runtime.Colors;

namespace Dravario.UI.Bots
{
	/// <summary>
	/// Builds a WriteableBitmap from a 2D bin-counts array. Pure render bot —
	/// subscribes to Counts ptr (2D histogram output) and re-renders when it
	/// changes.
	///
	/// Mapping: linear (default) or log intensity:
	///   - linear: norm = (count − min) / (max − min)
	///   - log:    norm = (log(count + 1) − log(min + 1)) / (log(max + 1) − log(min + 1))
	/// In linear mode a gamma exponent (norm^gamma) is applied when gamma != 1.
	/// Palette indexing: idx = floor(norm × (size − 1)).
	/// </summary>
	public class XYHistBitmapBot : Bot
	{
		//---------------------------------------------------------------------
		public Input<(double low, double high)> ContrastRef { get; }
		public Input<(double low, double high)> IntensityWindowRef { get; }
		public Input<bool> LogIntensityRef { get; }
		public Input<double> GammaRef { get; }
		public Input<ArgbColor[]> PaletteRef { get; }
		//---------------------------------------------------------------------

		//---------------------------------------------------------------------
		public Input<ReadOnlyMemory<int>> CountsPtr { get; }
		public Input<BinAxis2D> BinAxis2DRef { get; }
		public Input<int> MinRef { get; }
		public Input<int> MaxRef { get; }
		//---------------------------------------------------------------------

		//---------------------------------------------------------------------
		public Output<WriteableBitmap> Bitmap { get; }
		//---------------------------------------------------------------------

		private static readonly ArgbColor[] BlackWhiteLab = Palettes.Cet("L1");

		public XYHistBitmapBot()
		{
			ContrastRef = AddInput<(double low, double high)>(nameof(ContrastRef));
			IntensityWindowRef = AddInput<(double low, double high)>(nameof(IntensityWindowRef));
			LogIntensityRef = AddInput<bool>(nameof(LogIntensityRef));
			GammaRef = AddInput<double>(nameof(GammaRef));
			PaletteRef = AddInput<ArgbColor[]>(nameof(PaletteRef));
			CountsPtr = AddInput<ReadOnlyMemory<int>>(nameof(CountsPtr));
			BinAxis2DRef = AddInput<BinAxis2D>(nameof(BinAxis2DRef));
			MinRef = AddInput<int>(nameof(MinRef));
			MaxRef = AddInput<int>(nameof(MaxRef));
			Bitmap = AddOutput<WriteableBitmap>(nameof(Bitmap));
		}

		//=====================================================================
		protected override unsafe Task RunBot(CancellationToken cancellationToken)
		{
			if (BinAxis2DRef.Value is null) throw new ArgumentNullException("BinAxis2D is not set");
			// This check keeps the loops below inside the counts span.
			if (CountsPtr.Value.Length != BinAxis2DRef.Value!.TotalBins) throw new ArgumentNullException("BinAxis2D inconsistent with Counts");

			var palette = BlackWhiteLab;
			// A palette needs at least two entries, or the default is used.
			if (PaletteRef.Value is not null && PaletteRef.Value.Length > 1)
				palette = PaletteRef.Value;
			bool log = LogIntensityRef.Source is not null && LogIntensityRef.Value!;
			double gamma = GammaRef.Source is not null && GammaRef.Value! > 0 ? GammaRef.Value! : 1.0;

			// Window precedence: a non-empty IntensityWindow, else ContrastRef over (Min, Max),
			// where a missing ContrastRef means (0, 1).
			(double low, double high) = IntensityWindowRef.Source is not null
				? IntensityWindowRef.Value!
				: (0.0, 0.0);
			if (high <= low)
			{
				(double contrastLow, double contrastHigh) = ContrastRef.Source is not null
					? ContrastRef.Value!
					: (0.0, 1.0);
				// Each fraction is interpolated over Min..Max. Contrast (0, 0.5) with Min 0 and
				// Max 1000 gives a window of 0..500.
				double range = (double)MaxRef.Value - MinRef.Value;
				low = MinRef.Value + Math.Clamp(contrastLow, 0.0, 1.0) * range;
				high = MinRef.Value + Math.Clamp(contrastHigh, 0.0, 1.0) * range;
			}

			int paletteMax = palette.Length - 1;

			int width = BinAxis2DRef.Value!.X.BinCount;
			int height = BinAxis2DRef.Value!.Y.BinCount;
			var bmp = new WriteableBitmap(
				new PixelSize(width, height),
				new Vector(96, 96),
				PixelFormat.Bgra8888, AlphaFormat.Unpremul);

			int total = BinAxis2DRef.Value!.TotalBins;
			var src = CountsPtr.Value.Span;
			using var fb = bmp.Lock();
			{
				uint* argb = (uint*)fb.Address;
				// Rows may be padded, so each row starts RowBytes after the one before.
				int stride = fb.RowBytes / 4;
				if (log)
				{
					// Max(1, x + 1) keeps both logs at zero or above. Example: window 0..99 gives
					// lo = 0 and hi = ln 100, so a count of 9 maps to ln 10 / ln 100 = 0.5.
					double lo = Math.Log(Math.Max(1.0, low + 1.0));
					double hi = Math.Log(Math.Max(1.0, high + 1.0));
					// The 1e-9 floor keeps the division finite when the window collapses (for
					// example Min equals Max), so every count above the window maps to the last
					// palette entry.
					double span = Math.Max(1e-9, hi - lo);
					for (int i = 0; i < total; ++i)
					{
						double v = Math.Log(1 + src[i]);
						double norm = Math.Clamp((v - lo) / span, 0.0, 1.0);
						// The cast truncates, so this is the floor. With 256 colours, norm 0.5
						// gives index 127, and only norm 1 reaches 255.
						int idx = (int)Math.Clamp(norm * paletteMax, 0, paletteMax);
						argb[i / width * stride + i % width] = (uint)palette[idx];
					}
				} else
				{
					double span = Math.Max(1e-9, high - low);
					for (int i = 0; i < total; ++i)
					{
						double v = src[i];
						double norm = Math.Clamp((v - low) / span, 0.0, 1.0);
						// Norm is already in 0..1, so the power stays in range. Gamma below 1
						// lifts low counts.
						if (gamma != 1.0) norm = Math.Pow(norm, gamma);
						int idx = (int)Math.Clamp(norm * paletteMax, 0, paletteMax);
						argb[i / width * stride + i % width] = (uint)palette[idx];
					}
				}
			}

			// Published only once the pixels are in.
			Bitmap.Set(bmp);
			return Task.CompletedTask;
		}
	}
}
