using System.Collections;

namespace Facepunch.ActionGraphs;

/// <summary>
/// A snapshot of a collection, safe to enumerate while the source changes.
/// </summary>
internal sealed class ConcurrentSafeList<T>( IEnumerable<T> items ) : IEnumerable<T>
{
	private readonly T[] _items = items.ToArray();

	public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
