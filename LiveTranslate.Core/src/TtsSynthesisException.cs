/*
 * An IOException that carries a TtsFailureKind, fixed at construction, so callers catching it can
 * branch on Kind.
 */
using System.IO;

namespace LiveTranslate.Core
{
    public sealed class TtsSynthesisException : IOException
    {
        public TtsSynthesisException(TtsFailureKind kind, string message) : base(message) { Kind = kind; }
        public TtsFailureKind Kind { get; }
    }
}
