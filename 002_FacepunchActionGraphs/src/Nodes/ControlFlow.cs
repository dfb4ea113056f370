using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Facepunch.ActionGraphs.Nodes;

/// <summary>
/// Provides nodes for flow control and other related tasks.
/// </summary>
public static class ControlFlow
{
	public delegate Task Body();

	/// <summary>
	/// Fires the <i>body</i> output for each item in <i>enumerable</i>.
	/// </summary>
	[Node( "foreach", InheritAsync = true )]
	[Description( "Fires the <i>body</i> output for each item in <i>enumerable</i>." )]
	[Group( "Control Flow" )]
	[Icon( "format_list_bulleted" )]
	[Tags( "common", "loops" )]
	public static async Task ForEach<T>( IEnumerable<T> enumerable, ForEachBody<T> body )
	{
		var index = 0;

		foreach ( var value in enumerable.ToArray() )
		{
			await body( value, index++ );
		}
	}

	public delegate Task ForEachBody<in T>( [Description( "Current element." )] T value,
		[Description( "Index of the element in the enumerable." )] int index );

	/// <summary>
	/// Runs the <i>body</i> output for each number in a range.
	/// </summary>
	[Node( "forrange", InheritAsync = true )]
	[Description( "Runs the <i>body</i> output for each number in a range." )]
	[Group( "Control Flow" )]
	[Icon( "format_list_numbered" )]
	[Tags( "common", "loops" )]
	public static async Task ForRange( ForRangeBody body, int count, int start = 0, int increment = 1 )
	{
		for ( int i = 0; i < count; i++ )
		{
			await body( start + increment * i );
		}
	}

	public delegate Task ForRangeBody( [Description( "Current value in the range." )] int value );
}
