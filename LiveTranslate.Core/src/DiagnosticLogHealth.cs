/*
 * Snapshot of diagnostic log health: any failure flag or dropped entry counts as a problem.
 */
using System.Text.Json;

namespace LiveTranslate.Core;

public sealed record DiagnosticLogHealth(bool WriterFailed, bool MaintenanceFailed, long DroppedEntries)
{
    public bool HasProblem => WriterFailed || MaintenanceFailed || DroppedEntries > 0;
}
