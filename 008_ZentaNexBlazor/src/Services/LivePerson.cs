/*
 * Describes a present user with a color slot taken from the user id and initials taken from the
 * name. Static helpers turn a group of people into an English phrase or sentence, or into a key
 * string.
 */
namespace ZentaNex.Blazor.Services;

/// <summary>A person who is present, with a stable color slot and initials for an avatar.</summary>
public sealed record LivePerson(Guid UserId, string Name)
{
    public const int ColorCount = 6;

    public int Color => ColorFor(UserId);

    public string ColorClass => $"person-{Color}";

    public string Initials => InitialsOf(Name);

    /// <summary>"A", "A and B", or "A, B, and C".</summary>
    public static string Names(IReadOnlyList<LivePerson> people) => people.Count switch
    {
        0 => string.Empty,
        1 => people[0].Name,
        2 => people[0].Name + " and " + people[1].Name,
        _ => string.Join(", ", people.Take(people.Count - 1).Select(person => person.Name)) + ", and " + people[people.Count - 1].Name,
    };

    public static string Sentence(IReadOnlyList<LivePerson> people, string doing) =>
        $"{Names(people)} {(people.Count == 1 ? "is" : "are")} {doing}";

    /// <summary>The user ids joined by spaces, or null when nobody is present.</summary>
    public static string? Key(IReadOnlyList<LivePerson> people)
    {
        if (people.Count != 0)
        {
            return string.Join(' ', people.Select(person => person.UserId));
        }

        return null;
    }

    /// <summary>
    /// Folds the id's bytes into a hash and masks off the sign bit after each step, so the hash
    /// never goes negative. The same id always gets the same slot, from 1 to ColorCount. For
    /// example, a hash of 20 gives 20 % 6 + 1 = 3.
    /// </summary>
    public static int ColorFor(Guid userId)
    {
        var hash = 17;
        foreach (var b in userId.ToByteArray())
        {
            hash = (hash * 31 + b) & int.MaxValue;
        }

        return hash % ColorCount + 1;
    }

    public static string InitialsOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "?";
        }

        // Splits on space, dot, underscore and hyphen. For example, "mary-jane" gives "MJ", a
        // single word "bob" gives "BO", and "x" gives "X".
        var words = name.Split(new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2)
        {
            return $"{words[0][0]}{words[1][0]}".ToUpperInvariant();
        }

        var single = words.Length == 1 ? words[0] : name.Trim();
        if (single.Length < 2)
        {
            return single.ToUpperInvariant();
        }

        return single.Substring(0, 2).ToUpperInvariant();
    }
}
