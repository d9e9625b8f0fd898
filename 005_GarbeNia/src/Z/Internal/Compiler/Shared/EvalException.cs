/*
 * Describes an evaluation error together with where it happened: a position, nearby text and a
 * token. The copy constructor and WithMessagePrefix rebuild an exception but keep those three
 * location fields.
 */
using System;

namespace Z.Internal.Compiler.Shared
{
    public class EvalException : Exception
    {
        public EvalException(string message) : base(message)
        {
        }

        public EvalException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Keeps the given exception's message and location and attaches a new inner exception;
        /// OriginalCode and ParsedCode are not copied.
        /// </summary>
        public EvalException(EvalException exception, Exception innerException) : base(exception.Message, innerException)
        {
            StartPosition = exception.StartPosition;
            NearText = exception.NearText;
            Token = exception.Token;
        }

        /// <summary>
        /// Puts message before the old text, so "At X: " plus "bad token" gives "At X: bad token";
        /// there is no inner exception.
        /// </summary>
        internal static EvalException WithMessagePrefix(string message, EvalException exception)
        {
            return new EvalException(message + exception.Message)
            {
                StartPosition = exception.StartPosition,
                NearText = exception.NearText,
                Token = exception.Token
            };
        }

        public string OriginalCode { get; set; }

        public string ParsedCode { get; set; }

        public string Token { get; set; }

        public int StartPosition { get; set; }

        public string NearText { get; set; }
    }
}
