/*
 * Scans C#-like source text held in a StringBuilder and turns the text at a given position into
 * tokens. It covers names and keywords, decimal and hex numbers, operators, comments, region
 * directives, regular, verbatim, raw and character literals, and '#'-delimited values.
 * ReadNextToken skips whitespace and picks a reader by the first character. Most readers return
 * null when the text at the position is not their kind; otherwise they return a TokenInfo with
 * inclusive start and end positions and a cleaned value such as unescaped content. Keyword,
 * operator and suffix kinds come from SyntaxTokenizer.TokenKindsByText. Interpolated literals are
 * read whole, then SplitInterpolation re-reads their holes with ReadNextToken and rebuilds them as
 * tokens for a string.Format call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Persistence.Internal.CodeAnalysis;
using Persistence.Internal.CodeAnalysis.CSharp;

#nullable enable

static class TokenReaders
{
	/// <summary>
	/// Maps each two-character escape as written to the character it stands for. Every lookup below
	/// builds its key from a backslash and a character already checked against a fixed list, and
	/// each checked character has an entry here. The string reader checks '"' but not '\'', and the
	/// character reader does the reverse.
	/// </summary>
	internal static readonly Dictionary<string, string> EscapeSequences = new()
	{
		{ "\\\\", "\\" },
		{ "\\0", "\0" },
		{ "\\a", "\u0007" },
		{ "\\b", "\u0008" },
		{ "\\f", "\u000C" },
		{ "\\n", "\n" },
		{ "\\r", "\r" },
		{ "\\t", "\t" },
		{ "\\v", "\u000B" },
		{ "\\\"", "\"" },
		{ "\\'", "'" }
	};

	/// <summary>
	/// i is the first '$'. The number of '$' fixes how many braces open and close a hole: for $$"""
	/// ... """ the count is 2, so "{{x}}" is a hole and a single brace is literal text. The literal
	/// after the run must use three or more quotes, or ReadStringLiteral throws. Null comes back
	/// only when no '"' follows the run.
	/// </summary>
	internal static List<TokenInfo>? TokenizeStringInterpolation(this StringBuilder @this, int i)
	{
		int numbersOfDollars = 1;
		int j = i + 1;
		// The loop leaves j on the first character after the '$' run, or at Length.
		for (; j < @this.Length; j++)
		{
			if (@this[j] != '$')
			{
				break;
			}
			numbersOfDollars++;
		}

		// isInterpolated is false, so no braces are tracked here; SplitInterpolation finds the
		// holes later in the value.
		var textTokenSinceInterpolation = ReadStringLiteral(@this, j, isRawStringLiteral: true, isInterpolated: false);

		if (textTokenSinceInterpolation is null)
		{
			return null;
		}

		return SplitInterpolation(textTokenSinceInterpolation, numbersOfDollars);
	}

	/// <summary>
	/// Same as TokenizeStringInterpolation, but the literal is delimited by single quotes and read
	/// by ReadCharacterLiteral, which here also requires three or more quotes.
	/// </summary>
	internal static List<TokenInfo>? TokenizeRawInterpolation(this StringBuilder @this, int i)
	{
		int numbersOfDollars = 1;
		int j = i + 1;
		for (; j < @this.Length; j++)
		{
			if (@this[j] != '$')
			{
				break;
			}
			numbersOfDollars++;
		}

		var textTokenSinceInterpolation = ReadCharacterLiteral(@this, j, isRawStringLiteral: true);

		if (textTokenSinceInterpolation is null)
		{
			return null;
		}

		return SplitInterpolation(textTokenSinceInterpolation, numbersOfDollars);
	}

	/// <summary>
	/// i is the first opening quote and end the last closing quote. On a single line, the value
	/// lies between the quote runs. On several lines, the opening line may hold only quotes and the
	/// closing line only whitespace and quotes. That whitespace is stripped from every content
	/// line, and each content line must start with it. Lines split on "\r\n" or "\n". For
	/// lines """, "    a", "    """ the indentation is four spaces and the value is "a".
	/// </summary>
	internal static TokenInfo ReadRawStringLiteral(this StringBuilder @this, int i, int end, int numbersOfQuotes)
	{
		string value;
		// The split covers the whole literal, quotes included, so lines[0] is the opening line and
		// the last entry is the closing line.
		string[] lines = @this.ToString(i, end - i + 1).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);

		if (lines.Length == 1)
		{
			// On a single line, numbersOfQuotes characters are cut from each end. For """abc""" at
			// i = 0, end = 8 and n = 3, the value starts at 3 with length 9 - 6 = 3, giving "abc".
			value = @this.ToString(i + numbersOfQuotes, end - i + 1 - numbersOfQuotes - numbersOfQuotes);
		}
		else
		{
			// The opening line may carry trailing whitespace after its quotes but nothing else.
			if (lines[0].TrimEnd().Length != numbersOfQuotes)
			{
				throw SyntaxErrorMessages.CreateErrorCore("A text cannot follow the openining quote for an raw string literal. The error happened at position {1} near \"{2}\".", @this, @this.ToString(i, end - i + 1), i, null);
			}

			// The closing line may hold only leading whitespace before its quotes, and that
			// whitespace becomes the indentation.
			if (lines[lines.Length - 1].TrimStart().Length != numbersOfQuotes)
			{
				throw SyntaxErrorMessages.CreateErrorCore("Raw string literal delimiter must be on its own line. The error happened at position {1} near \"{2}\".", @this, @this.ToString(i, end - i + 1), end - 5, null);
			}

			StringBuilder sb = new();
			// The indentation is the closing line minus its quotes.
			string indentation = lines[lines.Length - 1].Substring(0, lines[lines.Length - 1].Length - numbersOfQuotes);
			int position = 0;

			// Only the lines between the opening line and the closing line are content.
			for (int k = 1; k < lines.Length - 1; k++)
			{
				string line = lines[k];
				// position only feeds the error message.
				position += line.Length;

				// An empty line, or a whitespace-only line that the indentation starts with,
				// yields an empty line.
				if (indentation.StartsWith(line))
					line = indentation;

				if (!line.StartsWith(indentation))
				{
					throw SyntaxErrorMessages.CreateErrorCore("Line does not start with the same whitespace as the closing line of the raw string literal. The error happened at position {1} near \"{2}\".", @this, @this.ToString(i, end - i + 1), position, null);
				}

				// The last content line gets no line break, so the break before the closing
				// delimiter is not part of the value. AppendLine writes Environment.NewLine, not
				// the source's own break.
				if (k == lines.Length - 2)
				{
					sb.Append(line.Substring(indentation.Length));
				}
				else
				{
					sb.AppendLine(line.Substring(indentation.Length));
				}
			}

			value = sb.ToString();
		}

		return new TokenInfo(SyntaxKind.String, value, @this, i, end);
	}

	internal static TokenInfo? ReadMultiLineComment(this StringBuilder @this, int i)
	{
		char c;
		StringBuilder sb = new();
		int j = i + 2;
		TokenInfo? @return = null;
		if (i + 1 < @this.Length)
		{
			if (@this[i] == '/' && @this[i + 1] == '*')
			{
				while (j < @this.Length)
				{
					c = @this[j];
					j++;
					// j already points past the '*', so this tests the character after it; the
					// break leaves j on the '/'.
					if (c == '*' && j < @this.Length && @this[j] == '/')
					{
						break;
					}
					sb.Append(c);
				}
				// An unterminated comment leaves j at Length, which is clamped to the last index.
				j = Math.Min(@this.Length - 1, j);
				@return = new(SyntaxKind.MultiLineCommentTrivia, sb.ToString(), @this, i, j);
			}
		}

		return @return;
	}

	/// <summary>
	/// Reads from "//" to the end of the line. The value excludes the line break, but the end index
	/// lands on the '\n' for both "\r\n" and "\n", so the next token starts on the following line.
	/// A '\r' that is not followed by '\n' stays in the value.
	/// </summary>
	internal static TokenInfo? ReadSingleLineComment(this StringBuilder @this, int i)
	{
		char c;
		StringBuilder sb = new();
		int j = i + 2;
		TokenInfo? @return = null;
		if (i + 1 < @this.Length)
		{
			if (@this[i] == '/' && @this[i + 1] == '/')
			{
				while (j < @this.Length)
				{
					c = @this[j];
					j++;
					if (c == '\r' && j < @this.Length && @this[j] == '\n')
					{
						break;
					}
					if (c == '\n')
					{
						// Stepping back makes a bare '\n' end on the same character as the '\n' of
						// "\r\n".
						j--;
						break;
					}
					sb.Append(c);
				}
				j = Math.Min(@this.Length - 1, j);
				@return = new(SyntaxKind.SingleLineCommentTrivia, sb.ToString(), @this, i, j);
			}
		}

		return @return;
	}

	/// <summary>
	/// A '#' followed by a digit starts a value that runs to the next '#'. The value is the text
	/// between them, and the end index is the closing '#'. Without a closing '#' the result is
	/// null, not an error.
	/// </summary>
	internal static TokenInfo? ReadDateTimeLiteral(this StringBuilder @this, int i)
	{
		StringBuilder sb;
		int j;
		TokenInfo? @return = null;
		if (i + 1 < @this.Length && @this[i] == '#')
		{
			if (@this[i + 1] <= '9')
			{
				if (@this[i + 1] >= '0')
				{
					sb = new StringBuilder();
					sb.Append(@this[i + 1]);
					for (j = i + 2; j < @this.Length; j++)
					{
						if (@this[j] == '#')
						{
							@return = new(SyntaxKind.DateTimeExpression, sb.ToString(), @this, i, j);
							break;
						}
						sb.Append(@this[j]);
					}
				}
			}
		}

		return @return;
	}

	/// <summary>
	/// Matches "#region" or "#endregion" followed by a space, a line break or the end of the text;
	/// any other character right after the word throws. The rest of the line, with its leading
	/// space, becomes the value of a HashToken, and as in ReadSingleLineComment the end index sits
	/// on the '\n'. Both words give the same kind and the value omits the word.
	/// </summary>
	internal static TokenInfo? ReadRegionDirective(this StringBuilder @this, int i)
	{
		StringBuilder sb = new();
		int j;
		char c;
		TokenInfo? @return = null;
		if (i + 6 < @this.Length && @this[i] == '#' && @this[i + 1] == 'r' && @this[i + 2] == 'e' && @this[i + 3] == 'g' && @this[i + 4] == 'i' && @this[i + 5] == 'o' && @this[i + 6] == 'n')
		{
			j = i + 7;
			// A '\r' without a following '\n' counts as unexpected text here.
			if (j < @this.Length
				&& !(
					@this[j] == '\r' && j + 1 < @this.Length && @this[j + 1] == '\n' ||
					@this[j] == '\n' ||
					@this[j] == ' '
				))
			{
				throw SyntaxErrorMessages.CreatePositionError("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", @this, i);
			}

			while (j < @this.Length)
			{
				c = @this[j];
				j++;
				if (c == '\r' && j < @this.Length && @this[j] == '\n')
				{
					break;
				}
				if (c == '\n')
				{
					j--;
					break;
				}
				sb.Append(c);
			}
			j = Math.Min(@this.Length - 1, j);
			@return = new(SyntaxKind.HashToken, sb.ToString(), @this, i, j);
		}
		else if (i + 9 < @this.Length && @this[i] == '#' && @this[i + 1] == 'e' && @this[i + 2] == 'n' && @this[i + 3] == 'd' && @this[i + 4] == 'r' && @this[i + 5] == 'e' && @this[i + 6] == 'g' && @this[i + 7] == 'i' && @this[i + 8] == 'o' && @this[i + 9] == 'n')
		{
			j = i + 10;
			if (j < @this.Length
				&& !(
					@this[j] == '\r' && j + 1 < @this.Length && @this[j + 1] == '\n' ||
					@this[j] == '\n' ||
					@this[j] == ' '
				))
			{
				throw SyntaxErrorMessages.CreatePositionError("Unexpected text after '#region' or '#endregion' at position {1} near \"{2}\".", @this, i);
			}

			while (j < @this.Length)
			{
				c = @this[j];
				j++;
				if (c == '\r' && j < @this.Length && @this[j] == '\n')
				{
					break;
				}
				if (c == '\n')
				{
					j--;
					break;
				}
				sb.Append(c);
			}
			j = Math.Min(@this.Length - 1, j);
			@return = new(SyntaxKind.HashToken, sb.ToString(), @this, i, j);
		}

		return @return;
	}

	/// <summary>
	/// Reads "0x" or "0X" and then hex digits into the value, and puts the prefix in ValueStr.
	/// Letters after the digits form a suffix, looked up as "{#suffix}" in TokenKindsByText for
	/// TypeCode. For "0x1Fu" the value is "1F" and the suffix is "u". The result is null when no
	/// hex digit follows, as in "0xg".
	/// </summary>
	internal static TokenInfo? ReadHexLiteral(this StringBuilder @this, int i)
	{
		TokenInfo? @return = null;
		if (i + 1 < @this.Length && @this[i] == '0')
		{
			if (@this[i + 1] == 'x' || @this[i + 1] == 'X')
			{
				string prefix = @this[i].ToString() + @this[i + 1];
				StringBuilder sb = new();
				bool v = false;
				bool writingN = false;
				StringBuilder? sbn = null;
				int j = i + 2;
				for (; j < @this.Length; j++)
				{
					var cc = @this[j];
					// Once a suffix has started, hex letters join the suffix and a digit ends the
					// token.
					if (cc >= '0' && cc <= '9' && !writingN)
					{
						v = true;
						sb.Append(cc);
					}
					else if (cc >= 'A' && cc <= 'F' && !writingN)
					{
						v = true;
						sb.Append(cc);
					}
					else if (cc >= 'a' && cc <= 'f' && !writingN)
					{
						v = true;
						sb.Append(cc);
					}
					else if ((cc >= 'a' && cc <= 'z') || (cc >= 'A' && cc <= 'Z'))
					{
						if (!writingN)
						{
							sbn = new();
							writingN = true;
						}
						sbn!.Append(cc);
					}
					else
					{
						// Stepping back leaves j on the last consumed character, which is the
						// token's inclusive end.
						j -= 1;
						break;
					}
				}
				j = Math.Min(@this.Length - 1, j);
				if (v)
					@return = new(SyntaxKind.Hexadecimal, sb.ToString(), @this, i, j) { ValueStr = prefix, TypeCode = sbn is not null ? SyntaxTokenizer.TokenKindsByText["{#" + sbn.ToString() + "}"] : SyntaxKind.Literal };
			}
		}

		return @return;
	}

	internal static TokenInfo? ReadIdentifier(this StringBuilder @this, int i)
	{
		StringBuilder sb = new();
		char c;
		bool needsEscaping = false;
		bool writingN = false;
		TokenInfo? @return = null;
		int j = i;
		for (; j < @this.Length; j++)
		{
			c = @this[j];
			// char.IsLetter also admits non-ASCII letters.
			if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_' || char.IsLetter(c))
			{
				writingN = true;
				sb.Append(c);
			}
			else if (c == '\\' && @this[j + 1] == 'u')
			{
				if (!needsEscaping)
				{
					needsEscaping = true;
					sb.Insert(0, '@');
				}
				writingN = true;
				sb.Append(Regex.Unescape(@this.ToString(j, 6)));
				// This skips the other five characters of the escape; the loop's j++ then moves
				// past it.
				j += 5;
			}
			else if (c >= '0' && c <= '9' && writingN)
			{
				// Digits never start a name, because writingN is set only by a letter, '_' or
				// escape.
				sb.Append(c);
			}
			else if (c == '@' && sb.Length == 0)
			{
				// '@' is accepted only as the very first character.
				needsEscaping = true;
				sb.Append(c);
			}
			else
			{
				// Stepping back leaves j on the last character of the name.
				j -= 1;
				break;
			}
		}
		j = Math.Min(@this.Length - 1, j);

		if (writingN)
		{
			string value = sb.ToString();

			if (SyntaxTokenizer.TokenKindsByText.TryGetValue(value, out var kind))
			{
				@return = new(kind, value, @this, i, j);
			}
			else
			{
				@return = new(SyntaxKind.Literal, value, @this, i, j);
			}
		}

		return @return;
	}

	/// <summary>
	/// Reads digits with at most one '.' and one exponent, then letters as a suffix. The '.' is
	/// taken only when a digit follows and before any exponent or suffix. 'e' or 'E' is taken only
	/// when a sign or digit follows, and that character is consumed with it. For "1.5e-3f" the
	/// value is "1.5e-3", the suffix is "f" and the kind is DoubleNumericLiteral. "12" alone gives
	/// IntegerNumericLiteral with TypeCode Literal. The result is null when no digit was read.
	/// </summary>
	internal static TokenInfo? ReadNumericLiteral(this StringBuilder @this, int i)
	{
		StringBuilder sb;
		bool d = false, exponential = false, hasDigits = false;
		char c;
		StringBuilder? sbn = null;
		TokenInfo? @return = null;
		sb = new StringBuilder();
		bool writingN = false;
		int j = i;
		for (; j < @this.Length; j++)
		{
			c = @this[j];
			// A digit after the suffix has started ends the token instead.
			if (c >= '0' && c <= '9' && !writingN)
			{
				hasDigits = true;
				sb.Append(c);
				continue;
			}
			if (c == '.')
			{
				if (!d)
				{
					if (!exponential)
					{
						if (!writingN)
						{
							// A '.' not followed by a digit is left for the next token, so
							// "1.ToString" splits into a number, a dot and a name.
							if (j + 1 < @this.Length && @this[j + 1] >= '0' && @this[j + 1] <= '9')
							{
								d = true;
								sb.Append(c);
								continue;
							}
						}
					}
				}
			}
			if (c == 'e' || c == 'E')
			{
				if (!exponential)
				{
					if (!writingN)
					{
						if (j + 1 < @this.Length)
						{
							if (@this[j + 1] == '+' || @this[j + 1] == '-' || (@this[j + 1] >= '0' && @this[j + 1] <= '9'))
							{
								exponential = true;
								sb.Append(c);
								// Takes the sign or first exponent digit along with the 'e'.
								j += 1;
								sb.Append(@this[j]);
								continue;
							}
						}
					}
				}
			}

			if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
			{
				if (!writingN)
				{
					sbn = new StringBuilder();
					writingN = true;
				}
				sbn!.Append(c);
			}
			else
			{
				j -= 1;
				break;
			}
		}
		j = Math.Min(@this.Length - 1, j);
		// TypeCode comes from the "{#suffix}" entry when a suffix was read.
		if (hasDigits)
			@return = new(d || exponential ? SyntaxKind.DoubleNumericLiteral : SyntaxKind.IntegerNumericLiteral, sb.ToString(), @this, i, j) { TypeCode = sbn is not null ? SyntaxTokenizer.TokenKindsByText["{#" + sbn.ToString() + "}"] : SyntaxKind.Literal };

		return @return;
	}

	/// <summary>
	/// Collects a run of printable ASCII punctuation from i. It returns the longest prefix found in
	/// TokenKindsByText, dropping characters from the end until one matches, and returns null when
	/// none do. For a run "+=-", "+=-" is tried first, then "+=", then "+".
	/// </summary>
	internal static TokenInfo? ReadOperator(this StringBuilder @this, int i)
	{
		StringBuilder sb = new();
		char c;
		int j = i;
		TokenInfo? @return = null;
		while (j < @this.Length)
		{
			c = @this[j];
			// A quote ends the run and is kept in it, so texts such as "$\"" or "@'" are looked up
			// as one; the quote's position is the end index.
			if (c == '\'' || c == '"')
			{
				sb.Append(c);
				break;
			}
			if (c == '/' && j + 1 < @this.Length)
			{
				if (@this[j + 1] == '/' || @this[j + 1] == '*')
				{
					if (sb.Length == 0)
					{
						sb.Append(c);
						j += 1;
						sb.Append(@this[j]);
						break;
					}
					j -= 1;
					break;
				}
			}

			// These ranges are the printable ASCII characters other than digits, letters and the
			// space.
			if (c >= '!' && c <= '/' || c >= ':' && c <= '@' || c >= '[' && c <= '`' || c >= '{' && c <= '~')
			{
				sb.Append(c);
				j += 1;
			}
			else
			{
				j -= 1;
				break;
			}
		}
		j = Math.Min(@this.Length - 1, j);

		// When the run starts with three or more '$', characters are removed from the front so
		// that it begins one before the last '$' it contains: "$$$\"" becomes "$$\"". i is
		// unchanged, so the token still starts at the first '$'.
		if (sb.Length > 2 && sb[0] == '$' && sb[1] == '$' && sb[2] == '$')
		{
			int lastDollar = 2;
			for (int k = 3; k < sb.Length; k++)
			{
				if (sb[k] == '$')
				{
					lastDollar = k;
				}
			}
			sb = sb.Remove(0, lastDollar - 1);
		}

		while (@return is null && sb.Length > 0)
		{
			string value = sb.ToString();

			if (SyntaxTokenizer.TokenKindsByText.TryGetValue(value, out var kind))
			{
				@return = new(kind, value, @this, i, j);
			}
			else
			{
				sb.Remove(sb.Length - 1, 1);
				// j drops with each removed character, so the end index stays on the last
				// character kept.
				j--;
			}
		}

		return @return;
	}

	/// <summary>
	/// Expects '@' at i, then lengthToSkip characters (one for "@$\""), then '"'. The content runs
	/// to the first lone '"'. A doubled "" stands for one quote, and backslashes are kept as
	/// written. The end index is the closing quote. The method throws when no closing quote exists
	/// and returns null when the opening pattern does not match.
	/// </summary>
	internal static TokenInfo? ReadVerbatimString(this StringBuilder @this, int i, int lengthToSkip = 0)
	{
		StringBuilder sb;
		int j;
		TokenInfo? @return = null;

		if (@this[i] == '@' && i + 1 + lengthToSkip < @this.Length && @this[i + 1 + lengthToSkip] == '"')
		{
			// j starts just past the opening quote.
			for (sb = new StringBuilder(), j = i + 2 + lengthToSkip; j < @this.Length; j++)
			{
				var c = @this[j];
				if (c == '"' && j + 1 < @this.Length && @this[j + 1] == '"')
				{
					sb.Append(c);
					// Skips the second quote of the pair.
					j += 1;
				}
				else if (c == '"')
				{
					@return = new TokenInfo(SyntaxKind.String, sb.ToString(), @this, i, j);
					break;
				}
				else
				{
					sb.Append(c);
				}
			}

			if (@return is null)
				throw SyntaxErrorMessages.CreatePositionError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @this, i);

		}

		return @return;
	}

	/// <summary>
	/// Works as ReadVerbatimString with single quotes, where '' stands for one quote. The result is
	/// always of kind String, even for a single character.
	/// </summary>
	internal static TokenInfo? ReadVerbatimCharacter(this StringBuilder @this, int i, int lengthToSkip = 0)
	{
		StringBuilder sb;
		int j;
		TokenInfo? @return = null;

		if (@this[i] == '@' && i + 1 + lengthToSkip < @this.Length && @this[i + 1 + lengthToSkip] == '\'')
		{
			for (j = i + 2 + lengthToSkip, sb = new StringBuilder(); j < @this.Length; j++)
			{
				var c = @this[j];
				if (c == '\'' && j + 1 < @this.Length && @this[j + 1] == '\'')
				{
					sb.Append(c);
					j += 1;
				}
				else if (c == '\'')
				{
					@return = new TokenInfo(SyntaxKind.String, sb.ToString(), @this, i, j);
					break;
				}
				else
				{
					sb.Append(c);
				}
			}

			if (@return is null)
				throw SyntaxErrorMessages.CreatePositionError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @this, i);

		}

		return @return;
	}

	/// <summary>
	/// Handles "$\"", "$@\"" and "@$\"" at i. The literal is read whole, then SplitInterpolation
	/// turns its value into string.Format tokens with single-brace holes. The result is null when i
	/// starts none of these forms.
	/// </summary>
	internal static List<TokenInfo>? ReadInterpolatedString(this StringBuilder @this, int i)
	{
		char c, d;
		TokenInfo? @return = null;
		List<TokenInfo>? result = null;

		if (i + 1 < @this.Length)
		{
			c = @this[i];
			d = @this[i + 1];

			if (c == '$' && d == '"')
			{
				// isInterpolated makes the reader track braces, so a '"' inside a hole does not
				// end the literal.
				@return = ReadStringLiteral(@this, i + 1, isRawStringLiteral: false, isInterpolated: true);
			}
			else if (c == '$' && d == '@')
			{
				@return = ReadVerbatimString(@this, i + 1, 0);
			}
			else if (c == '@' && d == '$')
			{
				@return = ReadVerbatimString(@this, i, 1);
			}

			if (@return is not null)
			{
				result = SplitInterpolation(@return, 1);
			}
		}

		return result;
	}

	/// <summary>
	/// The single-quote counterpart of ReadInterpolatedString, built on ReadCharacterLiteral and
	/// ReadVerbatimCharacter.
	/// </summary>
	internal static List<TokenInfo>? ReadInterpolatedCharacter(this StringBuilder @this, int i)
	{
		char c, d;
		TokenInfo? @return = null;
		List<TokenInfo>? result = null;

		if (i + 1 < @this.Length)
		{
			c = @this[i];
			d = @this[i + 1];

			if (c == '$' && d == '\'')
			{
				@return = ReadCharacterLiteral(@this, i + 1, isRawStringLiteral: false);
			}
			else if (c == '$' && d == '@')
			{
				@return = ReadVerbatimCharacter(@this, i + 1, 0);
			}
			else if (c == '@' && d == '$')
			{
				@return = ReadVerbatimCharacter(@this, i, 1);
			}

			if (@return is not null)
			{
				result = SplitInterpolation(@return, 1);
			}
		}

		return result;
	}

	internal static TokenInfo? ReadStringLiteral(this StringBuilder @this, int i, bool isRawStringLiteral, bool isInterpolated)
	{
		char c;
		TokenInfo? @return = null;
		StringBuilder sb = new();
		// openBraces counts the holes currently open. objectInitFormat flips at each '"' inside a
		// hole, so it is true between the quotes of a string written in that hole.
		int openBraces = 0;
		bool objectInitFormat = false;
		if (i < @this.Length && @this[i] == '"')
		{
			int quotesBetweenAreaNeeded = 1;
			int k = i + 1;

			for (; k < @this.Length; k++)
			{
				if (@this[k] != '"')
				{
					break;
				}
				quotesBetweenAreaNeeded++;
			}

			// Exactly two quotes are the empty literal. k steps back so the second quote closes it
			// at once, giving the value "".
			if (quotesBetweenAreaNeeded == 2)
			{
				quotesBetweenAreaNeeded = 1;
				k -= 1;
			}

			if (isRawStringLiteral && quotesBetweenAreaNeeded == 1)
			{
				throw SyntaxErrorMessages.CreateErrorCore("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", @this, @this.ToString(k, @this.Length - k), k, null);
			}

			for (; k < @this.Length; k++)
			{
				c = @this[k];

				if (quotesBetweenAreaNeeded == 1)
				{
					// Known escapes become their character, while any other backslash falls
					// through and is kept as written.
					if (c == '\\' && k + 1 < @this.Length)
					{
						if (@this[k + 1] == '\\' || @this[k + 1] == '"' || @this[k + 1] == '0' || @this[k + 1] == 'a' || @this[k + 1] == 'b' || @this[k + 1] == 'f' || @this[k + 1] == 'n' || @this[k + 1] == 'r' || @this[k + 1] == 't' || @this[k + 1] == 'v')
						{
							// Inside a string nested in a hole, the backslash is kept in front of
							// the translated character.
							if (isInterpolated && objectInitFormat)
							{
								sb.Append(c);
								sb.Append(EscapeSequences[new string(new char[] { '\\', @this[k + 1] })]);
								k += 1;
							}
							else
							{
								sb.Append(EscapeSequences[new string(new char[] { c, @this[k + 1] })]);
								k += 1;
							}
							continue;
						}
					}

					if (c == '\\' && k + 1 < @this.Length && @this[k + 1] == 'u')
					{
						if (k + 5 >= @this.Length)
						{
							throw SyntaxErrorMessages.CreateErrorCore("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", @this, @this.ToString(k, @this.Length - k), k, null);
						}

						var hex = @this.ToString(k, 6);
						sb.Append(Regex.Unescape(hex));
						k += 5;
						continue;
					}

					// A '"' inside an open hole belongs to a nested string: it is kept as a plain
					// quote and flips objectInitFormat. For $"{f("a")}" the value keeps {f("a")}
					// intact.
					if (c == '"')
					{
						if (isInterpolated && openBraces != 0)
						{
							sb.Append(EscapeSequences[new string(new char[] { '\\', c })]);
							objectInitFormat = !objectInitFormat;
							continue;
						}

						@return = new TokenInfo(SyntaxKind.String, sb.ToString(), @this, i, k);
						break;
					}

					// "{{" is copied as two characters and opens nothing; a single '{' outside a
					// nested string opens a hole.
					if (isInterpolated && c == '{')
					{
						sb.Append(c);
						if (k + 1 < @this.Length && @this[k + 1] == '{')
						{
							sb.Append(@this[k + 1]);
							k += 1;
						}
						else if (!objectInitFormat)
						{
							openBraces += 1;
						}
					}
					else if (isInterpolated && c == '}')
					{
						// "}}" stays doubled in the same way, and a single '}' closes an open
						// hole.
						sb.Append(c);

						if (k + 1 < @this.Length && @this[k + 1] == '}')
						{
							sb.Append(@this[k + 1]);
							k += 1;
						}
						else if (openBraces > 0)
						{
							if (!objectInitFormat)
							{
								openBraces -= 1;
							}
						}
					}
					else
					{
						sb.Append(c);
					}
				}
				else if (c == '"' && k + quotesBetweenAreaNeeded <= @this.Length)
				{
					// The first place where quotesBetweenAreaNeeded quotes follow one another ends
					// the literal, and shorter quote runs are content. For """a""" the closing run
					// at 4..6 gives the end 6.
					if (@this.ToString(k, quotesBetweenAreaNeeded) == new string('"', quotesBetweenAreaNeeded))
					{
						@return = ReadRawStringLiteral(@this, i, k + quotesBetweenAreaNeeded - 1, quotesBetweenAreaNeeded);
						break;
					}
				}
			}

			if (@return is null)
			{
				throw SyntaxErrorMessages.CreatePositionError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @this, i);
			}
		}

		return @return;
	}

	/// <summary>
	/// The single-quote counterpart of ReadStringLiteral, without interpolation tracking. A regular
	/// literal whose value has exactly one character becomes CharacterLiteral, and any other length
	/// becomes String. 'a' and '\n' are characters, while 'ab' and '' are strings. Three or more
	/// quotes give a raw literal through ReadRawStringLiteral.
	/// </summary>
	internal static TokenInfo? ReadCharacterLiteral(this StringBuilder @this, int i, bool isRawStringLiteral)
	{
		char c;
		StringBuilder sb = new();
		TokenInfo? @return = null;

		if (i < @this.Length && @this[i] == '\'')
		{
			int numbersOfQuotes = 1;
			int j = i + 1;

			for (; j < @this.Length; j++)
			{
				if (@this[j] != '\'')
				{
					break;
				}
				numbersOfQuotes++;
			}

			if (numbersOfQuotes == 2)
			{
				numbersOfQuotes = 1;
				j -= 1;
			}

			if (isRawStringLiteral && numbersOfQuotes == 1)
			{
				throw SyntaxErrorMessages.CreateErrorCore("Not enough quotes for raw string literal. The error happened at position {1} near \"{2}\".", @this, @this.ToString(j, @this.Length - j), j, null);
			}

			for (; j < @this.Length; j++)
			{
				c = @this[j];

				if (numbersOfQuotes == 1)
				{
					if (c == '\\' && j + 1 < @this.Length)
					{
						if (@this[j + 1] == '\\' || @this[j + 1] == '\'' || @this[j + 1] == '0' || @this[j + 1] == 'a' || @this[j + 1] == 'b' || @this[j + 1] == 'f' || @this[j + 1] == 'n' || @this[j + 1] == 'r' || @this[j + 1] == 't' || @this[j + 1] == 'v')
						{
							sb.Append(EscapeSequences[new string(new char[] { c, @this[j + 1] })]);
							j += 1;
							continue;
						}
					}

					if (c == '\\' && j + 1 < @this.Length && @this[j + 1] == 'u')
					{
						if (j + 5 >= @this.Length)
						{
							throw SyntaxErrorMessages.CreateErrorCore("Unrecognized escape sequence \"{0}\" at position {1} near \"{2}\".", @this, @this.ToString(j, @this.Length - j), j, null);
						}

						var hex = @this.ToString(j, 6);
						sb.Append(Regex.Unescape(hex));
						j += 5;
						continue;
					}

					if (c == '\'')
					{
						string value = sb.ToString();
						@return = new TokenInfo(value.Length == 1 ? SyntaxKind.CharacterLiteral : SyntaxKind.String, value, @this, i, j);
						break;
					}

					sb.Append(c);
				}
				else if (c == '\'' && j + numbersOfQuotes <= @this.Length)
				{
					if (@this.ToString(j, numbersOfQuotes) == new string('\'', numbersOfQuotes))
					{
						@return = ReadRawStringLiteral(@this, i, j + numbersOfQuotes - 1, numbersOfQuotes);
						break;
					}
				}
			}

			if (@return is null)
				throw SyntaxErrorMessages.CreatePositionError("Unexpected end of string with unclosed string at position {1} near \"{2}\".", @this, i);

		}

		return @return;
	}

	/// <summary>
	/// Rewrites an interpolated literal's value into the tokens of string.Format(format, {arg0},
	/// {arg1}, ...). Text outside holes goes into the format. Each hole becomes a numbered item,
	/// and its tokens, re-read with ReadNextToken and SyntaxTokenizer.SplitToken, form one argument
	/// between an AnonymousBodyContainer "{" and a CloseBraceToken. For "a{x}b" the format is
	/// "a{0}b" and the argument is x. Tokens built here take the literal's start and end, while
	/// argument tokens keep positions within the value.
	/// </summary>
	internal static List<TokenInfo> SplitInterpolation(this TokenInfo token, int numbersOfDollars = 1)
	{
		List<List<TokenInfo>> arguments = new();
		StringBuilder format = new();
		List<TokenInfo> result = new();
		StringBuilder text = new(token.Value);
		int k = 0;
		int start = token.StartIndex;
		int end = token.EndIndex;
		// isFormatSpecifier is true from a ':' at parenthesis depth 0 until its hole closes.
		bool isFormatSpecifier = false;

		for (; k < text.Length; k++)
		{
			char c = text[k];

			// With one '$', "{{" stays doubled in the format, where string.Format reads it as a
			// literal brace.
			if (numbersOfDollars == 1 && c == '{' && k + 1 < text.Length && text[k + 1] == '{')
			{
				format.Append(c);
				k++;
				format.Append(c);
				continue;
			}

			// A raw hole needs numbersOfDollars '{' in a row, and k then moves past them.
			if (c == '{' && (numbersOfDollars == 1 || k + numbersOfDollars <= text.Length && text.ToString(k, numbersOfDollars) == new string('{', numbersOfDollars)))
			{
				k += numbersOfDollars;
				// One more '{' right after the opener is a literal brace and is written to the
				// format as "{{".
				if (numbersOfDollars > 1 && text[k] == '{')
				{
					format.Append(c);
					format.Append(c);
					k++;
				}

				List<TokenInfo> argumentTokens = new();
				List<TokenInfo> formatTokens = new();
				// braceDepth starts at 1 for the opener. parenthesisDepth keeps a ':' inside
				// parentheses, as in {(a ? b : c)}, from starting a specifier.
				int parenthesisDepth = 0;
				int braceDepth = 1;
				int previousPosition = -1;

				while (true)
				{
					// If k did not advance, the same token would be read forever, so the loop
					// stops with an exception.
					if (k == previousPosition)
					{
						throw new Exception("Unexpected general error occured.");
					}
					previousPosition = k;

					// Spaces inside a hole are skipped here. They are kept in the format specifier
					// only, not in the argument.
					if (k < text.Length && text[k] == ' ')
					{
						if (isFormatSpecifier)
						{
							formatTokens.Add(new TokenInfo(SyntaxKind.Trivia, " ", text, k, k));
						}

						k++;
						continue;
					}

					var next = ReadNextToken(text, k);
					if (next is null)
					{
						break;
					}

					List<TokenInfo>? splitTokens = null;
					if (!isFormatSpecifier)
					{
						// SplitToken takes next by ref and may replace it. In specifier mode the
						// token is kept as read.
						splitTokens = SyntaxTokenizer.SplitToken(text, ref next).ToList();
					}

					if (next.Kind == SyntaxKind.OpenBraceToken)
					{
						braceDepth++;
					}
					else if (next.Kind == SyntaxKind.CloseBraceToken)
					{
						braceDepth--;
					}

					// The brace that brings the depth to 0 closes the hole, so nested braces stay
					// in the argument.
					if (next.Kind == SyntaxKind.CloseBraceToken && braceDepth == 0)
					{
						if (numbersOfDollars > 1)
						{
							// A raw hole closes with numbersOfDollars braces. The rest are read
							// here one at a time, and each must be a CloseBraceToken.
							for (int n = 1; n < numbersOfDollars; n++)
							{
								next = ReadNextToken(text, k);
								k = next!.EndIndex + 1;
								if (next is null || next.Kind != SyntaxKind.CloseBraceToken)
								{
									throw new Exception("The interpolation must end with the same number of closing braces as the number of '$' characters that the raw string literal started with.");
								}
							}
						}

						format.Append("{");
						format.Append(arguments.Count);
						// If the argument ends in ',' or ':' plus one token, as for {x,5}, those
						// two tokens are appended to the item after its index and removed from the
						// argument.
						if (argumentTokens.Count > 2)
						{
							if (argumentTokens[argumentTokens.Count - 2].Kind == SyntaxKind.CommaToken || argumentTokens[argumentTokens.Count - 2].Kind == SyntaxKind.ColonToken)
							{
								format.Append((object)argumentTokens[argumentTokens.Count - 2]);
								format.Append((object)argumentTokens[argumentTokens.Count - 1]);
								argumentTokens.RemoveRange(argumentTokens.Count - 2, 2);
							}
						}
						format.Append("}");

						// A specifier wraps the argument in its own string.Format call. {x:N2}
						// gives the item {0} and the argument string.Format("{0:N2}", x).
						if (isFormatSpecifier)
						{
							isFormatSpecifier = false;
							if (formatTokens.Count == 0)
							{
								throw new Exception("Oops! no format token has been from in the 'TokenizeStringTokenInterpolation' method.");
							}

							List<TokenInfo> formatCall = new()
							{
								new(SyntaxKind.StringKeyword, "string", text, start, end),
								new(SyntaxKind.DotToken, ".", text, start, end),
								new(SyntaxKind.Literal, "Format", text, start, end),
								new(SyntaxKind.OpenParenToken, "(", text, start, end),
								new(SyntaxKind.String, "{0:" + string.Join("", formatTokens.Select(x => x.Value)) + "}", text, start, end),
								new(SyntaxKind.CommaToken, ",", text, start, end)
							};
							formatCall.AddRange(argumentTokens);
							formatCall.Add(new(SyntaxKind.CloseParenToken, ")", text, start, end));
							argumentTokens = formatCall;
						}

						// An argument's position in arguments is the number written into its item,
						// so items count up from 0.
						arguments.Add(argumentTokens);
						break;
					}

					if (next.Kind == SyntaxKind.ColonToken && parenthesisDepth == 0 && !isFormatSpecifier)
					{
						isFormatSpecifier = true;
					}
					else if (isFormatSpecifier)
					{
						formatTokens.Add(next);
					}
					else
					{
						if (next.Kind == SyntaxKind.OpenParenToken)
						{
							parenthesisDepth++;
						}
						if (next.Kind == SyntaxKind.CloseParenToken && parenthesisDepth > 0)
						{
							parenthesisDepth--;
						}
						argumentTokens.AddRange(splitTokens!);
					}

					k = next.EndIndex + 1;
				}

				continue;
			}

			// With several '$', single braces outside holes are literal text, so they are doubled
			// for string.Format.
			if (numbersOfDollars > 1 && c == '{')
			{
				format.Append(c);
				format.Append(c);
			}
			else if (numbersOfDollars > 1 && c == '}')
			{
				format.Append(c);
				format.Append(c);
			}
			else
			{
				format.Append(c);
			}
		}

		// The output is: string . Format ( format, then each argument after a comma inside its
		// brace pair, then ).
		result.Add(new(SyntaxKind.StringKeyword, "string", text, start, end));
		result.Add(new(SyntaxKind.DotToken, ".", text, start, end));
		result.Add(new(SyntaxKind.Literal, "Format", text, start, end));
		result.Add(new(SyntaxKind.OpenParenToken, "(", text, start, end));
		result.Add(new(SyntaxKind.String, format.ToString(), text, start, end));

		foreach (var argument in arguments)
		{
			result.Add(new(SyntaxKind.CommaToken, ",", text, start, end));
			result.Add(new(SyntaxKind.AnonymousBodyContainer, "{", text, start, end));
			result.AddRange(argument);
			result.Add(new(SyntaxKind.CloseBraceToken, "}", text, start, end));
		}

		result.Add(new(SyntaxKind.CloseParenToken, ")", format, start, end));
		return result;
	}

	/// <summary>
	/// "##" followed by a digit opens a value that runs to the next "##", and the end index is the
	/// second closing '#'. The result is null when no closing "##" follows.
	/// </summary>
	internal static TokenInfo? ReadTimeExpression(this StringBuilder @this, int i)
	{
		StringBuilder sb;
		int j;
		TokenInfo? @return = null;
		if (i + 2 < @this.Length && @this[i] == '#' && @this[i + 1] == '#')
		{
			if (@this[i + 2] >= '0' && @this[i + 2] <= '9')
			{
				sb = new StringBuilder();
				sb.Append(@this[i + 2]);
				for (j = i + 3; j < @this.Length; j++)
				{
					char c = @this[j];
					if (c == '#' && j + 1 < @this.Length && @this[j + 1] == '#')
					{
						j += 1;
						@return = new(SyntaxKind.TimeExpression, sb.ToString(), @this, i, j);
						break;
					}
					sb.Append(c);
				}
			}
		}

		return @return;
	}

	/// <summary>
	/// Skips spaces, tabs and line breaks, then picks a reader by the first remaining character.
	/// Whitespace that reaches the end gives a Trivia token with a null value at index Length, and
	/// i at or past Length gives null. Quotes, '#' and '/' go to ReadOperator like other
	/// punctuation. Any character that is not printable ASCII, a letter or one of those whitespace
	/// characters throws.
	/// </summary>
	internal static TokenInfo? ReadNextToken(this StringBuilder @this, int i)
	{
		if (i >= @this.Length)
		{
			return null;
		}

		TokenInfo? @return;
		int j = i;
		char c = @this[j];
		while (c == ' ' || c == '\r' || c == '\n' || c == '\t')
		{
			j++;
			if (j >= @this.Length)
			{
				return new TokenInfo(SyntaxKind.Trivia, null!, @this, j, j);
			}
			c = @this[j];
		}

		if (c == '.')
		{
			// A '.' before a digit starts a number such as ".5"; any other '.' is an operator.
			if (j + 1 < @this.Length && @this[j + 1] >= '0' && @this[j + 1] <= '9')
			{
				@return = ReadNumericLiteral(@this, j);
			}
			else
			{
				@return = ReadOperator(@this, j);
			}
		}
		else if (c == '0')
		{
			if (j + 1 < @this.Length && (@this[j + 1] == 'x' || @this[j + 1] == 'X'))
			{
				@return = ReadHexLiteral(@this, j);
			}
			else
			{
				@return = ReadNumericLiteral(@this, j);
			}
		}
		else if (c >= '0' && c <= '9')
		{
			@return = ReadNumericLiteral(@this, j);
		}
		else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || char.IsLetter(c))
		{
			@return = ReadIdentifier(@this, j);
		}
		else if (c == '@')
		{
			// '@' before a letter or '_' marks a verbatim name. The kind was looked up with the
			// '@', and the value drops it, so "@class" yields the value "class".
			if (j + 1 < @this.Length && (@this[j + 1] == '_' || (@this[j + 1] >= 'a' && @this[j + 1] <= 'z') || (@this[j + 1] >= 'A' && @this[j + 1] <= 'Z')))
			{
				var identifier = ReadIdentifier(@this, j);
				if (identifier is not null)
				{
					identifier.Value = identifier.Value.Substring(1);
				}
				@return = identifier ?? ReadOperator(@this, j);
			}
			else
			{
				@return = ReadOperator(@this, j);
			}
		}
		else if (c == '_')
		{
			// '_' followed by a space, '_', a letter or a digit is read as a name; any other '_'
			// goes to ReadOperator.
			if (j + 1 < @this.Length && (@this[j + 1] == ' ' || @this[j + 1] == '_' || (@this[j + 1] >= 'a' && @this[j + 1] <= 'z') || (@this[j + 1] >= 'A' && @this[j + 1] <= 'Z') || (@this[j + 1] >= '0' && @this[j + 1] <= '9')))
			{
				@return = ReadIdentifier(@this, j) ?? ReadOperator(@this, j);
			}
			else
			{
				@return = ReadOperator(@this, j);
			}
		}
		else if (c >= '!' && c <= '/' || c >= ':' && c <= '@' || c >= '[' && c <= '`' || c >= '{' && c <= '~')
		{
			@return = ReadOperator(@this, j);
		}
		else
		{
			throw SyntaxErrorMessages.CreateErrorCore("Unsupported character '{0}' at position {1} near \"{2}\".", @this, c.ToString(), j, null);
		}

		return @return;
	}
}
