/*
 * A failed download. Retryable tells GameUpdater whether another attempt can help (5xx, timeout,
 * reset, truncation) or the failure is final (404, size cap).
 */
using System;

namespace BrataRen.Update
{
    public sealed class DownloadException : Exception
    {
        public bool Retryable { get; }

        public DownloadException(string message, bool retryable, Exception inner) : base(message, inner)
        {
            Retryable = retryable;
        }
    }
}
