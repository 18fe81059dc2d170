/*
 * Immutable option records pairing an id or matching settings with display labels for script
 * selection choices.
 */
using LiveTranslate.Core;
using System;

namespace LiveTranslate.App.ViewModels;

public sealed record ScriptKindOption(string Id, string Label);

public sealed record OffScriptBehaviorOption(string Id, string Label, string Description);

public sealed record ScriptSensitivityOption(string Label, ScriptMatchingSettings Settings);

public sealed record ScriptDomainOption(Guid? Id, string Label);
