namespace Facepunch.ActionGraphs;

/// <summary>
/// A method parameter whose input is evaluated each time <see cref="Value"/> is read, rather than once before the call.
/// </summary>
public sealed class Input<T>
{
	private readonly Func<T> _getValue;

	internal Input( Func<T> getValue )
	{
		_getValue = getValue;
	}

	/// <summary>
	/// Evaluates the input.
	/// </summary>
	public T Value => _getValue();
}
