using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Dravario.UI.Controls;

/// <summary>
/// What this is: the shape of a docking workspace — splits of sized parts, down to groups of
/// panels named by their control names. Immutable, so a change is a new layout; kept as JSON.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Split), "split")]
[JsonDerivedType(typeof(Group), "group")]
public abstract record WorkspaceLayout
{
    /// <summary>
    /// Parts stacked top to bottom.
    /// </summary>
    public static Split Down(IEnumerable<Part> parts) => new(Orientation.Vertical, [.. parts]);

    /// <summary>
    /// Parts side by side, left to right.
    /// </summary>
    public static Split Across(IEnumerable<Part> parts) => new(Orientation.Horizontal, [.. parts]);

    public sealed record Split(Orientation Orientation, IReadOnlyList<Part> Parts) : WorkspaceLayout;

    /// <summary>
    /// Panels sharing one place, one shown at a time.
    /// </summary>
    public sealed record Group(IReadOnlyList<string> Panels) : WorkspaceLayout;

    /// <summary>
    /// One part of a split: its size along the split (pixels or star) and what it holds.
    /// </summary>
    public sealed record Part
    {
        [JsonConstructor]
        public Part(GridLength size, WorkspaceLayout layout)
        {
            Size = size;
            Layout = layout;
        }

        public Part(double size, WorkspaceLayout layout) : this(new GridLength(size), layout)
        {
        }

        public Part(WorkspaceLayout layout) : this(GridLength.Star, layout)
        {
        }

        [JsonConverter(typeof(GridLengthConverter))]
        public GridLength Size { get; init; }

        public WorkspaceLayout Layout { get; init; }

        public bool Hidden { get; init; }
    }

    /// <summary>
    /// A size as the grid writes it: "300", "2*" or "Auto".
    /// </summary>
    private sealed class GridLengthConverter : JsonConverter<GridLength>
    {
        public override GridLength Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => GridLength.Parse(reader.GetString() ?? throw new JsonException("A size is missing."));

        public override void Write(Utf8JsonWriter writer, GridLength value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
