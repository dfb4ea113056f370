/*
 * Turns identifier-like text into spaced, title-cased display text. One pass over the characters
 * fills a buffer, emitting a single space at separators and word boundaries. The result is then
 * trimmed and given the current culture's title casing.
 */
using System.Globalization;
using System.Text;

namespace Facepunch.ActionGraphs;

internal static class StringExtensions
{
    public static string ToTitleCase( this string? source )
    {
        // Null yields an empty string rather than throwing.
        if ( source is null )
            return "";

        var sb = new StringBuilder();
        // True at a word start, so runs of separators emit one space and leading separators emit
        // none.
        var isNewWord = true;

        // Loop through each character, starting a new word wherever it's separated
        // by punctuation, whitespace, a lower-to-upper case change or a run of digits

        for ( var i = 0; i < source.Length; ++i )
        {
            var c = source[i];
            switch ( c )
            {
                // treat as space
                case '\t':
                case '\n':
                case ' ':
                case '.':
                case '_':
                    if ( isNewWord )
                        continue;

                    isNewWord = true;
                    sb.Append( ' ' );
                    break;
                // depends on the characters around it
                case '-':
                {
                    // A dash at either end acts as a separator, adding a space only if one was not
                    // just emitted.
                    if ( i == 0 || i >= source.Length - 1 )
                    {
                        // at the start or end, treat as space
                        if ( !isNewWord )
                        {
                            isNewWord = true;
                            sb.Append( ' ' );
                        }

                        break;
                    }

                    // Allow "CheckCache-345"
                    if ( char.IsDigit( source[i - 1] ) && char.IsDigit( source[i + 1] ) )
                    {
                        // A dash between digits is kept and counts as a word start, so "10-20"
                        // stays "10-20" with no space added before the 2.
                        isNewWord = true;
                        sb.Append( '-' );
                        break;
                    }

                    // Otherwise strip and capitalize
                    if ( !isNewWord )
                    {
                        isNewWord = true;
                        sb.Append( ' ' );
                    }

                    break;
                }
                default:
                    {
                        if ( i > 0 )
                        {
                            var prev = source[i - 1];

                            // Splits "fooBar" into "foo Bar" and "item2" into "item 2"; a digit
                            // right after a separator or another digit gets no extra space.
                            if ( char.IsUpper( c ) && char.IsLower( prev ) || 
                                    char.IsDigit( c ) && !char.IsDigit( prev ) && !isNewWord )
                            {
                                sb.Append( ' ' );
                            }
                        }

                        // Other whitespace such as a carriage return is copied as is but still
                        // marks a word start.
                        isNewWord = char.IsWhiteSpace( c );
                        sb.Append( c );
                        break;
                    }
            }
        }

        // Trim drops the space left by a trailing separator, then each word is capitalized, e.g.
        // "check_cache" becomes "Check Cache".
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase( sb.ToString().Trim() );
    }
}
