// Stand-in for the game engine: the static helper that generated render code calls for attributes.
using Microsoft.AspNetCore.Components.Rendering;

namespace Microsoft.AspNetCore.Components;

public static class RazorExtensions
{
	public static void AddAttribute( this RenderTreeBuilder builder, int sequence, string name, object value ) =>
		builder.AddAttribute( sequence, name, value );
}
