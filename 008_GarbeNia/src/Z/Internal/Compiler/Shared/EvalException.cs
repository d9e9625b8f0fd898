/*
 * Exception for evaluation errors. Besides the message, it carries the failure's position, token
 * and near-text snippet.
 */
using System;

namespace Z.Internal.Compiler.Shared
{
    public class EvalException : Exception
    {
        #region Constructors

        public EvalException(string message) : base(message)
        {
        }

        public EvalException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds an exception with a new inner exception, copying its message, position, near
        /// text and token. OriginalCode and ParsedCode are not copied.
        /// </summary>
        public EvalException(EvalException exception, Exception innerException) : base(exception.Message, innerException)
        {
            StartPosition = exception.StartPosition;
            NearText = exception.NearText;
            Token = exception.Token;
        }

        #endregion

        #region Properties

        public string OriginalCode { get; set; }

        public string ParsedCode { get; set; }

        public string Token { get; set; }

        public int StartPosition { get; set; }

        public string NearText { get; set; }
        
        #endregion

        #region Methods

        internal static EvalException WithPrefix(string newMessage, EvalException evalException)
        {
            // The prefix is joined to the old message with no separator. The inner exception,
            // OriginalCode and ParsedCode are not carried over.
            return new EvalException(newMessage + evalException.Message)
            {
                StartPosition = evalException.StartPosition,
                NearText = evalException.NearText,
                Token = evalException.Token
            };
        }
        
        #endregion
    }
}
