/*
 * Maps a class id to fixed UI strings through switch expressions. An unlisted id gets an empty
 * blurb or an empty ultimate list. It also builds the promotion message from a ladder of level
 * ceilings indexed by rank.
 */
namespace Retheme.Core;

/// <summary>Plain-language class blurb and ultimate description per class, for UI.</summary>
public static class ClassText
{
    /// <summary>
    /// Ids without a case, including any unknown id, yield an empty string.
    /// </summary>
    public static string Blurb(string classId) => classId switch
    {
        "mage" => "Cast fire, frost or lightning bolts with Eitr, backed by an elemental companion that fights at your side. Your spells and your companion grow as you rise.",
        "berserker" => "Hit things to build Fury, then spend it to hit harder. Works with any melee weapon. Your rage gains new uses with every rank.",
        "ranger" => "A bow and a Dire Wolf that hunts beside you. Mark your prey, loose arrows from range and let the wolf finish what you start.",
        "necromancer" => "Summon skeletal thralls using blood magic, growing in number as you advance.\nChoose between enhancing your damage over time abilities with Wither and Pestilence, or a Revenant pet that can use melee talents of its own.",
        "warrior" => "A melee fighter built on timing and weapon mastery: parry, guard and counter. Early access, not yet played in depth.",
        _ => "",
    };

    /// <summary>
    /// Warrior has no case, so it gets the empty list just as an unknown id does; each pair is a
    /// name followed by its description.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Ultimates(string classId) => classId switch
    {
        "mage" => [Entry("Cataclysm", "A three-wave blast of fire, frost and lightning."), Entry("Avatar", "All three elemental companions fight beside you.")],
        "berserker" => [Entry("Bloodbath", "A heavy strike that heals you, then a short enrage."), Entry("Last Stand", "Seconds of immunity, with more damage as your health falls.")],
        "ranger" => [Entry("Pack Attack", "A volley of arrows and a pack of Dire Wolves."), Entry("Lone Kill", "The same volley with no wolves, hitting harder the weaker the target.")],
        "necromancer" => [Entry("Lich Form", "Become a lich: Siphon drains any enemy and a Bone Shield soaks up overheal."), Entry("Final Oath", "25 ghosts rise and home in on your enemies.")],
        _ => [],
    };

    // Announces the reached rank and the levels it opens; where no further levels open,
    // the text says that further experience earns mastery points.
    public static string PromotionText(string nextRankName, int[] rankCeilings, int rank)
    {
        // When rank is the last index or beyond it, there is no next ceiling, so only the new rank
        // name is announced.
        if (rank + 1 >= rankCeilings.Length) return "Promotion: you rise to the rank of " + nextRankName + ".";
        var from = rankCeilings[rank] + 1;
        var to = rankCeilings[rank + 1];
        // Example with ceilings [10, 20, 20]: rank 0 gives levels 11-20, while rank 1 gives from
        // 21 > to 20 and so uses the mastery-point wording.
        return from > to
            ? $"Promotion: you rise to the rank of {nextRankName}. Levels stop at {rankCeilings[rank]}; further experience earns mastery points."
            : $"Promotion: you rise to the rank of {nextRankName} and may gain levels {from}-{to}.";
    }

    internal static KeyValuePair<string, string> Entry(string name, string text) => new(name, text);
}
