
/*
 * Builds a repeatable sound profile for a level from its name alone. It strips a "Level - "
 * prefix, picks a material from keyword groups, flags dampness from a separate word list, and
 * hashes the lowercased name to choose a base pitch. The material then sets the room value.
 */
namespace GallaZo;

/// <summary>A deterministic sonic identity for a level, derived only from its name.</summary>
internal sealed class Place
{
    /// <summary>
    /// Groups are scanned in order, so a name containing "minecraft" becomes wood before earth's
    /// "mine" is ever tested.
    /// </summary>
    private static readonly string[][] Materials =
    {
        new[] {"wood", "manor", "mansion", "wizard", "academy", "village", "cabin", "house", "farm", "barn", "minecraft", "hotel"},
        new[] {"earth", "mine", "cave", "garden", "forest", "swamp", "root", "grove"},
        new[] {"stone", "museum", "stronghold", "fort", "castle", "mire", "temple", "desert", "tomb", "crypt", "church", "prison"},
        new[] {"metal", "arctic", "station", "bunker", "vault", "office", "factory", "lab", "fnaf", "pizza", "ship", "mall", "plant"},
    };

    private static readonly string[] Damp = {"damp", "mire", "swamp", "sewer", "cave", "water", "mine", "marsh"};

    private static readonly double[] Roots = {41.2, 43.65, 46.25, 49.0, 51.91, 55.0, 58.27};

    internal string name = "";
    internal string material = "plain";
    internal int id;
    internal double root = 49.0;
    internal double room = 0.55;
    internal bool damp;

    internal static Place For(string levelName, int id)
    {
        var letters = (levelName ?? "").Replace("Level - ", "").Trim();
        var lower = letters.ToLowerInvariant();
        var place = new Place {id = id, name = letters};

        // The first entry of each group is the material; the rest are keywords for it.
        foreach (var group in Materials)
        {
            // The loop condition stops all scanning once a material is set, so a later group never
            // overrides an earlier match.
            for (var i = 1; i < group.Length && place.material == "plain"; i++)
            {
                if (lower.Contains(group[i]))
                {
                    place.material = group[0];
                }
            }
        }

        // Removing "minecraft" keeps its "mine" substring from marking the place damp.
        var words = lower.Replace("minecraft", "");
        foreach (var word in Damp)
        {
            if (words.Contains(word))
            {
                place.damp = true;
            }
        }

        // FNV-1a over UTF-16 chars, with unsigned multiplication wrapping, so equal names always
        // give the same root.
        var hash = 2166136261u;
        foreach (var character in lower)
        {
            hash = (hash ^ character) * 16777619u;
        }

        place.root = Roots[hash % (uint) Roots.Length];
        // A name matching no group stays "plain" and keeps 0.55.
        place.room = place.material == "stone" ? 0.85 : place.material == "metal"
            ? 0.70 : place.material == "earth" ? 0.60 : place.material == "wood" ? 0.45 : 0.55;
        return place;
    }

    internal string Describe()
        => $"{name}: {material}{(damp ? ", damp" : "")}, keynote {root:0} Hz";
}
