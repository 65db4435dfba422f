namespace Retheme.Core;

// Orders class definitions deterministically by id and rejects duplicates.
public sealed class ClassRegistry
{
    private readonly Dictionary<string, ClassDefinition> _byId;
    public ClassRegistry(params ClassDefinition[] definitions)
    {
        _byId = new Dictionary<string, ClassDefinition>();
        // A duplicate id throws instead of overwriting, so each id maps to exactly one definition.
        foreach (var d in definitions) { if (_byId.ContainsKey(d.Id)) throw new ArgumentException("Duplicate class id '" + d.Id + "'."); _byId[d.Id] = d; }
    }

    /// <summary>
    /// Ordinal ordering keeps the list stable regardless of culture or constructor argument order.
    /// </summary>
    public IEnumerable<ClassDefinition> All => _byId.Values.OrderBy(d => d.Id, StringComparer.Ordinal);

    public bool TryGet(string id, out ClassDefinition? def) => _byId.TryGetValue(id, out def);

    /// <summary>The five implemented classes, ordered deterministically by id for stable UI.</summary>
    public static ClassRegistry Default { get; } = new(MageCatalog.Definition, BerserkerCatalog.Definition, NecromancerCatalog.Definition, RangerCatalog.Definition, WarriorCatalog.Definition);
}
