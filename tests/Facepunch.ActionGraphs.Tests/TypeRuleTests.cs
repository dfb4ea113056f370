/*
 * Checks the type rules behind parameter matching. Either.CreateType and Either.Unwrap build and
 * take apart union types. IsAssignableToExtended decides whether one type can feed another, with
 * and without implicit conversions, and checks generic parameter constraints.
 */
using Facepunch.ActionGraphs;

namespace Facepunch.ActionGraphs.Tests;

public class TypeRuleTests
{
	[Fact]
	public void EitherUnionsAreFlatSortedAndDistinct()
	{
		// Duplicates collapse and members are ordered by full name: System.Int32 before
		// System.Single.
		Assert.Equal( typeof( Either<int, float> ), Either.CreateType( typeof( float ), typeof( int ), typeof( float ) ) );
		Assert.Equal( typeof( Either<double, int, float> ),
			Either.CreateType( typeof( Either<int, float> ), typeof( double ), typeof( int ).MakeByRefType() ) );
		// void and Null add nothing, so a single remaining type is returned without a union.
		Assert.Equal( typeof( int ), Either.CreateType( typeof( int ), typeof( void ), typeof( Null ) ) );
		// Signal wins over any other member.
		Assert.Equal( typeof( Signal ), Either.CreateType( typeof( int ), typeof( Signal ) ) );
		// With no members at all the result is DBNull.
		Assert.Equal( typeof( DBNull ), Either.CreateType() );

		// Already in full-name order: Byte, Char, Decimal, Double, Int16, Int32, Int64, Single,
		// String.
		Type[] nine = [typeof( byte ), typeof( char ), typeof( decimal ), typeof( double ), typeof( short ),
			typeof( int ), typeof( long ), typeof( float ), typeof( string )];
		var union = Either.CreateType( nine );

		// Nine members don't fit into eight flat generic arguments, yet Unwrap below still gives
		// back all nine in order.
		Assert.Equal( 8, union.GetGenericArguments().Length );
		Assert.Equal( nine, Either.Unwrap( union ) );
	}

	[Fact]
	public void EitherUnwrapsOnlyUnions()
	{
		Assert.True( typeof( Either<int, string> ).TryUnwrap( out var types ) );
		Assert.Equal( [typeof( int ), typeof( string )], types );
		Assert.False( typeof( int ).TryUnwrap( out _ ) );
		// The open generic definition doesn't count as a union.
		Assert.False( Either.IsEitherType( typeof( Either<,> ) ) );
		// A type that isn't a union unwraps to itself alone.
		Assert.Equal( [typeof( int )], Either.Unwrap( typeof( int ) ) );
	}

	/// <summary>
	/// Widening (int to long, int to object, DateTime to DateTimeOffset, element-wise arrays and
	/// lists) needs implicit conversions. Null fits nullable targets without them. Signal never
	/// fits object, and arrays of different rank never match.
	/// </summary>
	[Theory]
	[InlineData( typeof( int ), typeof( long ), true, true )]
	[InlineData( typeof( int ), typeof( long ), false, false )]
	[InlineData( typeof( long ), typeof( int ), true, false )]
	[InlineData( typeof( int ), typeof( object ), true, true )]
	[InlineData( typeof( int ), typeof( object ), false, false )]
	[InlineData( typeof( Signal ), typeof( object ), true, false )]
	[InlineData( typeof( Null ), typeof( string ), false, true )]
	[InlineData( typeof( Null ), typeof( int? ), false, true )]
	[InlineData( typeof( Null ), typeof( int ), true, false )]
	[InlineData( typeof( int ), typeof( Either<string, int> ), false, true )]
	[InlineData( typeof( double ), typeof( Either<string, int> ), true, false )]
	[InlineData( typeof( int[] ), typeof( long[] ), true, true )]
	[InlineData( typeof( int[] ), typeof( long[,] ), true, false )]
	[InlineData( typeof( List<int> ), typeof( IReadOnlyList<long> ), true, true )]
	[InlineData( typeof( List<int> ), typeof( IReadOnlyList<long> ), false, false )]
	[InlineData( typeof( DateTime ), typeof( DateTimeOffset ), true, true )]
	[InlineData( typeof( DateTime ), typeof( DateTimeOffset ), false, false )]
	public void IsAssignableToExtendedFollowsConversionRules( Type from, Type to, bool implicitConversions, bool expected )
	{
		Assert.Equal( expected, from.IsAssignableToExtended( to, implicitConversions ) );
	}

	[Fact]
	public void IsAssignableToExtendedChecksGenericParameterConstraints()
	{
		// Nullable<>'s T has the struct constraint, which excludes Nullable types themselves.
		var structParam = typeof( Nullable<> ).GetGenericArguments()[0];

		Assert.True( typeof( int ).IsAssignableToExtended( structParam ) );
		Assert.False( typeof( string ).IsAssignableToExtended( structParam ) );
		Assert.False( typeof( int? ).IsAssignableToExtended( structParam ) );
		// A null target type is never assignable.
		Assert.False( typeof( int ).IsAssignableToExtended( null ) );
	}
}
