// Stand-in for ABP's JSON localization (Volo.Abp.Localization): a resource type's texts are read from
// the embedded file Localization/<resource name without "Resource">/en.json of the resource's assembly.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Localization;

namespace Volo.Abp.Localization;

public class JsonStringLocalizer : IStringLocalizer
{
    private static readonly ConcurrentDictionary<Type, JsonStringLocalizer> Localizers = new();
    private readonly Dictionary<string, string> _texts = new();

    /// <summary>
    /// Only the en.json texts are loaded, so results never follow the current UI culture the way
    /// ABP's JSON localization does.
    /// </summary>
    private JsonStringLocalizer(Type resourceType)
    {
        if (resourceType == null)
            return;
        var folder = resourceType.Name.EndsWith("Resource") ? resourceType.Name[..^"Resource".Length] : resourceType.Name;
        var assembly = resourceType.Assembly;
        var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith($".Localization.{folder}.en.json"));
        if (resourceName == null)
            return;
        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var document = JsonDocument.Parse(stream);
        foreach (var text in document.RootElement.GetProperty("texts").EnumerateObject())
            _texts[text.Name] = text.Value.GetString();
    }

    public static JsonStringLocalizer For(Type resourceType)
        => resourceType == null ? new JsonStringLocalizer(null) : Localizers.GetOrAdd(resourceType, t => new JsonStringLocalizer(t));

    public LocalizedString this[string name]
        => _texts.TryGetValue(name, out var value) ? new LocalizedString(name, value) : new LocalizedString(name, name, true);

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            var text = this[name];
            return new LocalizedString(name, string.Format(text.Value, arguments), text.ResourceNotFound);
        }
    }

    /// <summary>
    /// includeParentCultures is ignored here and all loaded texts are returned.
    /// </summary>
    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        => _texts.Select(t => new LocalizedString(t.Key, t.Value));
}
