using Dravario.Runtime.Geometry;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravario.One.Flim
{
	// A region is either a shape or a path or a mask, and a path or mask wins over a shape.
	internal sealed class RegionOutlineConverter: JsonConverter<RegionOutline>
	{
		// One anchor, keeping only the handles that were actually pulled; "in" and "out" default to
		// "at", so folding again after a save recovers the same knot list.
		private sealed record AnchorForm(
			[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DetectorPoint? In,
			DetectorPoint At,
			[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DetectorPoint? Out);

		// A mask's bits stored whole would be 4R^2/8 bytes — 8 MB at R=4000 — so rows go as runs.
		private sealed record MaskForm(int X, int Y, int Width, int Height, int[][]? Rows);

		public override RegionOutline Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
		{
			// Read must start on the object itself, so a bare array or string is rejected here
			// rather than misread as an empty outline.
			if(reader.TokenType != JsonTokenType.StartObject)
				throw new JsonException("an outline is an object");
			RegionShape?                         shape  = default;
			List<DetectorPoint>?                 points = null;
			RegionOutline?                       pathOrMask = null;
			while(reader.Read() && reader.TokenType != JsonTokenType.EndObject)
			{
				// Each property name is read and then stepped past to its value, so every case
				// below starts on the value token.
				string key = reader.GetString()!;
				reader.Read();
				switch(key)
				{
				case "shape":  shape  = JsonSerializer.Deserialize<RegionShape>(ref reader, options);            break;
				case "points": points = JsonSerializer.Deserialize<List<DetectorPoint>>(ref reader, options);    break;
				case "path":   pathOrMask = new RegionOutline.Path(new ValueList<PathAnchor>(
					               JsonSerializer.Deserialize<List<AnchorForm>>(ref reader, options)!.Select(a =>
						               new PathAnchor(a.In ?? a.At, a.At, a.Out ?? a.At))));
					       break;
				case "mask":
				{
					MaskForm form = JsonSerializer.Deserialize<MaskForm>(ref reader, options)!;
					// Each run (start, length) becomes the inclusive span (start, start+length-1)
					// on row Y+i; a run of 3 at 10 covers 10 to 12. An odd trailing number is
					// dropped.
					pathOrMask = new RegionOutline.Mask(BitMask.FromRows(
						(form.Rows ?? Array.Empty<int[]>()).SelectMany((row, i) =>
							Enumerable.Range(0, row.Length / 2).Select(k =>
								(form.Y + i, row[2*k], row[2*k] + row[2*k + 1] - 1)))));
					break;
				}
				// Unknown keys are skipped whole so that nested values do not desync the loop.
				default: reader.Skip(); break;
				}
			}
			// A path or mask read anywhere in the object wins over a shape, whichever key came
			// first.
			if(pathOrMask is not null)
				return pathOrMask;
			if(shape is not RegionShape actual)
				throw new JsonException("an outline of nothing");
			try
			{
				return RegionOutline.Of(actual, points ?? new List<DetectorPoint>());
			}
			catch(ArgumentException e)
			{
				// Invalid shape and point combinations surface as JSON errors, so callers see one
				// exception type for bad input.
				throw new JsonException(e.Message);
			}
		}

		public override void Write(Utf8JsonWriter writer, RegionOutline? outline, JsonSerializerOptions options)
		{
			writer.WriteStartObject();
			switch(outline)
			{
			case RegionOutline.Path path:
				writer.WritePropertyName("path");
				JsonSerializer.Serialize(writer, path.Anchors
					.Select(a => new AnchorForm(a.In == a.At? null: a.In, a.At, a.Out == a.At? null: a.Out)), options);
				break;
			case RegionOutline.Mask mask:
			{
				BitMask bits = mask.Bits;
				List<int>[] rows = Enumerable.Range(0, bits.Height).Select(_ => new List<int>()).ToArray();
				// Each span from..to is stored as the pair (from, length), so 10..12 is written as
				// 10, 3; rows are indexed from the mask's own Y.
				bits.Rows((y, from, to) => rows[y - bits.Y].AddRange(new[] { from, to - from + 1 }));
				writer.WritePropertyName("mask");
				JsonSerializer.Serialize(writer, new MaskForm(bits.X, bits.Y, bits.Width, bits.Height, rows.Select(r => r.ToArray()).ToArray()), options);
				break;
			}
			}
			writer.WriteEndObject();
		}
	}
}
