// Stand-in for the game engine: copies the [Property] values of a component into its clone.
using System.Collections;
using System.Reflection;

namespace Sandbox;

internal static class PropertyCopier
{
	/// <summary>
	/// Objects and components found in <paramref name="map"/> (the cloned hierarchy) become their copies; lists
	/// and arrays are copied with their elements mapped the same way; other values are shared.
	/// </summary>
	public static void Copy( Component source, Component target, Dictionary<object, object> map )
	{
		for ( var type = source.GetType(); type != typeof( Component ); type = type.BaseType )
		{
			foreach ( var property in type.GetProperties( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) )
			{
				if ( property.GetIndexParameters().Length > 0 || property.GetCustomAttribute<PropertyAttribute>() is null )
					continue;
				if ( property.GetSetMethod( true ) is null || property.GetGetMethod( true ) is null )
					continue;
				property.SetValue( target, Map( property.GetValue( source ), map ) );
			}
		}
	}

	private static object Map( object value, Dictionary<object, object> map )
	{
		switch ( value )
		{
			case null:
				return null;
			case GameObject or Component:
				return map.TryGetValue( value, out var copy ) ? copy : value;
			case Array array:
				var newArray = Array.CreateInstance( array.GetType().GetElementType(), array.Length );
				for ( var i = 0; i < array.Length; i++ )
					newArray.SetValue( Map( array.GetValue( i ), map ), i );
				return newArray;
			case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof( List<> ):
				var newList = (IList)Activator.CreateInstance( value.GetType() );
				foreach ( var item in list )
					newList.Add( Map( item, map ) );
				return newList;
			default:
				return value;
		}
	}
}
