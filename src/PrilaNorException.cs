/*
 * Defines the exception the tunnel classes throw for failures such as a private key file that
 * cannot be read, carrying a message and optionally the exception that caused it.
 */
using System;

namespace jp.torlatix.app.tunnel
{
    /// <summary>
    /// Torlatixトンネルのクラスから発生した例外です。利用者向けに説明できます。
    /// </summary>
    public class PrilaNorException : Exception
    {
        public PrilaNorException(String message)
            : base(message)
        {
        }
        public PrilaNorException(String message, Exception ex)
            : base(message, ex)
        {
        }
    }
}
