using System;
using System.Text;

/// <summary>
/// Builds the tokenizer's syntax errors. A message's {0} is the offending text, {1} the position and
/// {2} the source text from that position on, cut to 20 characters.
/// </summary>
internal static class ErrorFactory
{
    internal static Exception CreateParserException(string format, StringBuilder input, int position)
    {
        return CreateParserException(format, input, null, position, null);
    }

    internal static Exception CreateParserException(string format, StringBuilder input, string value, int position, Exception innerException)
    {
        var start = Math.Max(0, Math.Min(position, input.Length));
        var near = input.ToString(start, Math.Min(20, input.Length - start));
        return new Exception(string.Format(format, value, position, near), innerException);
    }
}
