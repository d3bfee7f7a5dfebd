/*
 * Hooks game events at script load and turns creature deaths and severed limbs into throes or
 * falls, which are held in one shared list and driven from the three update callbacks. Kill events
 * mark a cause at start and create a throe at end, subject to settings, a percentage chance and a
 * cap that evicts the oldest entries. Hit events log and process injuries at start, and at end
 * they route later hits into a running throe or end it on a finishing blow. Slices are timestamped
 * in a short list so other code can ask whether a creature was cut recently. Despawn and level
 * unload clear the state held by the helper classes and release each throe being removed.
 */
using System;
using System.Collections.Generic;
using ThunderRoad;
using UnityEngine;
using DeathCore;

namespace RealisticDeaths
{
    public sealed class Throes : ThunderScript
    {
        /// <summary>
        /// Counts every throe and fall started since load; it is only ever increased here and is
        /// not reset, not even on level unload.
        /// </summary>
        internal static int StartCount() => startCount;
        static int startCount;

        // throes and falls currently playing out
        internal static readonly List<Throe> activeThroes = new List<Throe>();

        /// <summary>
        /// Signature() turns each entry, minus 3, into one character.
        /// </summary>
        static readonly int[] signatureCodes =
            { 112, 114, 103, 100, 120, 119, 107, 114, 117 };

        /// <summary>
        /// Creates the coroutine runner before subscribing the handlers; modData may be null, in
        /// which case a null path is handed to the sound loader.
        /// </summary>
        public override void ScriptLoaded(ModManager.ModData modData)
        {
            base.ScriptLoaded(modData);

            CoroutineRunner.GetOrCreate();
            EventManager.onCreatureKill += new EventManager.CreatureKillEvent(OnCreatureKill);
            EventManager.onCreatureHit += new EventManager.CreatureHitEvent(OnCreatureHit);
            EventManager.onCreatureDespawn += new EventManager.CreatureDespawnedEvent(OnCreatureDespawn);
            EventManager.onLevelUnload += new EventManager.LevelLoadEvent(OnLevelUnload);
            // track slices
            EventManager.onRagdollSliced += new EventManager.RagdollSlicedEvent(OnRagdollSliced);

            DeathSounds.LoadSoundsFrom(modData?.fullPath);
            DeathSounds.EnsureBanksLoaded();
            StylePresets.Attach(modData);
            // After branding is reported, Signature() is compared with the decoded name, and a
            // mismatch only writes a debug line while loading carries on.
            Branding.ReportBranding();

            // log when the signature does not match the branding
            if (Signature() != Branding.DecodeXorName()) ModLogger.LogDebug("sig " + Signature());
        }

        /// <summary>
        /// Shifts each code down by three, so the result always has as many characters as
        /// signatureCodes has entries, nine.
        /// </summary>
        static string Signature()
        {
            var c = new char[signatureCodes.Length];
            for (int i = 0; i < c.Length; i++) c[i] = (char)(signatureCodes[i] - 3);
            return new string(c);
        }


        /// <summary>
        /// Runs once per physics step in this order: presets, pending vital hits, wounds, then the
        /// throes.
        /// </summary>
        public override void ScriptFixedUpdate()
        {
            base.ScriptFixedUpdate();

            // Subscribe and UpdateWounded sit outside any try block, so an exception from either
            // ends this step before the throes are ticked.
            StylePresets.Subscribe();
            try { VitalHitHandler.ProcessPendingHits(); }
            catch (Exception e) { ModLogger.LogError("injuries", e); }
            WoundTracker.UpdateWounded();

            // Walks backwards so RemoveAt(i) does not shift entries still to be visited; a Tick
            // that throws counts as finished, so a broken throe cannot fail on every step.
            for (int i = activeThroes.Count - 1; i >= 0; i--)
            {
                var throe = activeThroes[i];
                bool keep;
                try { keep = throe.Tick(); }
                catch (Exception e)
                {
                    ModLogger.LogError("tick", e);
                    keep = false;
                }

                if (!keep)
                {
                    // A failing Release is logged and the entry is still removed, so a throe whose
                    // tick ended never stays in the list.
                    try { throe.Release(); }
                    catch (Exception e) { ModLogger.LogError("release", e); }
                    activeThroes.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Per rendered frame: mouth and press effects, gore mod options, then decal fading; only
        /// the decal update is guarded.
        /// </summary>
        public override void ScriptUpdate()
        {
            base.ScriptUpdate();
            WoundTracker.UpdatePressAndMouth();
            GoreModCompat.ApplyModOptions();
            try { DecalFadeManager.UpdateAll(); }
            catch (Exception e) { ModLogger.LogError("puddles", e); }
        }

        /// <summary>
        /// Late ticks go to every active throe; unlike the fixed update, a throw here is only
        /// logged and the throe stays in the list.
        /// </summary>
        public override void ScriptLateUpdate()
        {
            base.ScriptLateUpdate();
            WoundTracker.UpdateLimpAll();
            for (int i = 0; i < activeThroes.Count; i++)
            {
                try { activeThroes[i].LateTick(); }
                catch (Exception e) { ModLogger.LogError("late", e); }
            }
        }

        /// <summary>
        /// Kill events arrive twice: OnStart only records the cause for non-player creatures, and
        /// OnEnd decides whether a throe starts.
        /// </summary>
        static void OnCreatureKill(Creature creature, Player player, CollisionInstance collision, EventTime eventTime)
        {
            if (eventTime == EventTime.OnStart)
            {
                // just mark the cause at the start of the kill
                try { if (creature != null && !creature.isPlayer) DeathRules.MarkCreatureCause(creature); }
                catch (Exception e) { ModLogger.LogError("mark", e); }
                return;
            }

            if (eventTime != EventTime.OnEnd) return;

            try
            {
                // Players, kills reported with a player argument, and creatures that already have
                // a throe are skipped, so no creature gets two.
                if (!Settings.Enabled || creature == null || creature.isPlayer || player != null) return;
                if (FindThroe(creature) != null) return;
                if (!Throe.CanStartThroes(creature)) return;

                bool fromPlayer = IsPlayerCaused(creature, collision);
                if (Settings.OnlyPlayerKills && !fromPlayer) return;

                // Integer Random.Range excludes its upper bound and yields 0 to 99; with Chance 30
                // the values 0 to 29 pass, so Chance 0 never starts a throe and 100 or more always
                // does.
                if (UnityEngine.Random.Range(0, 100) >= Settings.Chance)
                {
                    ModLogger.LogDebug("no throes for " + creature.name + " (chance)");
                    return;
                }

                // Evicts from the front, the oldest, until one slot is free; a MaxAtOnce of 0 or
                // less acts as 1. With a cap of 2 and two throes running, the first is released
                // and removed before the new one is added. A throwing Release here aborts the
                // start and is caught below.
                while (activeThroes.Count >= Mathf.Max(1, Settings.MaxAtOnce))
                {
                    activeThroes[0].Release();
                    activeThroes.RemoveAt(0);
                }

                // The same constructor StartFall uses, here with false and Fall.None for a throe
                // that follows a kill.
                var throe = new Throe(creature, collision, fromPlayer, false, Fall.None);
                activeThroes.Add(throe);
                startCount++;
                ModLogger.LogDebug("throes start " + throe.Describe());
            }
            catch (Exception e) { ModLogger.LogError("kill", e); }
        }

        // lastInteractionCreature first, then the item that struck and the
        // hand that cast a spell
        internal static bool IsPlayerCaused(Creature creature, CollisionInstance collision)
        {
            // With no local player creature every death counts as not player caused; a null
            // collision leaves only the lastInteractionCreature check.
            var playerCreature = Player.local != null ? Player.local.creature : null;
            if (playerCreature == null) return false;
            if (creature.lastInteractionCreature == playerCreature) return true;
            if (collision == null) return false;

            // The striking item is reached through the source collider group's handler; either
            // being null leaves item null and moves on to the spell check.
            var item = collision.sourceColliderGroup != null && collision.sourceColliderGroup.collisionHandler != null
                ? collision.sourceColliderGroup.collisionHandler.item : null;
            if (item != null && item.lastHandler != null && item.lastHandler.creature == playerCreature) return true;

            // a spell cast by the player
            if (collision.casterHand != null && collision.casterHand.mana != null && collision.casterHand.mana.creature == playerCreature)
                return true;

            return false;
        }

        // recent cuts, kept for five seconds
        private struct SlicedEntry { public Creature Creature; public float SlicedTime; }
        /// <summary>
        /// Entries are appended in time order, so the oldest sits at index 0 and can be trimmed
        /// from the front.
        /// </summary>
        private static readonly List<SlicedEntry> recentSlices = new List<SlicedEntry>();

        /// <summary>
        /// The slice is recorded for every event time, so one cut can add more than one entry; the
        /// debug line is written only at OnEnd.
        /// </summary>
        static void OnRagdollSliced(RagdollPart part, EventTime eventTime)
        {
            if (part == null || part.ragdoll == null || part.ragdoll.creature == null) return;
            var creature = part.ragdoll.creature;
            if (creature.isPlayer) return;
            while (recentSlices.Count > 0 && Time.time - recentSlices[0].SlicedTime > 5f) recentSlices.RemoveAt(0);
            recentSlices.Add(new SlicedEntry { Creature = creature, SlicedTime = Time.time });

            if (eventTime != EventTime.OnEnd || !ModLogger.DebugEnabled()) return;
            ModLogger.LogDebug("sliced " + creature.name + " " + part.name
                + " killed=" + creature.isKilled
                + " easyDismemberment=" + Damager.easyDismemberment);
        }

        /// <summary>
        /// Scans from newest to oldest and keeps going after a match so stale entries are still
        /// pruned; with window 2, a cut 1.5 seconds ago returns true, while one 3 seconds ago
        /// returns false but stays in the list.
        /// </summary>
        internal static bool WasRecentlySliced(Creature creature, float window)
        {
            float now = Time.time;
            bool found = false;
            for (int i = recentSlices.Count - 1; i >= 0; i--)
            {
                // Removing while walking backwards is safe. Entries for destroyed creatures and
                // entries older than five seconds are dropped. A window above five seconds
                // therefore behaves like five.
                if (now - recentSlices[i].SlicedTime > 5f || recentSlices[i].Creature == null) recentSlices.RemoveAt(i);
                else if (recentSlices[i].Creature == creature && now - recentSlices[i].SlicedTime <= window) found = true;
            }
            return found;
        }

        /// <summary>
        /// At OnStart each step has its own try so one failing handler does not stop the next;
        /// CheckLostLimb runs before ProcessHit and may already have set an infinite damage to
        /// zero.
        /// </summary>
        static void OnCreatureHit(Creature creature, CollisionInstance collision, EventTime eventTime)
        {
            if (creature == null || collision == null || creature.isPlayer) return;

            if (eventTime == EventTime.OnStart)
            {
                try { VitalHitHandler.LogHit(creature, collision); }
                catch (Exception e) { ModLogger.LogError("cut log", e); }
                try { CheckLostLimb(creature, collision); }
                catch (Exception e) { ModLogger.LogError("cripple", e); }
                try { VitalHitHandler.ProcessHit(creature, collision); }
                catch (Exception e) { ModLogger.LogError("injury", e); }
                return;
            }

            if (eventTime != EventTime.OnEnd) return;

            try
            {
                // A living creature records a pending cause, may be knocked out, and passes the
                // hit part to its running fall if one is active.
                if (!creature.isKilled)
                {
                    DeathRules.RecordPendingCause(creature, collision);
                    VitalHitHandler.TryKnockOut(creature, collision);

                    // a running fall gets the hit part
                    var running = FindThroe(creature);
                    if (running != null && running.IsActive())
                        running.OnPartHit(collision.damageStruct.hitRagdollPart);
                    return;
                }

                // from here the creature is already dead
                if (!Settings.FinishingBlow) return;

                // Only a creature that still has a throe can receive a finishing blow; otherwise
                // the hit is ignored.
                var throe = FindThroe(creature);
                if (throe == null) return;

                var item = collision.sourceColliderGroup != null && collision.sourceColliderGroup.collisionHandler != null
                    ? collision.sourceColliderGroup.collisionHandler.item : null;
                // a spell from someone other than the dying creature
                bool byOther = collision.casterHand != null
                    && (collision.casterHand.mana == null || collision.casterHand.mana.creature != creature);

                // a weapon held by someone else, or flying / grabbed by
                // telekinesis and last handled by someone else
                if (item != null)
                {
                    // Any holder other than the dying creature counts as someone else, as does a
                    // thrown or telekinesis-held item whose last handler is missing or another
                    // creature.
                    foreach (var hand in item.handlers)
                        if (hand != null && hand.creature != creature) byOther = true;

                    if (item.isFlying || item.isTelekinesisGrabbed)
                    {
                        if (item.lastHandler == null || item.lastHandler.creature != creature) byOther = true;
                    }
                }

                // Self-inflicted hits, hits under 3 damage and items the throe refuses are
                // ignored; a 2.5 damage slash by the player does nothing here.
                if (!byOther || collision.damageStruct.damage < 3f || !throe.AcceptsFinisher(item)) return;

                // A dismembering blow stops the throe with a reason naming the damage type and the
                // damage to one decimal; any other accepted hit is passed on as a part hit.
                if (IsDismemberingBlow(creature, collision)) throe.Stop("hit " + collision.damageStruct.damageType
                    + " " + collision.damageStruct.damage.ToString("0.#"));
                else throe.OnPartHit(collision.damageStruct.hitRagdollPart);
            }
            catch (Exception e) { ModLogger.LogError("hit", e); }
        }

        // a severed limb on a living creature starts a fall
        static void CheckLostLimb(Creature creature, CollisionInstance collision)
        {
            // Applies only to living creatures with lost limbs enabled, and the hit must either
            // complete a slice or carry infinite damage.
            if (!Settings.Enabled || !Settings.LostLimbs || creature.isKilled) return;
            var damage = collision.damageStruct;
            if (!damage.sliceDone && !float.IsPositiveInfinity(damage.damage)) return;
            if (!Throe.CanLoseLimb(creature, damage.hitRagdollPart)) return;

            // With a throe already present no new fall starts; while that throe is active, an
            // infinite damage value is set to zero for the rest of hit processing.
            var throe = FindThroe(creature);
            if (throe != null)
            {
                if (throe.IsActive() && float.IsPositiveInfinity(damage.damage))
                    collision.damageStruct.damage = 0f;
                return;
            }

            // Damage is zeroed only when a fall really started, so a failed chance roll leaves
            // infinite damage in place.
            if (StartFall(creature, collision, Fall.Limb) && float.IsPositiveInfinity(damage.damage))
                collision.damageStruct.damage = 0f;
        }

        /// <summary>
        /// Adds the enabled, null, living and no-existing-throe checks that StartFall leaves to its
        /// callers.
        /// </summary>
        internal static bool TryStartFall(Creature creature, CollisionInstance collision, Fall fall)
        {
            if (!Settings.Enabled || creature == null || creature.isKilled || FindThroe(creature) != null) return false;
            return StartFall(creature, collision, fall);
        }

        /// <summary>
        /// Follows the kill path with the same player, chance and eviction steps, but passes true
        /// and the given Fall and reports whether a fall began.
        /// </summary>
        static bool StartFall(Creature creature, CollisionInstance collision, Fall fall)
        {
            if (!Throe.CanStartFall(creature)) return false;
            bool fromPlayer = IsPlayerCaused(creature, collision);
            if (Settings.OnlyPlayerKills && !fromPlayer) return false;

            if (UnityEngine.Random.Range(0, 100) >= Settings.Chance)
            {
                ModLogger.LogDebug("no crawl for " + creature.name + " (chance)");
                return false;
            }

            while (activeThroes.Count >= Mathf.Max(1, Settings.MaxAtOnce))
            {
                activeThroes[0].Release();
                activeThroes.RemoveAt(0);
            }

            var throe = new Throe(creature, collision, fromPlayer, true, fall);
            activeThroes.Add(throe);
            startCount++;
            ModLogger.LogDebug("fell " + fall + " " + throe.Describe());
            return true;
        }

        // whether a finishing blow ends the throes outright
        static bool IsDismemberingBlow(Creature creature, CollisionInstance collision)
        {
            // Checks run in order: a completed slice always ends the throes, then a slow non-spell
            // impact never does, then damage of 25 or more, a type other than slash, pierce or
            // blunt, or a head or neck hit does.
            var damage = collision.damageStruct;
            if (damage.sliceDone) return true;

            // too slow, unless a spell
            if (collision.impactVelocity.sqrMagnitude < Throe.MinSwingSpeed * Throe.MinSwingSpeed && collision.casterHand == null) return false;

            if (damage.damage >= 25f) return true;

            if (damage.damageType != DamageType.Slash
                && damage.damageType != DamageType.Pierce
                && damage.damageType != DamageType.Blunt) return true;

            var part = damage.hitRagdollPart;
            if (part == null) return false;
            if (part.type == RagdollPart.Type.Head
                || part.type == RagdollPart.Type.Neck) return true;

            // a pierce two parts below the head
            var head = creature.ragdoll != null ? creature.ragdoll.headPart : null;
            // upperChest is the head's grandparent part; a missing head or parent leaves it null,
            // and since part is non-null here the comparison then fails.
            var upperChest = head != null && head.parentPart != null ? head.parentPart.parentPart : null;
            return part == upperChest && damage.damageType == DamageType.Pierce;
        }

        /// <summary>
        /// Only OnStart is handled; every helper forgets the creature before its throe, if any, is
        /// stopped and released.
        /// </summary>
        static void OnCreatureDespawn(Creature creature, EventTime eventTime)
        {
            if (eventTime != EventTime.OnStart) return;

            DeathRules.ForgetCreature(creature);
            VitalHitHandler.ForgetCreature(creature);
            BoneBreakHandler.ForgetCreature(creature);
            WoundTracker.RemoveWound(creature, true);
            Throe.ForgetCreature(creature);

            var throe = FindThroe(creature);
            if (throe == null) return;
            // Stop runs before Release and only Release is guarded.
            throe.Stop("despawn");
            try { throe.Release(); }
            catch (Exception e) { ModLogger.LogError("despawn", e); }
            activeThroes.Remove(throe);
        }

        /// <summary>
        /// Only OnStart is handled; slices, decals and each helper's state are cleared, then every
        /// throe is stopped and released, a failing Release being logged while the loop goes on.
        /// </summary>
        static void OnLevelUnload(LevelData level, LevelData.Mode mode, EventTime eventTime)
        {
            if (eventTime != EventTime.OnStart) return;
            DeathRules.ClearAll();
            recentSlices.Clear();
            DecalFadeManager.ClearAll();
            VitalHitHandler.ClearAll();
            BoneBreakHandler.ResetAll();
            WoundTracker.ClearAll();
            Throe.ClearClosedEyes();
            foreach (var throe in activeThroes)
            {
                throe.Stop("unload");
                try { throe.Release(); }
                catch (Exception e) { ModLogger.LogError("unload", e); }
            }
            activeThroes.Clear();
        }

        /// <summary>
        /// Linear search returning the first throe for the creature; the start paths in this class
        /// check it first so they do not add a second.
        /// </summary>
        internal static Throe FindThroe(Creature creature)
        {
            if (creature == null) return null;
            foreach (var throe in activeThroes)
                if (throe.creature == creature) return throe;
            return null;
        }
    }
}
