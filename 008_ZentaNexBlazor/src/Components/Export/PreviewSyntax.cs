namespace ZentaNex.Blazor.Components.Export;

using System;
using System.Collections.Generic;

/// <summary>One run of preview text sharing a lexical class.</summary>
/// <param name="Class">The CSS token class (<see cref="PreviewSyntax"/>), or empty for plain text.</param>
/// <param name="Text">The run itself. Concatenating every run of a line reproduces that line.</param>
public sealed record PreviewToken(string Class, string Text);

/// <summary>
/// A small purpose-built lexer for the export preview: <see cref="Turtle"/>, <see cref="Json"/> and
/// <see cref="Xml"/> only, produced a line at a time because that is how the preview is rendered.
/// </summary>
public static class PreviewSyntax
{
    /// <summary>The CSS class for an XML name.</summary>
    public const string Tag = "tok-tag";

    /// <summary>The CSS class for an attribute name, including a prefix.</summary>
    public const string Attribute = "tok-attr";

    /// <summary>The CSS class for a quoted string.</summary>
    public const string Text = "tok-str";

    /// <summary>The CSS class for anything that names rather than carries a value: a JSON object
    /// key, a Turtle prefix and the keyword <c>a</c>.</summary>
    public const string Key = "tok-key";

    /// <summary>The CSS class for a number.</summary>
    public const string Number = "tok-num";

    /// <summary>The CSS class for a comment.</summary>
    public const string Comment = "tok-cmt";

    /// <summary>The CSS class for punctuation.</summary>
    public const string Punctuation = "tok-punct";

    /// <summary>Splits <paramref name="line"/> into coloured runs.</summary>
    /// <param name="line">One line of the serialized output.</param>
    /// <param name="syntax">One of <c>xml</c>, <c>json</c> or <c>turtle</c>; anything else yields the line as plain text.</param>
    public static IReadOnlyList<PreviewToken> Tokenize(string line, string syntax) => syntax switch
    {
        "xml" => Xml(line),
        "json" => Json(line),
        "turtle" => Turtle(line),
        _ => new[] { new PreviewToken(string.Empty, line) },
    };

    private static IReadOnlyList<PreviewToken> Xml(string line)
    {
        var runs = new Runs(line);
        var index = 0;
        // A line that opens with name= belongs to a tag left open on the line before, so lexing
        // starts inside it; any other line starts outside a tag.
        var inTag = StartsWithAttribute(line);

        while (index < line.Length)
        {
            if (!inTag)
            {
                // Only the first line of a comment is coloured; a comment that runs past this line
                // leaves later lines read as plain markup.
                if (line.AsSpan(index).StartsWith("<!--".AsSpan()))
                {
                    runs.Switch(index, Comment);
                    var end = line.IndexOf("-->", index, StringComparison.Ordinal);
                    // With no closing --> the comment takes the rest of the line; otherwise the
                    // run ends just past the three characters of the terminator.
                    index = end < 0 ? line.Length : end + 3;
                    runs.Switch(index, string.Empty);
                }
                else if (line[index] == '<')
                {
                    runs.Switch(index, Tag);

                    var next = index + 1;
                    // The markers of </, <? and <!, in any number, stay in the tag run together
                    // with the name that follows.
                    while (next < line.Length && line[next] is '/' or '?' or '!')
                    {
                        next++;
                    }

                    while (next < line.Length && IsNameChar(line[next]))
                    {
                        next++;
                    }

                    index = next;
                    runs.Switch(index, string.Empty);
                    // Everything up to the matching > or /> is now read as attributes and values,
                    // even when the name was empty.
                    inTag = true;
                }
                else
                {
                    index++;
                }

                continue;
            }

            var character = line[index];

            // Only /> and ?> close a tag; a lone / or ? elsewhere in the tag falls through and is
            // stepped over as plain text.
            if (character == '>' || ((character == '/' || character == '?') && index + 1 < line.Length && line[index + 1] == '>'))
            {
                runs.Switch(index, Tag);
                index += character == '>' ? 1 : 2;
                runs.Switch(index, string.Empty);
                inTag = false;
            }
            else if (character == '"' || character == '\'')
            {
                runs.Switch(index, Text);
                // An unclosed quote colours to the end of the line, and the next line is still
                // read as inside the tag.
                var end = line.IndexOf(character, index + 1);
                index = end < 0 ? line.Length : end + 1;
                runs.Switch(index, string.Empty);
            }
            else if (IsNameChar(character))
            {
                runs.Switch(index, Attribute);
                // The name colours as one attribute run, prefix and colon included, because
                // IsNameChar accepts ':'.
                while (index < line.Length && IsNameChar(line[index]))
                {
                    index++;
                }

                runs.Switch(index, string.Empty);
            }
            else
            {
                index++;
            }
        }

        return runs.Finish();
    }

    /// <summary>
    /// A line that opens with <c>name=</c> continues a tag from the line before, so it is read as
    /// starting inside that tag.
    /// </summary>
    private static bool StartsWithAttribute(string line)
    {
        var index = 0;
        while (index < line.Length && char.IsWhiteSpace(line[index]))
        {
            index++;
        }

        var start = index;
        while (index < line.Length && IsNameChar(line[index]))
        {
            index++;
        }

        // At least one name character must sit directly before '='; a space between name and '='
        // does not count, so such a line starts outside a tag.
        return index > start && index < line.Length && line[index] == '=';
    }

    /// <summary>Deliberately wider than XML proper so that prefixed names colour as one unit;
    /// getting a name wrong here loses a class, never text.</summary>
    private static bool IsNameChar(char c) => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':';

    private static IReadOnlyList<PreviewToken> Json(string line)
    {
        var runs = new Runs(line);
        var index = 0;

        while (index < line.Length)
        {
            var character = line[index];

            if (character == '"')
            {
                // StringEnd honours backslash escapes, so an escaped quote does not end the
                // string.
                var end = StringEnd(line, index);

                // A string followed, ignoring space, by a colon is a key, anywhere.
                var after = end;
                while (after < line.Length && char.IsWhiteSpace(line[after]))
                {
                    after++;
                }

                // The class is chosen only after looking past the string, so the same text colours
                // as a key before ':' and as a string elsewhere.
                runs.Switch(index, after < line.Length && line[after] == ':' ? Key : Text);
                index = end;
                runs.Switch(index, string.Empty);
            }
            else if (character is '{' or '}' or '[' or ']' or ':' or ',')
            {
                runs.Switch(index, Punctuation);
                index++;
                runs.Switch(index, string.Empty);
            }
            else if (char.IsAsciiDigit(character) || character == '-')
            {
                runs.Switch(index, Number);
                var end = index + 1;
                // The scan is permissive: "1e+5" or "1.2.3" become one number run, and a lone '-'
                // becomes a number of length one.
                while (end < line.Length && (char.IsAsciiDigit(line[end]) || line[end] is '.' or 'e' or 'E' or '+' or '-'))
                {
                    end++;
                }

                index = end;
                runs.Switch(index, string.Empty);
            }
            else if (char.IsAsciiLetter(character))
            {
                var end = index;
                while (end < line.Length && char.IsAsciiLetter(line[end]))
                {
                    end++;
                }

                var word = line[index..end];
                // Other words are not coloured; index still skips the whole word so that no letter
                // in it is read again.
                if (word is "true" or "false" or "null")
                {
                    // The literals true, false and null share the number class.
                    runs.Switch(index, Number);
                    runs.Switch(end, string.Empty);
                }

                index = end;
            }
            else
            {
                index++;
            }
        }

        return runs.Finish();
    }

    /// <summary>Returns the index just past the string that opens at <paramref name="start"/>.</summary>
    private static int StringEnd(string line, int start)
    {
        var index = start + 1;
        while (index < line.Length)
        {
            if (line[index] == '\\')
            {
                // The escape and the character after it are both skipped; a trailing backslash
                // pushes index past the end, which the loop condition and the final return absorb.
                index += 2;
            }
            else if (line[index] == '"')
            {
                return index + 1;
            }
            else
            {
                index++;
            }
        }

        // An unterminated string runs to the end of the line.
        return line.Length;
    }

    private static IReadOnlyList<PreviewToken> Turtle(string line)
    {
        var runs = new Runs(line);
        var index = 0;

        while (index < line.Length)
        {
            var character = line[index];

            if (character == '#')
            {
                // The comment takes the rest of the line. A '#' inside a string or IRI never gets
                // here, because those branches consume it first.
                runs.Switch(index, Comment);
                index = line.Length;
            }
            else if (character == '"')
            {
                var end = StringEnd(line, index);
                // The run opens before the suffix is scanned so that @tag or ^^datatype joins the
                // same string run.
                runs.Switch(index, Text);
                index = end;

                // A language tag or a datatype rides on the string and is not a literal of its own.
                if (index < line.Length && line[index] == '@')
                {
                    var tag = index + 1;
                    while (tag < line.Length && (char.IsAsciiLetterOrDigit(line[tag]) || line[tag] == '-'))
                    {
                        tag++;
                    }

                    index = tag;
                }
                else if (line.AsSpan(index).StartsWith("^^".AsSpan()))
                {
                    var datatype = index + 2;
                    // The datatype ends at whitespace or at ',', '.' or ';', so "^^xsd:int."
                    // leaves the final '.' for punctuation.
                    while (datatype < line.Length && !char.IsWhiteSpace(line[datatype]) && line[datatype] is not ',' and not '.' and not ';')
                    {
                        datatype++;
                    }

                    index = datatype;
                }

                runs.Switch(index, string.Empty);
            }
            else if (character == '<')
            {
                // IRIs share the tag class, and an unclosed '<' takes the rest of the line.
                runs.Switch(index, Tag);
                var end = line.IndexOf('>', index + 1);
                index = end < 0 ? line.Length : end + 1;
                runs.Switch(index, string.Empty);
            }
            else if (character == '@')
            {
                runs.Switch(index, Key);
                var end = index + 1;
                while (end < line.Length && char.IsAsciiLetter(line[end]))
                {
                    end++;
                }

                index = end;
                runs.Switch(index, string.Empty);
            }
            else if (character is ',' or '.' or ';' && (index + 1 >= line.Length || char.IsWhiteSpace(line[index + 1])))
            {
                runs.Switch(index, Punctuation);
                index++;
                runs.Switch(index, string.Empty);
            }
            else if (character is '(' or ')' or '[' or ']')
            {
                runs.Switch(index, Punctuation);
                index++;
                runs.Switch(index, string.Empty);
            }
            else if (char.IsAsciiDigit(character) || (character == '-' && index + 1 < line.Length && char.IsAsciiDigit(line[index + 1])))
            {
                runs.Switch(index, Number);
                var end = index + 1;
                while (end < line.Length && (char.IsAsciiDigit(line[end]) || line[end] is '.' or 'e' or 'E' or '+' or '-'))
                {
                    end++;
                }

                index = end;
                runs.Switch(index, string.Empty);
            }
            else if (char.IsAsciiLetter(character) || character == '_')
            {
                var end = index;
                while (end < line.Length && (char.IsAsciiLetterOrDigit(line[end]) || line[end] == '_' || line[end] == '-' || line[end] == '.'))
                {
                    end++;
                }

                // A word directly followed by ':' is a prefixed name, and the run takes in the
                // local part after the colon as well.
                if (end < line.Length && line[end] == ':')
                {
                    end++;
                    // '%' is allowed in the local part so that percent escapes stay inside the
                    // name.
                    while (end < line.Length && (char.IsAsciiLetterOrDigit(line[end]) || line[end] is '-' or '_' or '.' or '%'))
                    {
                        end++;
                    }

                    runs.Switch(index, Attribute);
                    runs.Switch(end, string.Empty);
                }
                else if (line[index..end] is "a")
                {
                    // Alone, "a" stands for rdf:type.
                    runs.Switch(index, Key);
                    runs.Switch(end, string.Empty);
                }

                // Words that are neither prefixed names nor "a" are not coloured but are consumed
                // whole.
                index = end;
            }
            else if (character == ':')
            {
                // A name with an empty prefix, such as ":thing", colours the same as a prefixed
                // one.
                var end = index + 1;
                while (end < line.Length && (char.IsAsciiLetterOrDigit(line[end]) || line[end] is '-' or '_' or '.'))
                {
                    end++;
                }

                runs.Switch(index, Attribute);
                runs.Switch(end, string.Empty);
                index = end;
            }
            else
            {
                index++;
            }
        }

        return runs.Finish();
    }

    /// <summary>Collects the runs of a line in order, closing each one at the next switch;
    /// a run of no length is never added.</summary>
    private sealed class Runs
    {
        private readonly string line;
        private readonly List<PreviewToken> tokens = new();
        private int start;
        private string current = string.Empty;

        public Runs(string line)
        {
            this.line = line;
        }

        /// <summary>Closes the run that started at the previous switch, then opens one of
        /// <paramref name="class"/>.</summary>
        public void Switch(int position, string @class)
        {
            // Switching at the same position only changes the class, so back-to-back switches
            // never make an empty run; this is why callers can always switch back to plain right
            // after a run.
            if (position > start)
            {
                tokens.Add(new PreviewToken(current, line[start..position]));
                start = position;
            }

            current = @class;
        }

        public IReadOnlyList<PreviewToken> Finish()
        {
            // Anything after the last switch belongs to the class that is open at the end, such as
            // a comment or an unclosed string.
            if (line.Length > start)
            {
                tokens.Add(new PreviewToken(current, line[start..]));
            }
            else if (tokens.Count == 0)
            {
                // An empty line still needs a row of its own in the preview.
                tokens.Add(new PreviewToken(string.Empty, string.Empty));
            }

            return tokens;
        }
    }
}
