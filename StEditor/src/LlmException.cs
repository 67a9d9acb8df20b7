using System;

namespace StEditor;

/// <summary>Исключение при обращении к языковой модели.</summary>
public sealed class LlmException : Exception
{
    /// <summary>
    /// The inner exception is optional so that callers can report failures that have no underlying
    /// exception.
    /// </summary>
    public LlmException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
