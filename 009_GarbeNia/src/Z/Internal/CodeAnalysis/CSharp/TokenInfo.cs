/*
 * Holds one token's kind, text and inclusive start and end positions within the StringBuilder it
 * was read from; Tokenizer resumes scanning after EndIndex.
 */
using System.Text;

#region

using Z.Internal.CodeAnalysis;

#endregion

namespace Z.Internal.CodeAnalysis.CSharp
{
    /// <summary>
    ///     Represents one token from the source code.
    /// </summary>
    public class TokenInfo
    {
        internal int EndIndex;

        public SyntaxKind Kind;

        public StringBuilder ParserText;

        internal string Raw;

        internal int StartIndex;

        internal SyntaxKind Category;

        public string Value;

        internal TokenInfo(SyntaxKind kind, string value, StringBuilder parserText, int startIndex, int endIndex)
        {
            EndIndex = endIndex;
            Kind = kind;
            Value = value;
            StartIndex = startIndex;
            ParserText = parserText;
        }

        /// <summary>
        /// With no Value, the enum name is printed instead, so a comma token without text shows
        /// "CommaToken".
        /// </summary>
        public override string ToString()
        {
            string s = Value;
            return s != null ? s : Kind.ToString();
        }
    }
}
