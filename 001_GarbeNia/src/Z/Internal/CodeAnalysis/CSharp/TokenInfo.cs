/*
 * Carries one token's kind, value and parser text builder. Printing a token shows its value, or
 * the kind's name when the value is null.
 */
using System.Text;

namespace Z.Internal.CodeAnalysis.CSharp;

public class TokenInfo
{
	public SyntaxKind Kind;
	public string Value;
	public StringBuilder ParserText;

	internal int Position;
	internal string RawText;
	internal int Length;
	internal SyntaxKind LastKind;

	/// <summary>
	/// Leaves RawText and LastKind at their defaults.
	/// </summary>
	internal TokenInfo(SyntaxKind kind, string value, StringBuilder parserText, int start, int position)
	{
		Position = position;

		Kind = kind;
		Value = value;
		ParserText = parserText;
		Length = start;
	}

	public override string ToString()
	{
		var value = Value ?? Kind.ToString();

		return value;
	}
}
