using System;
using System.Threading;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using Dravario.Base.Forky;
using Dravario.Base.Histogram;
using Dravario.UI.Utils;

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
	public class XYHistBitmapBot : ForkyBot
	{
		//---------------------------------------------------------------------
		public ForkyRef<(double low, double high)> ContrastRef { get; init; } = new();
		public ForkyRef<(double low, double high)> IntensityWindowRef { get; init; } = new();
		public ForkyRef<bool> LogIntensityRef { get; init; } = new();
		public ForkyRef<double> GammaRef { get; init; } = new();
		public ForkyRef<Color[]> PaletteRef { get; init; } = new();
		//---------------------------------------------------------------------

		//---------------------------------------------------------------------
		public ForkyPtr<int> CountsPtr { get; init; } = new();
		public ForkyRef<BinAxis2D> BinAxis2DRef { get; init; } = new();
		public ForkyRef<int> MinRef { get; init; } = new();
		public ForkyRef<int> MaxRef { get; init; } = new();
		//---------------------------------------------------------------------

		//---------------------------------------------------------------------
		public ForkyVar<WriteableBitmap> Bitmap { get; init; } = new();
		//---------------------------------------------------------------------

		//=====================================================================
		protected override unsafe Task RunIfNeeded(CancellationToken cancellationToken = default)
		{
			if (BinAxis2DRef.Value is null) throw new ArgumentNullException("BinAxis2D is not set");
			// This check keeps the loops below inside the counts span.
			if (CountsPtr.Value.Length != BinAxis2DRef.Value!.TotalBins) throw new ArgumentNullException("BinAxis2D inconsistent with Counts");

			var palette = Luts1D.BlackWhiteLab;
			// A palette needs at least two entries, or the default is used.
			if (PaletteRef.Value is not null && PaletteRef.Value.Length > 1)
				palette = PaletteRef.Value;
			bool log = LogIntensityRef.Target is not null && LogIntensityRef.Value!;
			double gamma = GammaRef.Target is not null && GammaRef.Value! > 0 ? GammaRef.Value! : 1.0;

			// Window precedence: a non-empty IntensityWindow, else ContrastRef × (Min, Max),
			// where a missing ContrastRef means (0, 1).
			(double low, double high) = IntensityWindowRef.Target is not null
				? IntensityWindowRef.Value!
				: (0.0, 0.0);
			if (high <= low)
			{
				(double contrastLow, double contrastHigh) = ContrastRef.Target is not null
					? ContrastRef.Value!
					: (0.0, 1.0);
				// Each fraction scales its own bound. Contrast (0, 0.5) with Max 1000 gives a
				// window of 0..500.
				low = Math.Clamp(contrastLow, 0.0, 1.0) * MinRef.Value;
				high = Math.Clamp(contrastHigh, 0.0, 1.0) * MaxRef.Value;
			}

			int paletteMax = palette.Length - 1;

			int width = BinAxis2DRef.Value!.X.Bins;
			int height = BinAxis2DRef.Value!.Y.Bins;
			var bmp = new WriteableBitmap(
				new PixelSize(width, height),
				new Vector(96, 96),
				PixelFormat.Bgra8888, AlphaFormat.Unpremul);
			Bitmap.Value = bmp;

			int total = BinAxis2DRef.Value!.TotalBins;
			var src = CountsPtr.Value.Span;
			using var fb = bmp.Lock();
			{
				byte* row = (byte*)fb.Address;
				uint* argb = (uint*)row;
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
						argb[i] = (uint)palette[idx];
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
						argb[i] = (uint)palette[idx];
					}
				}
			}

			return Task.CompletedTask;
		}
	}
}
