// Stand-in for the game engine: the render tree builder that BuildRenderTree (written by hand or compiled from
// .razor files) calls. It makes panels at once: elements become Panels ("label" a Label) under the open
// element, text becomes Labels, markup strings are parsed into panels too. "class" and "style" attributes set
// the panel's classes and style; delegate attributes (onclick, onmousedown, ...) are kept on the panel.
using System.Net;
using System.Text.RegularExpressions;
using Sandbox.UI;

namespace Microsoft.AspNetCore.Components.Rendering;

public sealed class RenderTreeBuilder
{
	private static readonly HashSet<string> VoidElements = new( StringComparer.OrdinalIgnoreCase ) { "br", "hr", "img", "input" };

	private readonly Stack<Panel> open = new();
	private readonly HashSet<Label> texts = new();

	/// <summary>Builds under <paramref name="root"/>, which a top-level "root" element stands for.</summary>
	internal RenderTreeBuilder( Panel root ) => open.Push( root );

	private Panel Current => open.Peek();

	public void OpenElement( int sequence, string elementName, object key = null )
	{
		if ( open.Count == 1 && elementName == "root" )
		{
			open.Push( Current );
			return;
		}

		var panel = elementName == "label" ? new Label() : new Panel();
		panel.ElementName = elementName;
		panel.Built = true;
		panel.Parent = Current;
		open.Push( panel );
	}

	public void CloseElement()
	{
		if ( open.Count > 1 )
			open.Pop();
	}

	public void AddAttribute( int sequence, string name, string value ) => SetAttribute( name, value );

	public void AddAttribute( int sequence, string name, object value ) => SetAttribute( name, value );

	public void AddAttribute( int sequence, string name, Action value ) => SetAttribute( name, value );

	public void AddAttribute<T>( int sequence, string name, Action<T> value ) => SetAttribute( name, value );

	public void AddContent( int sequence, string textContent ) => AddText( textContent );

	public void AddContent( int sequence, object textContent ) => AddText( textContent?.ToString() );

	/// <summary>Parses a run of static HTML (elements, class/style attributes, text) into panels.</summary>
	public void AddMarkupContent( int sequence, string markupContent )
	{
		var depth = open.Count;
		var markup = markupContent ?? "";
		var i = 0;
		while ( i < markup.Length )
		{
			if ( markup[i] != '<' )
			{
				var end = markup.IndexOf( '<', i );
				end = end < 0 ? markup.Length : end;
				AddText( WebUtility.HtmlDecode( markup[i..end] ) );
				i = end;
			}
			else if ( string.CompareOrdinal( markup, i, "<!--", 0, 4 ) == 0 )
			{
				var end = markup.IndexOf( "-->", i, StringComparison.Ordinal );
				i = end < 0 ? markup.Length : end + 3;
			}
			else if ( i + 1 < markup.Length && markup[i + 1] == '/' )
			{
				var end = markup.IndexOf( '>', i );
				i = end < 0 ? markup.Length : end + 1;
				if ( open.Count > depth )
					open.Pop();
			}
			else
			{
				i = ReadTag( markup, i + 1 );
			}
		}
		while ( open.Count > depth )
			open.Pop();
	}

	/// <summary>Hands the panel of the open element to <paramref name="setter"/>.</summary>
	public void AddReferenceCapture<T>( int sequence, T value, Action<T> setter )
	{
		if ( Current is T panel )
			setter( panel );
	}

	/// <summary>Source positions of generated code: not needed here.</summary>
	public void AddLocation( string file, int line, int column )
	{
	}

	/// <summary>Style sheets: nothing is drawn, so they are not read.</summary>
	public void AddStyleDefinitions( int sequence, string styles )
	{
	}

	private void SetAttribute( string name, object value )
	{
		switch ( value )
		{
			case Delegate handler:
				Current.SetEvent( name, handler );
				break;
			case null:
				break;
			default:
				if ( name == "class" )
					Current.SetClassAttribute( value.ToString() );
				else if ( name == "style" )
					Current.Style.Parse( value.ToString() );
				break;
		}
	}

	/// <summary>
	/// Text with its white space collapsed to single spaces. It joins the text of the open label, or the text
	/// added just before it in the same element; <see cref="Finish"/> trims it.
	/// </summary>
	private void AddText( string text )
	{
		text = Regex.Replace( text ?? "", @"\s+", " " );
		var label = Current as Label
			?? (Current.Children.LastOrDefault() is Label { Built: true, ElementName: null } last ? last : null);
		if ( label is null )
		{
			if ( text.Trim().Length == 0 )
				return;
			label = new Label { Built = true, Parent = Current };
		}
		label.Text += text;
		texts.Add( label );
	}

	/// <summary>Trims the text of the labels this build wrote to.</summary>
	internal void Finish()
	{
		foreach ( var label in texts )
			label.Text = label.Text.Trim();
	}

	/// <summary>Reads an opening tag from just after its '&lt;' and opens its element; returns the index after '&gt;'.</summary>
	private int ReadTag( string markup, int i )
	{
		var start = i;
		while ( i < markup.Length && !char.IsWhiteSpace( markup[i] ) && markup[i] != '>' && markup[i] != '/' )
			i++;
		OpenElement( 0, markup[start..i] );

		var selfClosing = false;
		while ( i < markup.Length && markup[i] != '>' )
		{
			if ( markup[i] == '/' || char.IsWhiteSpace( markup[i] ) )
			{
				selfClosing = markup[i] == '/';
				i++;
				continue;
			}
			var nameStart = i;
			while ( i < markup.Length && markup[i] != '=' && markup[i] != '>' && markup[i] != '/' && !char.IsWhiteSpace( markup[i] ) )
				i++;
			var name = markup[nameStart..i];
			var value = "";
			if ( i < markup.Length && markup[i] == '=' )
			{
				i++;
				var quote = i < markup.Length && markup[i] is '"' or '\'' ? markup[i++] : ' ';
				var valueStart = i;
				while ( i < markup.Length && markup[i] != quote && !(quote == ' ' && markup[i] == '>') )
					i++;
				value = WebUtility.HtmlDecode( markup[valueStart..i] );
				if ( quote != ' ' && i < markup.Length )
					i++;
			}
			SetAttribute( name, value );
		}

		if ( selfClosing || VoidElements.Contains( Current.ElementName ) )
			CloseElement();
		return Math.Min( i + 1, markup.Length );
	}
}
