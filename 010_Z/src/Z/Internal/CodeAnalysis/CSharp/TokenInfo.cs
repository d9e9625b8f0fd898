using System.Text;

namespace Z.Internal.CodeAnalysis.CSharp
{
    public class TokenInfo
    {
        internal TokenInfo(SyntaxKind kind, string value, StringBuilder parserText, int startPosition, int position)
        {
            this.position = position;

            Kind = kind;

            Value = value;

            ParserText = parserText;

            this.startPosition = startPosition;
        }

        public override string ToString()
        {
            // Punctuation tokens may have no text, so the kind name stands in for null values.
            return Value ?? Kind.ToString();
        }

        public SyntaxKind Kind;

        public string Value;

        public StringBuilder ParserText;

        /// <summary>
        /// The lowercase fields are separate from the public Kind and ParserText fields of the same
        /// names.
        /// </summary>
        internal int position;

        internal string parserText;

        internal int startPosition;

        internal SyntaxKind kind;
    }
}
