using System;

namespace BRIVOVIO.Common.Infrastructure
{
    /// <summary>
    /// …Ë÷√”√ªß≤Ÿ◊˜¥ÌŒÛ“Ï≥£
    /// </summary>
    public class UserOperationException : Exception
    {
        /// <summary>
        /// 
        /// </summary>
        public UserOperationException()
            : base()
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="message"></param>
        public UserOperationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public UserOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
