using System.Linq.Expressions;
using System.Reflection;

namespace Facepunch.ActionGraphs.Compilation;

/// <summary>
/// Helpers for building the expressions of compiled graphs, where any part may be synchronous or return a <see cref="Task"/>.
/// </summary>
internal static class ExpressionExtensions
{
	private static MethodInfo GetHelper( string name ) =>
		typeof( ExpressionExtensions ).GetMethod( name, BindingFlags.NonPublic | BindingFlags.Static )!;

	/// <summary>
	/// Name of lambdas built for <paramref name="node"/>, as seen in stack traces.
	/// </summary>
	public static string GetLambdaName( this Node node, string? suffix = null )
	{
		return suffix is null ? node.StackTraceIdentifier : $"{node.StackTraceIdentifier}.{suffix}";
	}

	/// <inheritdoc cref="GetLambdaName(Node,string?)"/>
	public static string GetLambdaName( this Node.Output output )
	{
		return output.StackTraceIdentifier;
	}

	public static bool IsTaskExpression( this Expression expression )
	{
		return expression.Type.IsTaskType();
	}

	public static Expression AssertNotTaskExpression( this Expression expression )
	{
		Helpers.Assert( !expression.IsTaskExpression(), "Expected a synchronous expression." );
		return expression;
	}

	/// <summary>
	/// A <see cref="Task"/> expression: tasks as they are, anything else run and followed by a completed task.
	/// </summary>
	public static Expression ToTaskExpression( this Expression expression )
	{
		if ( expression.Type == typeof( Task ) )
			return expression;

		return expression.IsTaskExpression()
			? Expression.Convert( expression, typeof( Task ) )
			: Expression.Block( expression, Expression.Constant( Task.CompletedTask, typeof( Task ) ) );
	}

	/// <summary>
	/// A <see cref="Task{TResult}"/> expression giving a <paramref name="resultType"/> value.
	/// </summary>
	public static Expression ToTaskWithResultExpression( this Expression expression, Type resultType )
	{
		if ( expression.Type.IsTaskWithResultType( out var type ) )
		{
			return type == resultType
				? expression
				: expression.ContinueWithResult( x => x.Coerce( resultType ), "Coerce" );
		}

		Helpers.Assert( !expression.IsTaskExpression(), "Expected a task with a result." );

		return Expression.Call( typeof( Task ).GetMethod( nameof( Task.FromResult ) )!.MakeGenericMethod( resultType ),
			expression.Coerce( resultType ) );
	}

	/// <summary>
	/// Runs <paramref name="expression"/>, then <paramref name="next"/>. If the first returns a task, it is
	/// awaited first, and <paramref name="next"/> becomes a lambda named <paramref name="lambdaName"/>.
	/// </summary>
	public static Expression ContinueWith( this Expression expression, Expression next, string lambdaName )
	{
		if ( !expression.IsTaskExpression() )
			return Expression.Block( expression, next );

		if ( next.Type == typeof( void ) || next.IsTaskExpression() && !next.Type.IsTaskWithResultType( out _ ) )
		{
			return Expression.Call( GetHelper( nameof( ContinueWithAsync ) ), expression.ToTaskExpression(),
				Expression.Lambda<Func<Task>>( next.ToTaskExpression(), lambdaName, [] ) );
		}

		var resultType = next.Type.IsTaskWithResultType( out var type ) ? type : next.Type;
		var lambda = Expression.Lambda( typeof( Func<> ).MakeGenericType( typeof( Task<> ).MakeGenericType( resultType ) ),
			next.ToTaskWithResultExpression( resultType ), lambdaName, [] );

		return Expression.Call( GetHelper( nameof( ContinueWithResultAsync ) ).MakeGenericMethod( resultType ),
			expression.ToTaskExpression(), lambda );
	}

	/// <summary>
	/// Passes the value of <paramref name="expression"/> to <paramref name="next"/>. If it's a <see cref="Task{TResult}"/>,
	/// it is awaited first, and the continuation becomes a lambda named <paramref name="lambdaName"/>.
	/// </summary>
	/// <param name="isNotAsync">The continuation's own result is never awaited.</param>
	public static Expression ContinueWithResult( this Expression expression, Func<Expression, Expression> next,
		string lambdaName, bool isNotAsync = false )
	{
		if ( !expression.Type.IsTaskWithResultType( out var valueType ) )
			return next( expression );

		var value = Expression.Parameter( valueType, "result" );
		var body = next( value );

		if ( !isNotAsync && body.IsTaskExpression() )
		{
			var resultType = body.Type.IsTaskWithResultType( out var type ) ? type : null;
			var helper = resultType is null
				? GetHelper( nameof( AwaitThenAwaitAsync ) ).MakeGenericMethod( valueType )
				: GetHelper( nameof( AwaitThenAwaitResultAsync ) ).MakeGenericMethod( valueType, resultType );
			var lambdaType = typeof( Func<,> ).MakeGenericType( valueType, resultType is null ? typeof( Task ) : body.Type );

			return Expression.Call( helper, expression,
				Expression.Lambda( lambdaType, resultType is null ? body.ToTaskExpression() : body, lambdaName, [value] ) );
		}

		if ( body.Type == typeof( void ) )
		{
			return Expression.Call( GetHelper( nameof( AwaitThenRunAsync ) ).MakeGenericMethod( valueType ), expression,
				Expression.Lambda( typeof( Action<> ).MakeGenericType( valueType ), body, lambdaName, [value] ) );
		}

		return Expression.Call( GetHelper( nameof( AwaitThenRunResultAsync ) ).MakeGenericMethod( valueType, body.Type ), expression,
			Expression.Lambda( typeof( Func<,> ).MakeGenericType( valueType, body.Type ), body, lambdaName, [value] ) );
	}

	/// <summary>
	/// Converts <paramref name="expression"/> to <paramref name="type"/>: numeric and user-defined conversions, boxing
	/// and unboxing, and arrays element by element. Union types (<see cref="Either"/>) are held as <see cref="object"/>.
	/// </summary>
	public static Expression Coerce( this Expression expression, Type type )
	{
		if ( Either.IsEitherType( type ) )
			type = typeof( object );

		if ( expression.Type == type )
			return expression;

		if ( Either.IsEitherType( expression.Type ) )
			expression = Expression.Convert( expression, typeof( object ) );

		if ( expression.Type.IsSZArray && type.IsSZArray && !expression.Type.IsAssignableTo( type ) )
		{
			var from = expression.Type.GetElementType()!;
			var to = type.GetElementType()!;
			var item = Expression.Parameter( from, "item" );

			return Expression.Call( typeof( Array ).GetMethod( nameof( Array.ConvertAll ) )!.MakeGenericMethod( from, to ),
				expression, Expression.Lambda( typeof( Converter<,> ).MakeGenericType( from, to ), item.Coerce( to ), item ) );
		}

		return expression.Type == type ? expression : Expression.Convert( expression, type );
	}

	/// <summary>
	/// Runs <paramref name="expressions"/> in order.
	/// </summary>
	public static Expression ToExpression( this IEnumerable<Expression> expressions )
	{
		var list = expressions.ToArray();

		return list.Length switch
		{
			0 => Expression.Empty(),
			1 => list[0],
			_ => Expression.Block( list )
		};
	}

	/// <summary>
	/// Creates a dictionary of the given values, as an <see cref="IReadOnlyDictionary{TKey,TValue}"/> of
	/// <paramref name="valueType"/> (by default <see cref="object"/>).
	/// </summary>
	public static Expression ToExpression( this IReadOnlyDictionary<string, Expression> values, Type? valueType = null )
	{
		valueType ??= typeof( object );

		var dictType = typeof( Dictionary<,> ).MakeGenericType( typeof( string ), valueType );
		var add = dictType.GetMethod( nameof( Dictionary<string, object>.Add ) )!;

		return Expression.Convert(
			Expression.ListInit( Expression.New( dictType ),
				values.Select( x => Expression.ElementInit( add, Expression.Constant( x.Key ), x.Value.Coerce( valueType ) ) ) ),
			typeof( IReadOnlyDictionary<,> ).MakeGenericType( typeof( string ), valueType ) );
	}

	/// <summary>
	/// Reads <paramref name="key"/> from a dictionary of objects, converted to <paramref name="type"/>. A missing key
	/// gives <paramref name="defaultValue"/>, or throws if there is none.
	/// </summary>
	public static Expression ReadFromDictionaryExpression( this Expression dict, string key, Type type,
		Expression? defaultValue = null )
	{
		var dictType = typeof( IReadOnlyDictionary<string, object> );
		var value = Expression.Variable( typeof( object ), key );

		var missing = defaultValue?.Coerce( type ) ?? Expression.Throw(
			Expression.New( typeof( KeyNotFoundException ).GetConstructor( [typeof( string )] )!,
				Expression.Constant( $"Missing value for '{key}'." ) ), type );

		return Expression.Block( type, [value],
			Expression.Condition(
				Expression.Call( dict.Coerce( dictType ), dictType.GetMethod( "TryGetValue" )!, Expression.Constant( key ), value ),
				value.Coerce( type ),
				missing,
				type ) );
	}

	private static async Task ContinueWithAsync( Task first, Func<Task> next )
	{
		await first;
		await next();
	}

	private static async Task<T> ContinueWithResultAsync<T>( Task first, Func<Task<T>> next )
	{
		await first;
		return await next();
	}

	private static async Task AwaitThenRunAsync<T>( Task<T> task, Action<T> next )
	{
		next( await task );
	}

	private static async Task<TResult> AwaitThenRunResultAsync<T, TResult>( Task<T> task, Func<T, TResult> next )
	{
		return next( await task );
	}

	private static async Task AwaitThenAwaitAsync<T>( Task<T> task, Func<T, Task> next )
	{
		await next( await task );
	}

	private static async Task<TResult> AwaitThenAwaitResultAsync<T, TResult>( Task<T> task, Func<T, Task<TResult>> next )
	{
		return await next( await task );
	}
}
