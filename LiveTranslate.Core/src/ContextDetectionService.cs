/*
 * Declares the script alignment states and the routes a translation can take.
 */
namespace LiveTranslate.Core;

public enum ScriptAlignmentState { Matched, Probable, OffScript, Recovering }
public enum ScriptTranslationRoute { Prepared, LiveWithScriptContext, LiveOffScriptContextual, LiveOffScript, WarnOnly }
