/*
 * Subscribes a diagnostic log to a translation runner's validation events, but only when the log
 * is also an observation sink that reports observation enabled.
 */
namespace LiveTranslate.Core;

internal static class ContextualValidationDiagnostics
{
    internal static void Attach(ContextualTranslationRunner runner, IDiagnosticLog log)
    {
        try
        {
            if (log is IContextualValidationObservationSink sink &&
                sink.IsContextualValidationObservationEnabled)
            {
                // Event subscription adds to earlier ones, so attaching the same log to the same
                // runner twice delivers each observation twice.
                runner.ValidationObserved += sink.ObserveContextualValidation;
            }
        }
        catch
        {
            // Diagnostics are optional; attaching them must never fail the caller.
        }
    }
}
