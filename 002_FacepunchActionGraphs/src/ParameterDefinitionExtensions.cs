/*
 * Edits ordered lists of parameter definitions by returning a new collection instead of changing
 * the input. Replace, With and Without find counterparts through AreMatching, which pairs an input
 * target only with another target and everything else by name. With also uses CompareOrder to
 * place new entries, keeping signals first and, among inputs, targets next.
 */
namespace Facepunch.ActionGraphs;

public static class ParameterDefinitionExtensions
{
	static bool AreMatching<T>( T a, T b ) where T : IParameterDefinition
	{
		if ( a is InputDefinition aInput && b is InputDefinition bInput )
		{
			// A target input matches any other target input whatever the names, and never a
			// non-target of the same name.
			if ( aInput.IsTarget || bInput.IsTarget )
			{
				return aInput.IsTarget && bInput.IsTarget;
			}
		}

		return a.Name == b.Name;
	}

	static int CompareOrder<T>( T paramA, T paramB ) where T : IParameterDefinition
	{
		if ( paramA is InputDefinition a && paramB is InputDefinition b )
		{
			// The negation puts signals first: for a plain input a against a signal b,
			// false.CompareTo(true) is -1, negated to 1, so a sorts after b.
			var signalComparison = -a.IsSignal.CompareTo( b.IsSignal );
			if ( signalComparison != 0 )
				return signalComparison;

			var targetComparison = -a.IsTarget.CompareTo( b.IsTarget );
			if ( targetComparison != 0 )
				return targetComparison;
		}

		if ( paramA is OutputDefinition c && paramB is OutputDefinition d )
		{
			var signalComparison = -c.IsSignal.CompareTo( d.IsSignal );
			if ( signalComparison != 0 )
				return signalComparison;
		}

		return 0;
	}

	/// <summary>
	/// Replace occurrences of old parameters in <paramref name="parameters"/> with new parameters.
	/// </summary>
	public static IReadOnlyCollection<T> Replace<T>( this IEnumerable<T> parameters, params T[] replacements ) where T : IParameterDefinition
	{
		// Replacements that match nothing are dropped, not appended.
		return parameters.Select( x => replacements.FirstOrDefault( y => AreMatching( y, x ) ) is { } match ? match : x ).ToArray();
	}

	/// <summary>
	/// Update and add parameters in <paramref name="parameters"/> with new parameters.
	/// </summary>
	public static IReadOnlyCollection<T> With<T>( this IEnumerable<T> parameters, params T[] newParameters ) where T : IParameterDefinition
	{
		var result = new List<T>( parameters );

		foreach ( var parameter in newParameters )
		{
			var index = result.FindIndex( x => AreMatching( parameter, x ) );
			if ( index != -1 )
			{
				result[index] = parameter;
			}
			else
			{
				// Inserts before the first entry that ranks after the new one; a signal input
				// added to [target, plain] goes to index 0, while a plain input ties with
				// everything and is appended.
				var insertAt = result.FindIndex( x => CompareOrder( x, parameter ) > 0 );
				if ( insertAt == -1 )
				{
					result.Add( parameter );
				}
				else
				{
					result.Insert( insertAt, parameter );
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Remove parameters from <paramref name="parameters"/> that are in <paramref name="excluded"/>. 
	/// </summary>
	public static IReadOnlyCollection<T> Without<T>( this IEnumerable<T> parameters, params T[] excluded ) where T : IParameterDefinition
	{
		return parameters.Where( x => !excluded.Any( y => AreMatching( y, x ) ) ).ToArray();
	}

	public static IReadOnlyCollection<T> Concat<T>( this IEnumerable<T> a, params T[] b )
	{
		// AsEnumerable keeps this call from binding back to this same params overload.
		return a.Concat( b.AsEnumerable() ).ToArray();
	}
}
