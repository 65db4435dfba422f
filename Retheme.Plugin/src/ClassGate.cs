using Retheme.Core;

namespace Retheme.Plugin
{
    internal static class ClassGate
    {
        /// <summary>
        /// The property pattern is false when State is null, so every check reads false with no
        /// state loaded.
        /// </summary>
        internal static bool IsBerserker => RethemePlugin.State is { ActiveClassId: ClassIds.Berserker };
        internal static bool IsWarrior => RethemePlugin.State is { ActiveClassId: ClassIds.Warrior };
        internal static bool IsNecromancer => RethemePlugin.State is { ActiveClassId: ClassIds.Necromancer };
        internal static bool IsRanger => RethemePlugin.State is { ActiveClassId: ClassIds.Ranger };
        internal static bool IsMage => RethemePlugin.State is { ActiveClassId: ClassIds.Mage };

        /// <summary>The Mage's active pick at the given tier.</summary>
        internal static string MageChoice(int tier) => RethemePlugin.State.ActiveChoiceOf(ClassIds.Mage, tier);

        /// <summary>
        /// Warrior is playable only while unfinished classes are enabled.
        /// </summary>
        internal static bool IsPlayable(string classId) =>
            classId == ClassIds.Mage || classId == ClassIds.Berserker || classId == ClassIds.Necromancer || classId == ClassIds.Ranger
            || (UnfinishedEnabled && classId == ClassIds.Warrior);

        /// <summary>A class is offered when it is playable or the character already has it.</summary>
        internal static bool IsOffered(Retheme.Core.CharacterState state, string classId) =>
            IsPlayable(classId) || state.GetClass(classId) != null;

        /// <summary>Unfinished classes are enabled by the override, else by test mode or the config setting.</summary>
        internal static bool UnfinishedEnabled => UnfinishedOverride ?? RethemePlugin.TestMode || RethemePlugin.EnableUnfinishedClasses;
        internal static bool? UnfinishedOverride;

        /// <summary>Display name of the active class.</summary>
        internal static string ActiveName => RethemePlugin.State.ActiveDefinition?.DisplayName ?? "No class";
    }
}
