/*
 * Holds an evaluation error's message along with where it happened: a start position, the
 * offending token, nearby text, and the original and parsed code. The constructor taking an
 * EvalException and the static Create method both build a new error from an existing one, copying
 * its location details so that they survive being wrapped.
 */
using System;

namespace Z.Expressions.Compiler.Shared
{
    public class EvalException : Exception
    {
        public EvalException(string message)
            : base(message)
        { }

        public EvalException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Keeps the given exception's message but attaches a new inner exception. StartPosition is
        /// always copied, while Token and NearText are copied only when they are non-null.
        /// </summary>
        public EvalException(EvalException exception, Exception innerException)
            : base(exception.Message, innerException)
        {
            StartPosition = exception.StartPosition;

            if (exception.Token != null) Token = exception.Token;
            if (exception.NearText != null) NearText = exception.NearText;
        }

        /// <summary>
        /// Puts the new message in front of the existing one, so "Parse error: " plus "Unknown
        /// token" gives "Parse error: Unknown token". StartPosition, NearText and Token are copied
        /// over; OriginalCode and ParsedCode are not.
        /// </summary>
        internal static EvalException Create(string message, EvalException exception)
        {
            return new EvalException(message + exception.Message)
            {
                StartPosition = exception.StartPosition,
                NearText = exception.NearText,
                Token = exception.Token,
            };
        }

        private string originalCode;
        private string code;
        private string token;
        private int startPosition;
        private string nearText;

        public string OriginalCode
        {
            get { return originalCode; }
            set { originalCode = value; }
        }

        /// <summary>
        /// Backed by the field named code and kept apart from OriginalCode. No constructor sets it.
        /// </summary>
        public string ParsedCode
        {
            get { return code; }
            set { code = value; }
        }

        public string Token
        {
            get { return token; }
            set { token = value; }
        }

        public int StartPosition
        {
            get { return startPosition; }
            set { startPosition = value; }
        }

        public string NearText
        {
            get { return nearText; }
            set { nearText = value; }
        }
    }
}
