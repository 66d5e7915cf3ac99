using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Fenlano.Mscd.Client
{
/// <summary>
/// Shrinks rendered script, stylesheet or markup text with regular expressions; the result depends
/// on the order of the replacement steps, so reorder them with care.
/// </summary>
internal class MinifiedControlsHelper
{
    private static Regex stripJavaScriptComments = new Regex(
        @"/\*.+?\*/", RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex removeWhitespaceBetweenTags = new Regex(@">\s+<", RegexOptions.Compiled);
    private static readonly Regex removeLinebreaks = new Regex(@"\n\s+", RegexOptions.Compiled);
    // A string literal on one line, in double, single or back quotes.
    private const string stringLiteral = @"""(?:[^""\\\r\n]|\\.)*""|'(?:[^'\\\r\n]|\\.)*'|`(?:[^`\\\r\n]|\\.)*`";
    // A "//" comment after code, found by passing over escapes, string literals, one-line block
    // comments and any "/" or "*" that starts or ends no comment; a line that ends a block comment
    // keeps it.
    private static readonly Regex stripTrailingLineComment = new Regex(
        @"^((?:\\.|[^""'`/*\\]|" + stringLiteral + @"|/\*.*?\*/|/(?![/*])|\*(?!/))*)//(?!.*\*/).*$", RegexOptions.Compiled);

    /// <summary>
    /// Any content type without a case below comes back unchanged.
    /// </summary>
    internal static string Minify(StaticFile.ContentTypes contentType, string input)
    {
        switch (contentType) {
            case StaticFile.ContentTypes.JavaScript:
                // Puts each closing script tag on its own line after the script text has been
                // squeezed together.
                return MinifyJavaScript(input).Replace("</script>", "\n</script>");
            case StaticFile.ContentTypes.Stylesheet:
                return  MinifyStylesheet(input);
            case StaticFile.ContentTypes.Other:
                return MinifyHtml(input);
        }

        return input;
    }

    private static string MinifyHtml(string input) {
        // Runs of whitespace between tags become one space rather than nothing, so text split
        // across tags keeps its word break.
        input = removeWhitespaceBetweenTags.Replace(input, "> <");
        // A newline and the whitespace after it become one space, so text that goes on on the next
        // line keeps its word break; spaces inside a line stay as they are.
        input = removeLinebreaks.Replace(input, " ");

        return input;
    }

    private static string MinifyStylesheet(string input) {

        // Drops a tag name written directly before an id, so "div#menu" becomes "#menu"; letters
        // after a dot, dash or slash, as in ".nav#top" or "icons.svg#home", stay.
        string result = Regex.Replace (input, @"(?<![\w./-])[a-zA-Z]+#", "#");
        result = Regex.Replace (result, @"[\n\r]+\s*", string.Empty);
        result = Regex.Replace (result, @"\s+", " ");
        // Spaces beside punctuation are removed only after every whitespace run has been cut to
        // one space, so "a : b" becomes "a:b".
        result = Regex.Replace (result, @"\s?([:,;{}])\s?", "$1");
        result = result.Replace (";}", "}");
        // Drops the unit after a zero that follows a space or colon, so "margin: 0px" ends up as
        // "margin:0".
        result = Regex.Replace (result, @"([\s:]0)(px|pt|%|em)", "$1");
        // Comments are removed last, after whitespace was already squeezed, so text inside them is
        // reshaped first and then deleted.
        result = Regex.Replace (result, @"/\*[\d\D]*?\*/", string.Empty);

        return result;
    }

    private static string MinifyJavaScript(string body)
    {
        // Splitting on Environment.NewLine only breaks lines that use the server's own line
        // ending; text with other endings stays as one line.
        String[] bodyLines = body.Split (new [] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        StringBuilder sb = new StringBuilder(body.Length);

        foreach (var line in bodyLines)
        {
            string trimLine = stripTrailingLineComment.Replace(line, "$1").Trim();
            // A line whose trimmed text starts with "//" is dropped as a comment; a trailing "//"
            // comment after code on the same line was cut off above, so that no later step joins
            // the next line into it.
            if (trimLine.Length > 0 && !trimLine.StartsWith("//"))
            {
                sb.AppendLine(trimLine.Trim());
            }
        }
        // Block comments can span several lines, which is why the Singleline option lets "." match
        // newlines.
        body = stripJavaScriptComments.Replace (sb.ToString(), "");
	    // /* comment */ (not contents)
	    // uses RegexOptions.Singleline
	    body = Regex.Replace(body, @"/\*.*?\*/", string.Empty, RegexOptions.Compiled | RegexOptions.Singleline);
	    // leading white-space
	    body = Regex.Replace(body, @"^\s*", string.Empty, RegexOptions.Compiled | RegexOptions.Multiline);
	    // remove whitespace and new-lines from blocks of code
	    body = Regex.Replace (body, @"\s*[\r\n]", "\r\n", RegexOptions.Compiled | RegexOptions.ECMAScript);
	    // Whitespace around braces, commas and semicolons is dropped, except inside string
	    // literals.
	    body = ReplaceOutsideStrings(body, @"\s*{\s*", @"{", RegexOptions.Compiled | RegexOptions.ECMAScript);
	    body = ReplaceOutsideStrings(body, @"\s*,\s*", @",", RegexOptions.Compiled | RegexOptions.ECMAScript);
	    body = ReplaceOutsideStrings(body, @"\s*;\s*", @";", RegexOptions.Compiled | RegexOptions.ECMAScript);

	    // join a reserved word standing alone on its line with the following line
	    body = Regex.Replace (body, @"\n(?<=\b(abstract|boolean|break|byte|case|catch|char|class|const|continue|default|delete|do|double|else|extends|false|final|finally|float|for|function|goto|if|implements|import|in|instanceof|int|interface|long|native|new|null|package|private|protected|public|return|short|static|super|switch|synchronized|this|throw|throws|transient|true|try|typeof|var|void|while|with)\n)", " ", RegexOptions.Compiled | RegexOptions.ECMAScript);
	    // Without the Multiline option, "^" and "$" match only at the very start and end of the
	    // whole text.
	    body = Regex.Replace (body, @"^[\s]+|[ \f\r\t\v]+$", string.Empty);
        // keep a space between repeated + or - split over lines
        body = Regex.Replace (body, @"([+-])\n\1", "$1 $1");
	    // A single + or - at a line end joins the next line; a repeated pair was already kept
	    // apart by the step above.
	    body = Regex.Replace (body, @"([^+-][+-])\n", "$1");
	    // +
	    // minus surrounding whitespace
	    body = ReplaceOutsideStrings(body, @"([^+]) ?(\+)", "$1$2", RegexOptions.None);
	    // Together with the line above this drops one space on either side of a single "+", but
	    // never between two "+" signs, so "a + +b" keeps its meaning.
	    body = ReplaceOutsideStrings(body, @"(\+) ?([^+])", "$1$2", RegexOptions.None);
	    // -
	    // minus surrounding whitespace
	    body = ReplaceOutsideStrings(body, @"([^-]) ?(\-)", "$1$2", RegexOptions.None);
	    // Same rule for "-": one space on either side is dropped, but never between two "-" signs.
	    body = ReplaceOutsideStrings(body, @"(\-) ?([^-])", "$1$2", RegexOptions.None);

	    // remove unnecessary new-lines
	    body = Regex.Replace (body, @"\n([{}()[\],<>/*%&|^!~?:=.;+-])", "$1");
	    // Removes at most one whitespace character on either side of an operator or bracket, outside
	    // string literals.
	    body = ReplaceOutsideStrings (body, @"[ \f\r\t\v]?([\n\xFE\xFF/{}[\];,<>*%&|^!~?:=])[\f\r\t\v]?", "$1", RegexOptions.None);

	    // remove unnecessary new-line before mutliple statements of simple or block if, while, for control statements that have no braces
	    body = Regex.Replace(body, @"(\W(if|while|for)\([^{]*?\))\n", "$1");
	    // remove unnecessary new-lines between multiple nested control statements (have no braces)
	    body = Regex.Replace(body, @"(\W(if|while|for)\([^{]*?\))((if|while|for)\([^{]*?\))\n", "$1$3");

	    // An "else" that ends a statement or block keeps a space, not a newline, before the next
	    // statement.
	    body = Regex.Replace(body, @"([;}]else)\n", @"$1 ");

	    // remove whitespace between html tags
	    // characters mean html entities in script text context
	    body = Regex.Replace(body, @"(?<=[>])\s{2,}(?=[<])|(?<=[>])\s{2,}(?=&nbsp;)|(?<=&nbsp;)\s{2,}(?=[<])", string.Empty);
        // Result is still multi-line in places; only removals judged safe by the steps above were
        // made.
        return body;
    }

    /// <summary>
    /// Replaces the pattern everywhere but inside string literals, which are kept as they are.
    /// </summary>
    private static string ReplaceOutsideStrings(string input, string pattern, string replacement, RegexOptions options)
    {
        return Regex.Replace(input, "(?<literal>" + stringLiteral + ")|(?:" + pattern + ")",
            m => m.Groups["literal"].Success ? m.Value : m.Result(replacement), options);
    }

}
}
