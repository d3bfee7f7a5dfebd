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
        /// Total number of throes and falls started since load. The cap never lowers it.
        /// </summary>
        internal static int StartCount() => startCount;
        static int startCount;

        // throes and falls currently playing out
        internal static readonly List<Throe> activeThroes = new List<Throe>();

        static readonly int[] signatureCodes =
            { 112, 114, 103, 100, 120, 119, 107, 114, 117 };

        public override void ScriptLoaded(ModManager.ModData b)
        {
            base.ScriptLoaded(b);

            CoroutineRunner.GetOrCreate();
            // Every handler is static and added once, when the script loads.
            EventManager.onCreatureKill += new EventManager.CreatureKillEvent(OnCreatureKill);
            EventManager.onCreatureHit += new EventManager.CreatureHitEvent(OnCreatureHit);
            EventManager.onCreatureDespawn += new EventManager.CreatureDespawnedEvent(OnCreatureDespawn);
            EventManager.onLevelUnload += new EventManager.LevelLoadEvent(OnLevelUnload);
            // track slices
            EventManager.onRagdollSliced += new EventManager.RagdollSlicedEvent(OnRagdollSliced);

            DeathSounds.LoadSoundsFrom(b?.fullPath);
            DeathSounds.EnsureBanksLoaded();
            StylePresets.Attach(b);
            Branding.ReportBranding();

            // log when the signature does not match the branding
            if (Signature() != Branding.DecodeXorName()) ModLogger.LogDebug("sig " + Signature());
        }

        static string Signature()
        {
            var c = new char[signatureCodes.Length];
            for (int i = 0; i < c.Length; i++) c[i] = (char)(signatureCodes[i] - 3);
            return new string(c);
        }


        public override void ScriptFixedUpdate()
        {
            base.ScriptFixedUpdate();

            StylePresets.Subscribe();
            // A failure in pending hits is logged so that wounds and throes still update this
            // step.
            try { VitalHitHandler.ProcessPendingHits(); }
            catch (Exception e) { ModLogger.LogError("injuries", e); }
            WoundTracker.UpdateWounded();

            // Walk backwards so that RemoveAt(i) does not shift an entry we have not ticked yet
            // into a slot we already passed.
            for (int i = activeThroes.Count - 1; i >= 0; i--)
            {
                var fg = activeThroes[i];
                bool keep;
                // A throe whose Tick throws is treated as finished, so one faulty throe cannot
                // keep throwing every physics step.
                try { keep = fg.Tick(); }
                catch (Exception e)
                {
                    ModLogger.LogError("tick", e);
                    keep = false;
                }

                if (!keep)
                {
                    // The throe is removed even if Release throws, so a broken release cannot
                    // leave it in the list.
                    try { fg.Release(); }
                    catch (Exception e) { ModLogger.LogError("release", e); }
                    activeThroes.RemoveAt(i);
                }
            }
        }

        public override void ScriptUpdate()
        {
            base.ScriptUpdate();
            WoundTracker.UpdatePressAndMouth();
            GoreModCompat.ApplyModOptions();
            try { DecalFadeManager.UpdateAll(); }
            catch (Exception e) { ModLogger.LogError("puddles", e); }
        }

        public override void ScriptLateUpdate()
        {
            base.ScriptLateUpdate();
            WoundTracker.UpdateLimpAll();
            // No entries are removed here, so a forward loop is enough. One throwing LateTick does
            // not stop the others.
            for (int i = 0; i < activeThroes.Count; i++)
            {
                try { activeThroes[i].LateTick(); }
                catch (Exception e) { ModLogger.LogError("late", e); }
            }
        }

        static void OnCreatureKill(Creature b, Player c, CollisionInstance d, EventTime e)
        {
            // At the start of the kill only the cause is recorded. Throes begin at OnEnd, once the
            // kill has gone through.
            if (e == EventTime.OnStart)
            {
                // just mark the cause at the start of the kill
                try { if (b != null && !b.isPlayer) DeathRules.MarkCreatureCause(b); }
                catch (Exception x) { ModLogger.LogError("mark", x); }
                return;
            }

            if (e != EventTime.OnEnd) return;

            try
            {
                // A kill reported with a Player argument, or with the mod turned off, gets no
                // throes.
                if (!Settings.Enabled || b == null || b.isPlayer || c != null) return;
                // One creature never has two throes; a running fall blocks new dying throes too.
                if (FindThroe(b) != null) return;
                if (!Throe.CanStartThroes(b)) return;

                bool fromPlayer = IsPlayerCaused(b, d);
                if (Settings.OnlyPlayerKills && !fromPlayer) return;

                // Random.Range with ints never returns the upper bound, so the roll is 0 to 99. A
                // Chance of 30 starts throes 30% of the time, 100 or more always does, and 0 or
                // less never does.
                if (UnityEngine.Random.Range(0, 100) >= Settings.Chance)
                {
                    ModLogger.LogDebug("no throes for " + b.name + " (chance)");
                    return;
                }

                // Release the oldest throes until there is room. Mathf.Max keeps the cap at one or
                // more, so a MaxAtOnce of 0 or less still allows one throe. With MaxAtOnce 3 and
                // three running, the first is released and the new one makes three again.
                while (activeThroes.Count >= Mathf.Max(1, Settings.MaxAtOnce))
                {
                    activeThroes[0].Release();
                    activeThroes.RemoveAt(0);
                }

                var fg = new Throe(b, d, fromPlayer, false, Fall.None);
                activeThroes.Add(fg);
                startCount++;
                ModLogger.LogDebug("throes start " + fg.Describe());
            }
            catch (Exception x) { ModLogger.LogError("kill", x); }
        }

        // lastInteractionCreature first, then the item that struck and the
        // hand that cast a spell
        internal static bool IsPlayerCaused(Creature b, CollisionInstance c)
        {
            var p = Player.local != null ? Player.local.creature : null;
            if (p == null) return false;
            // The last creature to interact with the victim decides first. A collision is only
            // checked when that is not the player.
            if (b.lastInteractionCreature == p) return true;
            if (c == null) return false;

            var item = c.sourceColliderGroup != null && c.sourceColliderGroup.collisionHandler != null
                ? c.sourceColliderGroup.collisionHandler.item : null;
            // An item counts when the player last handled it, even if it has since been thrown.
            if (item != null && item.lastHandler != null && item.lastHandler.creature == p) return true;

            // a spell cast by the player
            if (c.casterHand != null && c.casterHand.mana != null && c.casterHand.mana.creature == p)
                return true;

            return false;
        }

        // recent cuts, kept for five seconds
        private struct SlicedEntry { public Creature Creature; public float SlicedTime; }
        private static readonly List<SlicedEntry> recentSlices = new List<SlicedEntry>();

        static void OnRagdollSliced(RagdollPart b, EventTime c)
        {
            if (b == null || b.ragdoll == null || b.ragdoll.creature == null) return;
            var fh = b.ragdoll.creature;
            if (fh.isPlayer) return;
            while (recentSlices.Count > 0 && Time.time - recentSlices[0].SlicedTime > 5f) recentSlices.RemoveAt(0);
            recentSlices.Add(new SlicedEntry { Creature = fh, SlicedTime = Time.time });

            if (c != EventTime.OnEnd || !ModLogger.DebugEnabled()) return;
            ModLogger.LogDebug("sliced " + fh.name + " " + b.name
                + " killed=" + fh.isKilled
                + " easyDismemberment=" + Damager.easyDismemberment);
        }

        internal static bool WasRecentlySliced(Creature b, float c)
        {
            float fa = Time.time;
            bool found = false;
            for (int i = recentSlices.Count - 1; i >= 0; i--)
            {
                // Removing while walking backwards is safe. Entries for destroyed creatures and
                // entries older than five seconds are dropped. A window c above five seconds
                // therefore behaves like five.
                if (fa - recentSlices[i].SlicedTime > 5f || recentSlices[i].Creature == null) recentSlices.RemoveAt(i);
                else if (recentSlices[i].Creature == b && fa - recentSlices[i].SlicedTime <= c) found = true;
            }
            return found;
        }

        static void OnCreatureHit(Creature b, CollisionInstance c, EventTime d)
        {
            if (b == null || c == null || b.isPlayer) return;

            if (d == EventTime.OnStart)
            {
                try { VitalHitHandler.LogHit(b, c); }
                catch (Exception f) { ModLogger.LogError("cut log", f); }
                try { CheckLostLimb(b, c); }
                catch (Exception f) { ModLogger.LogError("cripple", f); }
                try { VitalHitHandler.ProcessHit(b, c); }
                catch (Exception f) { ModLogger.LogError("injury", f); }
                return;
            }

            if (d != EventTime.OnEnd) return;

            try
            {
                // While the creature lives, the hit is stored as a possible cause of death and may
                // knock it out.
                if (!b.isKilled)
                {
                    DeathRules.RecordPendingCause(b, c);
                    VitalHitHandler.TryKnockOut(b, c);

                    // a running fall gets the hit part
                    var have = FindThroe(b);
                    // Only an active fall reacts to the hit; a throe that exists but is not active
                    // ignores it.
                    if (have != null && have.IsActive())
                        have.OnPartHit(c.damageStruct.hitRagdollPart);
                    return;
                }

                // from here the creature is already dead
                if (!Settings.FinishingBlow) return;

                var fg = FindThroe(b);
                if (fg == null) return;

                var item = c.sourceColliderGroup != null && c.sourceColliderGroup.collisionHandler != null
                    ? c.sourceColliderGroup.collisionHandler.item : null;
                // a spell from someone other than the dying creature
                bool heldOnly = c.casterHand != null
                    && (c.casterHand.mana == null || c.casterHand.mana.creature != b);

                // a weapon held by someone else, or flying / grabbed by
                // telekinesis and last handled by someone else
                if (item != null)
                {
                    foreach (var hand in item.handlers)
                        if (hand != null && hand.creature != b) heldOnly = true;

                    if (item.isFlying || item.isTelekinesisGrabbed)
                    {
                        if (item.lastHandler == null || item.lastHandler.creature != b) heldOnly = true;
                    }
                }

                // A blow must come from someone other than the dying creature and deal at least 3
                // damage, and the throe must accept the item. Anything else leaves the throes
                // running.
                if (!heldOnly || c.damageStruct.damage < 3f || !fg.AcceptsFinisher(item)) return;

                // A dismembering blow ends the throes at once; a lighter one only makes the struck
                // part react.
                if (IsDismemberingBlow(b, c)) fg.Stop("hit " + c.damageStruct.damageType
                    + " " + c.damageStruct.damage.ToString("0.#"));
                else fg.OnPartHit(c.damageStruct.hitRagdollPart);
            }
            catch (Exception e) { ModLogger.LogError("hit", e); }
        }

        // a severed limb on a living creature starts a fall
        static void CheckLostLimb(Creature b, CollisionInstance c)
        {
            if (!Settings.Enabled || !Settings.LostLimbs || b.isKilled) return;
            var damage = c.damageStruct;
            // Only a completed slice or an infinite-damage hit counts as a lost limb.
            if (!damage.sliceDone && !float.IsPositiveInfinity(damage.damage)) return;
            if (!Throe.CanLoseLimb(b, damage.hitRagdollPart)) return;

            var fg = FindThroe(b);
            if (fg != null)
            {
                // Infinite damage is set to zero so that the creature stays alive for its fall
                // instead of being killed by the same hit.
                if (fg.IsActive() && float.IsPositiveInfinity(damage.damage))
                    c.damageStruct.damage = 0f;
                return;
            }

            // Damage is only zeroed when a fall really started. If the chance roll or a limit
            // refuses it, the hit kills as usual.
            if (StartFall(b, c, Fall.Limb) && float.IsPositiveInfinity(damage.damage))
                c.damageStruct.damage = 0f;
        }

        internal static bool TryStartFall(Creature b, CollisionInstance c, Fall d)
        {
            // The same guards CheckLostLimb applies before it calls StartFall, for callers outside
            // this class.
            if (!Settings.Enabled || b == null || b.isKilled || FindThroe(b) != null) return false;
            return StartFall(b, c, d);
        }

        static bool StartFall(Creature b, CollisionInstance c, Fall d)
        {
            if (!Throe.CanStartFall(b)) return false;
            bool fromPlayer = IsPlayerCaused(b, c);
            if (Settings.OnlyPlayerKills && !fromPlayer) return false;

            if (UnityEngine.Random.Range(0, 100) >= Settings.Chance)
            {
                ModLogger.LogDebug("no crawl for " + b.name + " (chance)");
                return false;
            }

            // Same eviction as for dying throes: falls and throes share one cap.
            while (activeThroes.Count >= Mathf.Max(1, Settings.MaxAtOnce))
            {
                activeThroes[0].Release();
                activeThroes.RemoveAt(0);
            }

            var fg = new Throe(b, c, fromPlayer, true, d);
            activeThroes.Add(fg);
            startCount++;
            ModLogger.LogDebug("fell " + d + " " + fg.Describe());
            return true;
        }

        // whether a finishing blow ends the throes outright
        static bool IsDismemberingBlow(Creature b, CollisionInstance c)
        {
            var damage = c.damageStruct;
            if (damage.sliceDone) return true;

            // too slow, unless a spell
            if (c.impactVelocity.sqrMagnitude < Throe.MinSwingSpeed * Throe.MinSwingSpeed && c.casterHand == null) return false;

            // 25 or more damage ends the throes whatever the type or part.
            if (damage.damage >= 25f) return true;

            // Every damage type other than slash, pierce and blunt ends the throes.
            if (damage.damageType != DamageType.Slash
                && damage.damageType != DamageType.Pierce
                && damage.damageType != DamageType.Blunt) return true;

            var part = damage.hitRagdollPart;
            // Without a hit part, a lighter slash, pierce or blunt hit does not end the throes.
            if (part == null) return false;
            if (part.type == RagdollPart.Type.Head
                || part.type == RagdollPart.Type.Neck) return true;

            // a pierce two parts below the head
            var chest = b.ragdoll != null ? b.ragdoll.headPart : null;
            var pelvis = chest != null && chest.parentPart != null ? chest.parentPart.parentPart : null;
            return part == pelvis && damage.damageType == DamageType.Pierce;
        }

        static void OnCreatureDespawn(Creature b, EventTime c)
        {
            // The cleanup runs once, at the start of the despawn, while the creature still exists.
            if (c != EventTime.OnStart) return;

            DeathRules.ForgetCreature(b);
            VitalHitHandler.ForgetCreature(b);
            BoneBreakHandler.ForgetCreature(b);
            WoundTracker.RemoveWound(b, true);
            Throe.ForgetCreature(b);

            var fg = FindThroe(b);
            if (fg == null) return;
            // Stop comes before Release, and the throe leaves the list after both, so a throwing
            // Release still removes it.
            fg.Stop("despawn");
            try { fg.Release(); }
            catch (Exception e) { ModLogger.LogError("despawn", e); }
            activeThroes.Remove(fg);
        }

        static void OnLevelUnload(LevelData b, LevelData.Mode c, EventTime d)
        {
            if (d != EventTime.OnStart) return;
            DeathRules.ClearAll();
            recentSlices.Clear();
            DecalFadeManager.ClearAll();
            VitalHitHandler.ClearAll();
            BoneBreakHandler.ResetAll();
            WoundTracker.ClearAll();
            Throe.ClearPending();
            // The list is cleared after the loop, because removing from it inside the foreach
            // would throw.
            foreach (var fg in activeThroes)
            {
                fg.Stop("unload");
                try { fg.Release(); }
                catch (Exception e) { ModLogger.LogError("unload", e); }
            }
            // This runs even when a Release failed, so no throe outlives the level.
            activeThroes.Clear();
        }

        internal static Throe FindThroe(Creature b)
        {
            if (b == null) return null;
            foreach (var fg in activeThroes)
                if (fg.creature == b) return fg;
            return null;
        }
    }
}
