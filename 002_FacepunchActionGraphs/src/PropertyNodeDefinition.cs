/*
 * Resolves a property or field by name for an accessor node, then builds the expression that reads
 * or assigns it. The required "_name" gives the member name. The type to search is "_type" when
 * set, otherwise the type currently linked to the target input. The type loader looks for a
 * property first and falls back to a field. Read and write access need a public accessor where
 * reflection checks one, and the type loader must also allow it. Once a member resolves, the
 * binding drops the target input for a static member or retypes it to the member's declaring type.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using Facepunch.ActionGraphs.Compilation;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Gets or modifies the property or field "_name" of the "_target" input or of the static type "_type",
/// as allowed by the library's <see cref="ITypeLoader"/>.
/// </summary>
internal sealed class PropertyNodeDefinition : AccessorNodeDefinition<MemberInfo>
{
	public static PropertyDefinition TypeProperty { get; } = new( "_type", typeof( Type ), PropertyFlags.None,
		new DisplayInfo( "Declaring Type", "Type containing the property, if not the type of the target." ) );

	public static PropertyDefinition NameProperty { get; } = new( "_name", typeof( string ), PropertyFlags.Required,
		new DisplayInfo( "Property Name", "Name of the property or field to get or set." ) );

	public static InputDefinition TargetInput { get; } = InputDefinition.Target( typeof( object ), null, "Target",
		"Object to get or set the property of." ) with { Flags = InputFlags.Target };

	public PropertyNodeDefinition( NodeLibrary nodeLibrary ) : base( nodeLibrary, "property" )
	{
		DefaultBinding = DefaultBinding.With( new DisplayInfo( "Property", "Gets or sets the value of a property." ) )
			.With( TypeProperty, NameProperty, TargetInput );
	}

	protected override bool TryResolveMember( BindingSurface surface, AssignmentKind? kind,
		[NotNullWhen( true )] out MemberInfo member, List<NodeBinding.ValidationMessage> outMessages )
	{
		member = null!;

		// An unset name returns false without adding a message: the property is required, so no
		// default stands in.
		if ( !NameProperty.TryGetValue<string>( surface.Properties, out var name ) )
			return false;

		// "_type" takes precedence over the linked target. For example, with "_type" set to Math
		// and a string target linked, the member is looked up on Math.
		var type = TypeProperty.GetValueOrDefault<Type>( surface.Properties )
			?? surface.InputTypes.GetValueOrDefault( TargetInput.Name );

		if ( type is null )
		{
			outMessages.Add( new NodeBinding.ValidationMessage( TypeProperty, MessageLevel.Error,
				$"Either '{TargetInput.Name}' or '{TypeProperty.Name}' must be provided." ) );
			return false;
		}

		// The cast to MemberInfo gives both lookups one type, so the ?? can fall back from a
		// property to a field.
		member = (MemberInfo?)NodeLibrary.TypeLoader.GetProperty( type, name ) ?? NodeLibrary.TypeLoader.GetField( type, name );

		if ( member is null )
		{
			outMessages.Add( new NodeBinding.ValidationMessage( NameProperty, MessageLevel.Error,
				$"Unable to find property '{name}' on '{type}'." ) );
			return false;
		}

		return true;
	}

	/// <summary>
	/// A property's staticness comes from its getter, or from its setter when there is no getter.
	/// Any other member kind counts as instance.
	/// </summary>
	private static bool IsStatic( MemberInfo member ) => member switch
	{
		PropertyInfo property => (property.GetMethod ?? property.SetMethod)!.IsStatic,
		FieldInfo field => field.IsStatic,
		_ => false
	};

	protected override Type GetMemberType( MemberInfo member ) => member switch
	{
		PropertyInfo property => property.PropertyType,
		FieldInfo field => field.FieldType,
		_ => throw new ArgumentException( $"Unsupported member '{member}'.", nameof( member ) )
	};

	/// <summary>
	/// GetGetMethod() with no arguments returns only a public getter, so a property with a
	/// non-public getter is not readable.
	/// </summary>
	protected override bool CanRead( MemberInfo member ) => member switch
	{
		PropertyInfo property => property.GetGetMethod() is not null && NodeLibrary.TypeLoader.CanRead( property ),
		FieldInfo field => NodeLibrary.TypeLoader.CanRead( field ),
		_ => false
	};

	/// <summary>
	/// Readonly (init-only) and const (literal) fields are rejected before the type loader is
	/// asked.
	/// </summary>
	protected override bool CanWrite( MemberInfo member ) => member switch
	{
		PropertyInfo property => property.GetSetMethod() is not null && NodeLibrary.TypeLoader.CanWrite( property ),
		FieldInfo field => !field.IsInitOnly && !field.IsLiteral && NodeLibrary.TypeLoader.CanWrite( field ),
		_ => false
	};

	protected override DisplayInfo GetDisplayInfo( MemberInfo member ) => DisplayInfo.FromAttributes( member, member.Name.ToTitleCase() );

	protected override IEnumerable<Attribute> GetCustomAttributes( MemberInfo member ) => member.GetCustomAttributes( true ).OfType<Attribute>();

	protected override NodeBinding OnBind( BindingSurface surface )
	{
		var binding = base.OnBind( surface );

		// A resolved member decides the target: none for a static member, else one of its declaring type.
		return binding.Target is BindingTarget { Member: var member }
			? IsStatic( member )
				? binding.Without( TargetInput )
				: binding.Replace( InputDefinition.Target( member.DeclaringType!, null, TargetInput.Display.Title!,
					TargetInput.Display.Description! ) )
			: binding;
	}

	protected override Expression BuildAccessExpression( INodeExpressionBuilder builder, MemberInfo member )
	{
		// A static member gets a null instance expression, which MakeMemberAccess treats as static
		// access. An instance member reads the target input's value.
		return Expression.MakeMemberAccess( IsStatic( member ) ? null : builder.GetInputValue( TargetInput.Name ), member );
	}
}
