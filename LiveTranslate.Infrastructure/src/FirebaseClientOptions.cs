/*
 * Immutable record holding four string settings: the project id, API key, internal auth domain and
 * backend URL.
 */
using LiveTranslate.Core;
using System.Buffers.Text;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.Infrastructure;

public sealed record FirebaseClientOptions(
    string ProjectId,
    string ApiKey,
    string InternalAuthDomain,
    string BackendUrl);
