/*
 * Pairs each presentation language code with a route id by position, then uses those ids to map
 * codes to route languages and to narrow a transcript snapshot to one route's translations.
 * Positions without a usable id fall back to the plain code or the whole snapshot.
 */
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

internal static class PresentationRouteBinding
{
    /// <summary>
    /// Only fills RouteIds when it is null; an unmatched code gets a default tuple, so its position
    /// holds Guid.Empty.
    /// </summary>
    internal static PresentationConfiguration Bind(PresentationConfiguration configuration, IReadOnlyList<(Guid Id, string LanguageCode, bool IsTranslation)> routes) => configuration with
    {
        RouteIds = configuration.RouteIds ?? configuration.LanguageCodes.Select(code =>
            routes.FirstOrDefault(route => route.IsTranslation && route.LanguageCode.Equals(code, StringComparison.OrdinalIgnoreCase)).Id).ToArray()
    };

    internal static IReadOnlyList<string> Resolve(
        PresentationConfiguration configuration,
        IReadOnlyList<(Guid Id, string LanguageCode, bool IsTranslation)> routes) =>
        configuration.LanguageCodes.Select((code, index) =>
        {
            var ids = configuration.RouteIds;
            // Ids align by index, so codes [en, fr] with ids [X] keep fr unchanged.
            if (ids is null || index >= ids.Count || ids[index] == Guid.Empty)
                return code;
            var route = routes.FirstOrDefault(route => route.Id == ids[index]);
            // An id missing from routes also falls back to the configured code.
            return route.Id == Guid.Empty ? code : route.LanguageCode;
        }).ToArray();

    internal static SessionTranscriptSnapshot ForRoute(
        SessionTranscriptSnapshot snapshot,
        PresentationConfiguration configuration,
        string code,
        IReadOnlyList<(Guid Id, string LanguageCode, bool IsTranslation)> routes)
    {
        var sourceIndex = configuration.LanguageCodes.ToList().FindIndex(value => value.Equals(code, StringComparison.OrdinalIgnoreCase));
        var ids = configuration.RouteIds;
        if (ids is null || sourceIndex < 0 || sourceIndex >= ids.Count || ids[sourceIndex] == Guid.Empty)
            return snapshot;
        var id = ids[sourceIndex];
        // If the id belongs to no translation route, every timeline fails the filter and
        // Translations becomes empty.
        return snapshot with
        {
            Translations = snapshot.Translations
                .Where(timeline => routes.Any(route => route.Id == id && route.IsTranslation) && timeline.RouteIds.Contains(id))
                .ToArray()
        };
    }
}
