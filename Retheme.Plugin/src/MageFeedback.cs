using System;
using System.Collections.Generic;
using System.Linq;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    // Class feedback notices: level-ups, restored capstones, mastery points,
    // promotions and passive ranks, plus the mage's aggregated XP line.
    internal static class MageFeedback
    {
        // One important notice per client frame, at least Gap seconds apart;
        // a notice that can't go out yet waits for a later frame.
        private const float Gap = 2.5f;
        /// <summary>
        /// Zero at start, so the first notice can go out at once; after each send it becomes send
        /// time plus Gap.
        /// </summary>
        private static float _nextAllowed;

        // The queue stores the finished string, not a closure over State --
        // a closure would keep dereferencing a field that may be replaced.
        private static readonly Queue<(string Text, RewardCues.Cue Cue)> Important =
            new Queue<(string, RewardCues.Cue)>();

        private static readonly XpAggregator Xp = new XpAggregator(3d);

        // Drops every pending notice and the pending XP aggregate.
        internal static void Clear()
        {
            Important.Clear();
            Xp.Clear();
        }

        // An XP delta the server granted. Everything it means -- class level,
        // mastery, capstone, points -- lives in Core.
        internal static void OnGrant(XpRouting r, int levelBefore)
        {
            try
            {
                CharacterState state = RethemePlugin.State;

                MageConfig cfg = RethemePlugin.Config;
                if (ClassGate.IsNecromancer)
                {
                    // Each passive rank reached by this level-up gets its own line.
                    if (state.Level > levelBefore)
                        foreach (PassiveGain g in Passives.Ladder("necromancer")
                                                          .Where(g => g.Level > levelBefore
                                                                      && g.Level <= state.Level))
                            Important.Enqueue((NecromancerText.PassiveStepText(g), RewardCues.Cue.Level));
                    // Necromancer grants stop here, so their XP never enters the mage aggregate.
                    return;
                }

                if (!ClassGate.IsMage)
                    return;

                // Added before the level checks, so an XP gain always reaches the aggregate even
                // when it also produces notices.
                Xp.Add(r.ToClass, r.ToMastery, Time.unscaledTime);

                // Level first, then a capstone line for each tier this gain
                // crossed whose choice is already made.
                if (state.Level > levelBefore)
                {
                    // An empty choice leaves kind null rather than asking CompanionMath for a
                    // kind.
                    string choice = ClassGate.MageChoice(5);
                    PetKind? kind = string.IsNullOrEmpty(choice)
                        ? (PetKind?)null
                        : Retheme.Core.CompanionMath.KindFor(choice);
                    ClassState cls = state.ActiveState;
                    // Only tiers crossed with the rank met and no choice yet; tiers with a choice
                    // get a CapstoneRestored line below, so one tier is never listed twice.
                    IEnumerable<int> beyond = state.ActiveDefinition.Tiers
                        .Where(t => t.Level > levelBefore && t.Level <= state.Level
                                    && cls.Rank >= t.RequiredRank && !cls.Choices.ContainsKey(t.Level))
                        .Select(t => t.Level);
                    Important.Enqueue((FeedbackModel.LevelUp(
                        cfg, levelBefore, state.Level, kind,
                        ClassGate.MageChoice(1) == "conjurer",
                        ClassGate.MageChoice(15) == "potency",
                        ClassGate.MageChoice(1) == "caster",
                        beyond), RewardCues.Cue.Level));
                }

                // Runs after the level line is queued, so restored capstones always follow it.
                foreach (TalentTier tier in state.ActiveDefinition.Tiers)
                    if (state.Level > levelBefore && levelBefore < tier.Level
                        && state.Level >= tier.Level
                        && state.ActiveState.Choices.ContainsKey(tier.Level)
                        && state.ActiveState.Rank >= tier.RequiredRank)
                        Important.Enqueue((FeedbackModel.CapstoneRestored(tier.Level), RewardCues.Cue.Level));

                // Mastery points go last, after the level and capstone lines from the same grant.
                if (r.PointsEarned > 0)
                    Important.Enqueue((FeedbackModel.MasteryPoint(
                        r.PointsEarned, state.PointsAvailable), RewardCues.Cue.Mastery));

                // Keep only the newest notices.
                while (Important.Count > 6)
                    Important.Dequeue();
            }
            catch (Exception e)
            {
                // Notices queued before the failure stay in the queue.
                RethemePlugin.Logger.LogWarning("[feedback] " + e.Message);
            }
        }

        // The mage advanced a rank: announce it with the tiers it unlocked.
        internal static void OnPromoted(CharacterState state, int rankBefore)
        {
            try
            {
                if (!ClassGate.IsMage)
                    return;
                ClassState cls = state.ActiveState;
                IEnumerable<int> beyond = state.ActiveDefinition.Tiers
                    .Where(t => t.RequiredRank > rankBefore && t.RequiredRank <= cls.Rank)
                    .Select(t => t.Level);
                Important.Enqueue((FeedbackModel.Promotion(
                    state.ActiveRankName, state.Ceiling, beyond), RewardCues.Cue.Promotion));
            }
            catch (Exception e)
            {
                RethemePlugin.Logger.LogWarning("[feedback] " + e.Message);
            }
        }

        // Per-frame: decide whether a notice goes out now and fire the cue
        // with it; otherwise idle. Nothing goes out while the player is
        // absent, dead, in a cutscene, or another notice is pending.
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (!ClassGate.IsMage && !ClassGate.IsRanger && !ClassGate.IsNecromancer)
            {
                // Clear only runs when notices are queued, so a pending XP aggregate is dropped
                // only then.
                if (Important.Count > 0)
                    Clear();
                return;
            }
            if (player == null || player.IsDead() || player.InCutscene()
                || RethemePlugin.PendingNotice != null)
                return;
            // Unscaled time keeps the gap steady when the game's time scale changes.
            if (Time.unscaledTime < _nextAllowed)
                return;
            string msg;
            RewardCues.Cue cue = RewardCues.Cue.None;
            // Queued notices come first; the XP aggregate is flushed only when the queue is empty.
            if (Important.Count > 0)
                (msg, cue) = Important.Dequeue();
            else
                // The mage's own aggregate goes through the same spaced channel.
                msg = ClassGate.IsMage ? Xp.Flush(Time.unscaledTime, false) : null;
            // Nothing to show: the gap is not restarted and no cue plays.
            if (msg == null)
                return;
            // The cue plays only alongside a message that actually goes out.
            RewardCues.Play(player, cue);
            _nextAllowed = Time.unscaledTime + Gap;
            player.Message(MessageHud.MessageType.TopLeft, msg);
        }

    }
}
