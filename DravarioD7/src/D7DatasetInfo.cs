using System.Diagnostics;
using System.Runtime.InteropServices;
namespace Dravario.D7;

/// <summary> 
/// Describes a data set a D7 file holds. 
/// </summary>
[DebuggerDisplay("{DebuggerDisplay,nq}")]
public class D7DatasetInfo
{
	/// <summary>
	/// The data set's name. 
	/// </summary>
	public string Name = "";

	/// <summary>
	/// The data set's type. 
	/// </summary>
	public Type Type = typeof(void);

	/// <summary>
	/// The data set's dimensions. The first one is the number of items in the data set.
	/// </summary>
	public long[] Dims = [];

	/// <summary> 
	/// The number of items in the data set. 
	/// </summary>
	public long Items => Dims[0];

	/// <summary> 
	/// The number of dimensions the data set has. 
	/// </summary>
	public int Rank => Dims.Length;

	/// <summary> 
	/// The number of elements of <see cref="Type"/> an item holds. 
	/// </summary>
	public long ItemSize => Rank switch
	{
		1 => 1,
		2 => Dims[1],
		_ => Dims[1] * Dims[2]
	};

	/// <summary> 
	/// The number of bytes an item takes up in memory. 
	/// </summary>
	public int ItemBytes => (int)(ItemSize * Marshal.SizeOf(Type));

	/// <summary>
	/// The display covers at most three dimensions, which matches the largest rank ItemSize counts.
	/// </summary>
	private string DebuggerDisplay => Rank switch
	{
		1 => $"{Name}: {Type.Name}[{Dims[0]}]",
		2 => $"{Name}: {Type.Name}[{Dims[0]}, {Dims[1]}]",
		_ => $"{Name}: {Type.Name}[{Dims[0]}, {Dims[1]}, {Dims[2]}]"
	};
}
