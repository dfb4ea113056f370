using System.Linq.Expressions;
using Facepunch.ActionGraphs;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs.Tests;

public class ExpressionExtensionTests
{
	private static object? Run( Expression expression ) =>
		Expression.Lambda<Func<object?>>( Expression.Convert( expression, typeof( object ) ) ).Compile()();

	[Theory]
	[InlineData( typeof( int ), 3, typeof( long ), 3L )]
	[InlineData( typeof( float ), 1.5f, typeof( double ), 1.5d )]
	[InlineData( typeof( int ), 3, typeof( object ), 3 )]
	[InlineData( typeof( object ), 3, typeof( int ), 3 )]
	[InlineData( typeof( int ), 3, typeof( int? ), 3 )]
	[InlineData( typeof( int ), 3, typeof( Either<string, int> ), 3 )]
	public void CoerceWidensBoxesAndUnboxes( Type from, object value, Type to, object expected )
	{
		var coerced = Expression.Constant( value, from ).Coerce( to );

		Assert.Equal( Either.IsEitherType( to ) ? typeof( object ) : to, coerced.Type );
		Assert.Equal( expected, Run( coerced ) );
	}

	[Fact]
	public void CoerceUsesImplicitOperatorsAndConvertsArrayElements()
	{
		var date = new DateTime( 2024, 5, 6 );

		Assert.Equal( new DateTimeOffset( date ), Run( Expression.Constant( date ).Coerce( typeof( DateTimeOffset ) ) ) );
		Assert.Equal( new[] { 1L, 2L }, Run( Expression.Constant( new[] { 1, 2 } ).Coerce( typeof( long[] ) ) ) );
	}

	[Fact]
	public async Task AsyncPartsContinueAsTasks()
	{
		var tripled = Expression.Constant( Task.FromResult( 2 ) )
			.ContinueWithResult( x => Expression.Multiply( x, Expression.Constant( 3 ) ), "Triple" );

		Assert.Equal( 6, await Expression.Lambda<Func<Task<int>>>( tripled ).Compile()() );

		// Every branch of a switch must have the same type once any is a task.
		Assert.Equal( typeof( Task ), Expression.Empty().ToTaskExpression().Type );
	}
}
