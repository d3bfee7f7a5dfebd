// Stand-in for the game (ThunderRoad): creatures, their humanoid body, eyes, animation, health and death.
// How they move (walking, a body down) is the stand-in's plain approximation of the game's physics and AI; of the
// game's pins, only a lying body's arms follow their animation bones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ThunderRoad.Reveal;

namespace ThunderRoad
{
    public class CreatureData
    {
        public enum Gender { Male, Female }

        public class EyeClip
        {
            public string name;
            public float duration;
            public float lastEndTime;
            public float nextPlayDelay;
            public float maxIndividualDelay;
        }

        public string id;
        public string name;
        public Gender gender;
    }

    public class CreatureEye
    {
        public float closeAmount;

        // Would pose the lids at closeAmount; nothing is drawn here.
        public void SetClose() { }
    }

    public class Locomotion : ThunderBehaviour
    {
        public PhysicBody physicBody;
        internal readonly Dictionary<object, float> speedModifiers = new Dictionary<object, float>();

        public Vector3 velocity => physicBody.velocity;

        public void SetSpeedModifier(object handler, float forward, float backward, float strafe, float run, float crouch, float acceleration)
        {
            speedModifiers[handler] = forward;
        }

        public void RemoveSpeedModifier(object handler) { speedModifiers.Remove(handler); }
    }

    public class Creature : ThunderBehaviour
    {
        public enum ColorModifier { Skin }

        public class RendererData
        {
            public Renderer renderer;
            public RevealDecal revealDecal;
            public RevealDecal splitReveal;
        }

        public static readonly int hashDynamicSpeedMultiplier = Animator.StringToHash("DynamicSpeedMultiplier");
        static readonly int hashHeightRatio = Animator.StringToHash("HeightRatio");

        public CreatureData data;
        public Ragdoll ragdoll;
        public RagdollHand handLeft;
        public RagdollHand handRight;
        public RagdollPart footLeft;
        public RagdollPart footRight;
        public Transform centerEyes;
        public Transform jaw;
        public Vector3 jawMaxRotation = new Vector3(25f, 0f, 0f);
        public List<CreatureEye> allEyes = new List<CreatureEye>();
        public float closeAmount;
        public bool autoEyeClipsActive = true;
        public Animator animator;
        public bool isPlayingDynamicAnimation;
        public Brain brain;
        public Locomotion locomotion;
        public float health;
        float height;
        public bool isKilled;
        public bool isPlayer;
        public Creature lastInteractionCreature;
        public List<RendererData> renderers = new List<RendererData>();
        public bool updateReveal = true;
        internal SpellCaster spellCaster;
        readonly Dictionary<ColorModifier, Color> colors = new Dictionary<ColorModifier, Color>();
        CreatureData.EyeClip closeEyesClip;
        bool killing;
        const string DynamicLoop = "FullBody.Dynamic Loop";
        static readonly Quaternion PartAxes = Quaternion.LookRotation(Vector3.forward, Vector3.right);
        const float LyingHeight = 0.12f;
        Vector3 lastPush;
        bool lyingClip, holdingRig;
        Vector3 rigHips;
        Quaternion rigRotation;
        int poseVersion;
        static readonly List<Creature> all = new List<Creature>();
        const float WalkSpeed = 1.5f, StrideLength = 1.4f, GroundFriction = 3f;
        Vector3? walkOrder;
        float gaitPhase;

        public Locomotion currentLocomotion => locomotion;

        public float GetHeight() => height * transform.lossyScale.y;
        public float GetDamageMultiplier() => 1f;

        public Color GetColor(ColorModifier modifier) => colors.TryGetValue(modifier, out Color color) ? color : new Color(1f, 1f, 1f, 1f);
        public void SetColor(Color color, ColorModifier modifier, bool updateMaterials) { colors[modifier] = color; }

        public CreatureData.EyeClip GetEyeClip(string clipName) => clipName == "CloseEyes" ? closeEyesClip : null;
        public void PlayEyeClip(CreatureData.EyeClip clip)
        {
            // The close clip shuts the lids.
            if (clip == closeEyesClip) foreach (CreatureEye eye in allEyes) eye.closeAmount = 1f;
            Debug.Log("[game] eye clip " + clip.name + " " + name);
        }

        public void PlayAnimation(AnimationClip clip, bool blend, float speedMultiplier, Action onEnd, bool loop, bool mirror, bool upperBodyOnly)
        {
            isPlayingDynamicAnimation = true;
            animator.SetFloat(hashDynamicSpeedMultiplier, speedMultiplier);
            animator.SetStateClip(DynamicLoop, clip);
            animator.Play(Animator.StringToHash(DynamicLoop), animator.GetLayerIndex("FullBody"), 0f);
            lyingClip = clip.name.StartsWith("Laying") || clip.name.StartsWith("Crawl");
            if (lyingClip) PoseRigLying();
            else PoseStanding(AnimationBones());
            Debug.Log("[game] animation " + clip.name + " " + name);
        }

        public void StopAnimation(bool immediate)
        {
            isPlayingDynamicAnimation = false;
            lyingClip = false;
            animator.SetStateClip(DynamicLoop, null);
            animator.Play(Animator.StringToHash("Empty"), animator.GetLayerIndex("FullBody"), 0f);
            PoseStanding(AnimationBones());
        }

        public void SetAnimatorHeightRatio(float ratio) { animator.SetFloat(hashHeightRatio, ratio); }

        /// <summary>
        /// This stub only logs: no stagger is played, and the direction, effect and part type are
        /// ignored.
        /// </summary>
        public void ForceStagger(Vector3 direction, BrainModuleHitReaction.PushBehaviour.Effect effect, RagdollPart.Type partType)
        {
            Debug.Log("[game] stagger " + name);
        }

        public void Damage(CollisionInstance collision)
        {
            if (collision == null) return;
            EventManager.InvokeCreatureHit(this, collision, EventTime.OnStart);
            RagdollPart part = collision.damageStruct.hitRagdollPart;
            if (collision.damageStruct.sliceDone && part != null && part.ragdoll == ragdoll && !part.isSliced) Slice(part);
            float damage = collision.damageStruct.damage * GetDamageMultiplier();
            if (!isKilled && !float.IsNaN(damage)) health = Mathf.Max(0f, health - damage);
            lastPush = collision.impactVelocity;
            Creature attacker = collision.Attacker();
            if (attacker != null && attacker != this) lastInteractionCreature = attacker;
            EventManager.InvokeCreatureHit(this, collision, EventTime.OnEnd);
            // The push the hit ends with, after the handlers, is the one the game applies.
            Debug.Log("[game] hit " + name + " " + (part != null ? part.name : "none") + " " + collision.damageStruct.damageType + " "
                + CollisionInstance.Format(collision.damageStruct.damage) + " health " + CollisionInstance.Format(health)
                + " push " + collision.damageStruct.pushLevel);
            // A blade that lodges stays in, penetrating, until the next blow with it pulls it out.
            Item item = collision.sourceColliderGroup?.collisionHandler?.item;
            if (item != null) item.isPenetrating = collision.lodges;
            if (collision.lodges)
            {
                collision.damageStruct.penetration = DamageStruct.Penetration.Skewer;
                collision.damageStruct.penetrationDeepReached = true;
            }
            if (!isKilled && health <= 0f) Kill(collision);
        }

        public void Kill(CollisionInstance collision = null)
        {
            if (isKilled || killing) return;
            killing = true;
            EventManager.InvokeCreatureKill(this, isPlayer ? Player.local : null, collision, EventTime.OnStart);
            isKilled = true;
            killing = false;
            health = 0f;
            brain.isDying = true;
            brain.instance.isActive = false;
            ragdoll.SetState(Ragdoll.State.Inert);
            Debug.Log("[game] killed " + name);
            EventManager.InvokeCreatureKill(this, isPlayer ? Player.local : null, collision, EventTime.OnEnd);
        }

        public void Despawn()
        {
            if (this == null) return;
            string creatureName = name;
            EventManager.InvokeCreatureDespawn(this, EventTime.OnStart);
            foreach (RagdollPart part in ragdoll.parts)
                if (part != null && part.isSliced && part.transform.parent == null) Destroy(part.gameObject);
            Destroy(gameObject);
            Debug.Log("[game] despawned " + creatureName);
            EventManager.InvokeCreatureDespawn(this, EventTime.OnEnd);
        }

        // Cuts the part (and the parts below it) off the body.
        public void Slice(RagdollPart part)
        {
            if (part == null || part.isSliced || part.parentPart == null) return;
            foreach (RagdollPart p in ragdoll.parts)
            {
                for (RagdollPart up = p; up != null; up = up.parentPart)
                    if (up == part) { p.isSliced = true; break; }
            }
            part.transform.SetParent(null, true);
            Debug.Log("[game] sliced " + part.name + " off " + name);
            EventManager.InvokeRagdollSliced(part, EventTime.OnStart);
            EventManager.InvokeRagdollSliced(part, EventTime.OnEnd);
        }

        Transform[] AnimationBones() => Array.ConvertAll(ragdoll.parts, p => p != null ? p.bone.animation : null);
        Transform[] BodyParts() => Array.ConvertAll(ragdoll.parts, p => p != null && !p.isSliced ? p.transform : null);

        // Places the transforms (one per plan entry) as the standing layout turned by rotation, the hips joint at hips.
        static void Pose(Transform[] bones, Vector3 hips, Quaternion rotation)
        {
            for (int i = 0; i < Plan.Length; i++)
                if (bones[i] != null) bones[i].SetPositionAndRotation(hips + rotation * (Plan[i].joint - Plan[0].joint), rotation * PartAxes);
        }

        void PoseStanding(Transform[] bones) => Pose(bones, transform.TransformPoint(Plan[0].joint), transform.rotation);

        // The body lying on the back (front up) or the belly, head toward headDirection (horizontal).
        static Quaternion Lying(bool onBack, Vector3 headDirection) => Quaternion.LookRotation(onBack ? Vector3.up : Vector3.down, headDirection);

        bool Upright => -ragdoll.rootPart.transform.right.y > 0.7f;

        // The lying clips are poses on the back (the mod rolls the pelvis bone over for a belly fall): the animation rig
        // lies supine on the ground under the physical body, head toward its head; like the animator, the pose is held
        // (relative to the creature) every frame while the clip plays.
        void PoseRigLying()
        {
            Transform hips = ragdoll.rootPart.transform;
            Vector3 head = ragdoll.headPart.transform.position - hips.position;
            head.y = 0f;
            if (head.sqrMagnitude < 0.01f) head = -transform.forward;
            rigHips = transform.InverseTransformPoint(new Vector3(hips.position.x, transform.position.y + LyingHeight, hips.position.z));
            rigRotation = Quaternion.Inverse(transform.rotation) * Lying(true, head.normalized);
            if (!holdingRig) StartCoroutine(HoldRig());
        }

        IEnumerator HoldRig()
        {
            holdingRig = true;
            while (lyingClip)
            {
                Pose(AnimationBones(), transform.TransformPoint(rigHips), transform.rotation * rigRotation);
                yield return null;
            }
            holdingRig = false;
        }

        // The ragdoll went limp: an upright body falls flat, toward where the last hit pushed it (no hit: on the back).
        internal void FallDown()
        {
            if (!Upright) return;
            StartCoroutine(Fall(++poseVersion));
        }

        IEnumerator Fall(int version)
        {
            yield return null;
            Transform hips = ragdoll.rootPart.transform;
            Quaternion from = hips.rotation * Quaternion.Inverse(PartAxes);
            Vector3 start = hips.position, facing = from * Vector3.forward;
            bool onBack = Vector3.Dot(lastPush, facing) <= 0f;
            Vector3 head = new Vector3(lastPush.x, 0f, lastPush.z);
            if (head.sqrMagnitude < 0.0001f) head = onBack ? -facing : facing;
            Quaternion to = Lying(onBack, head.normalized);
            Vector3 end = new Vector3(start.x, transform.position.y + LyingHeight, start.z);
            for (float t = 0f; version == poseVersion; t += Time.deltaTime)
            {
                float k = Mathf.Clamp01(t / 0.3f);
                Pose(BodyParts(), Vector3.Lerp(start, end, k * k), Quaternion.Slerp(from, to, k * k));
                if (k >= 1f) break;
                yield return null;
            }
            if (version == poseVersion)
                foreach (RagdollPart part in ragdoll.parts) if (part != null) part.physicBody.velocity = part.physicBody.angularVelocity = Vector3.zero;
        }

        // The game's AI walks the creature to the point at its walk speed, through its brain's move cycle.
        public void WalkTo(Vector3 point) { walkOrder = point; }

        // Each fixed step, after the scripts: a body lying down (limp, or pinned to a lying clip) moves as one and its arms
        // take the pose of their animation bones; a creature on its feet walks toward its move target.
        internal static void MoveAll(float deltaTime)
        {
            all.RemoveAll(c => c == null);
            foreach (Creature creature in all.ToArray())
            {
                if (!creature.Upright)
                {
                    creature.MoveLying(deltaTime);
                    creature.FollowArms();
                }
                else if (creature.ragdoll.state == Ragdoll.State.Standing) creature.Walk(deltaTime);
            }
        }

        void Walk(float deltaTime)
        {
            var move = brain.instance.GetModule<BrainModuleMove>(false);
            if (walkOrder.HasValue && move.UpdateMoveCycle(walkOrder.Value, 0f, 1f, WalkSpeed, 0f, 0f, false, 0f, 0f) == AI.State.Success)
            {
                walkOrder = null;
                Debug.Log("[game] arrived " + name + " at " + CollisionInstance.Format(Time.time) + " s");
            }
            Vector3 velocity = Vector3.zero;
            if (!isKilled && move.moveType != BrainModuleMove.MoveType.None)
            {
                // The speed asked, times the locomotion's speed modifiers.
                float speed = move.speed;
                foreach (float modifier in locomotion.speedModifiers.Values) speed *= modifier;
                Vector3 toTarget = move.target - transform.position;
                toTarget.y = 0f;
                Vector3 step = Vector3.ClampMagnitude(toTarget, speed * deltaTime);
                transform.position += step;
                velocity = step / deltaTime;
                if (!lyingClip) Gait(step.magnitude);
            }
            if (!locomotion.physicBody.isKinematic) locomotion.physicBody.velocity = velocity;
        }

        // The walk cycle the animator would play on the rig: the thighs swing in turn, one cycle a stride.
        void Gait(float distance)
        {
            gaitPhase += distance / StrideLength * 2f * Mathf.PI;
            PoseStanding(AnimationBones());
            float swing = Mathf.Sin(gaitPhase) * 25f;
            Transform left = footLeft.parentPart.parentPart.bone.animation, right = footRight.parentPart.parentPart.bone.animation;
            left.RotateAround(left.position, transform.right, swing);
            right.RotateAround(right.position, transform.right, -swing);
        }

        // A body down moves as one, by what the forces on its parts left them: along the ground by their mass-weighted
        // mean horizontal velocity, and about its long axis (hips to head) by their mean spin about it. The ground holds
        // it at lying height and its friction takes away the velocity that no force renews.
        void MoveLying(float deltaTime)
        {
            Transform hips = ragdoll.rootPart.transform;
            Vector3 axis = -hips.right, velocity = Vector3.zero;
            float mass = 0f, spin = 0f;
            int count = 0;
            foreach (RagdollPart part in ragdoll.parts)
            {
                if (part == null || part.isSliced || part.physicBody.isKinematic) continue;
                PhysicBody body = part.physicBody;
                velocity += new Vector3(body.velocity.x, 0f, body.velocity.z) * body.mass;
                mass += body.mass;
                spin += Vector3.Dot(body.angularVelocity, axis);
                count++;
            }
            if (count == 0) return;
            transform.position += velocity / mass * deltaTime;
            hips.RotateAround(hips.position, axis, spin / count * deltaTime * 180f / Mathf.PI);
            float keep = Mathf.Max(0f, 1f - GroundFriction * deltaTime);
            foreach (RagdollPart part in ragdoll.parts)
            {
                if (part == null || part.isSliced || part.physicBody.isKinematic) continue;
                Vector3 v = part.physicBody.velocity;
                part.physicBody.velocity = new Vector3(v.x, 0f, v.z) * keep;
                part.physicBody.angularVelocity *= keep;
            }
        }

        // The game's pins carry the physical arms to the pose the animation bones hold. Only the arms: a trunk and legs
        // that followed the held lying pose would stop the body crawling and rolling.
        void FollowArms()
        {
            foreach (RagdollPart part in ragdoll.parts)
                if (part != null && !part.isSliced && part.type >= RagdollPart.Type.LeftArm && part.type <= RagdollPart.Type.RightHand) part.transform.rotation = part.bone.animation.rotation;
        }

        // A living creature back on its feet: the parts return to the standing layout (unless a lying clip holds them down).
        internal void StandUp()
        {
            if (isKilled || lyingClip) return;
            poseVersion++;
            PoseStanding(BodyParts());
        }

        // name, parent index, type, joint (creature frame: x right, y up, z forward), box center from the joint, box size, mass
        static readonly (string name, int parent, RagdollPart.Type type, Vector3 joint, Vector3 center, Vector3 size, float mass)[] Plan =
        {
            ("Hips", -1, RagdollPart.Type.Torso, new Vector3(0f, 0.95f, 0f), new Vector3(0f, 0.04f, 0f), new Vector3(0.34f, 0.2f, 0.22f), 10f),
            ("Spine", 0, RagdollPart.Type.Torso, new Vector3(0f, 1.1f, 0f), new Vector3(0f, 0.07f, 0f), new Vector3(0.32f, 0.16f, 0.2f), 8f),
            ("Chest", 1, RagdollPart.Type.Torso, new Vector3(0f, 1.24f, 0f), new Vector3(0f, 0.12f, 0f), new Vector3(0.38f, 0.26f, 0.24f), 12f),
            ("Neck", 2, RagdollPart.Type.Neck, new Vector3(0f, 1.48f, 0f), new Vector3(0f, 0.05f, 0f), new Vector3(0.11f, 0.1f, 0.11f), 2f),
            ("Head", 3, RagdollPart.Type.Head, new Vector3(0f, 1.58f, 0f), new Vector3(0f, 0.085f, 0.02f), new Vector3(0.17f, 0.17f, 0.2f), 5f),
            ("LeftUpperArm", 2, RagdollPart.Type.LeftArm, new Vector3(-0.2f, 1.44f, 0f), new Vector3(0f, -0.14f, 0f), new Vector3(0.09f, 0.28f, 0.09f), 2.5f),
            ("LeftForearm", 5, RagdollPart.Type.LeftArm, new Vector3(-0.2f, 1.16f, 0f), new Vector3(0f, -0.13f, 0f), new Vector3(0.08f, 0.26f, 0.08f), 1.5f),
            ("LeftHand", 6, RagdollPart.Type.LeftHand, new Vector3(-0.2f, 0.9f, 0f), new Vector3(0f, -0.08f, 0f), new Vector3(0.05f, 0.16f, 0.09f), 0.5f),
            ("RightUpperArm", 2, RagdollPart.Type.RightArm, new Vector3(0.2f, 1.44f, 0f), new Vector3(0f, -0.14f, 0f), new Vector3(0.09f, 0.28f, 0.09f), 2.5f),
            ("RightForearm", 8, RagdollPart.Type.RightArm, new Vector3(0.2f, 1.16f, 0f), new Vector3(0f, -0.13f, 0f), new Vector3(0.08f, 0.26f, 0.08f), 1.5f),
            ("RightHand", 9, RagdollPart.Type.RightHand, new Vector3(0.2f, 0.9f, 0f), new Vector3(0f, -0.08f, 0f), new Vector3(0.05f, 0.16f, 0.09f), 0.5f),
            ("LeftThigh", 0, RagdollPart.Type.LeftLeg, new Vector3(-0.1f, 0.92f, 0f), new Vector3(0f, -0.22f, 0f), new Vector3(0.14f, 0.44f, 0.15f), 7f),
            ("LeftShin", 11, RagdollPart.Type.LeftLeg, new Vector3(-0.1f, 0.48f, 0f), new Vector3(0f, -0.2f, 0f), new Vector3(0.1f, 0.4f, 0.11f), 4f),
            ("LeftFoot", 12, RagdollPart.Type.LeftFoot, new Vector3(-0.1f, 0.08f, 0f), new Vector3(0f, -0.04f, 0.06f), new Vector3(0.09f, 0.08f, 0.24f), 1f),
            ("RightThigh", 0, RagdollPart.Type.RightLeg, new Vector3(0.1f, 0.92f, 0f), new Vector3(0f, -0.22f, 0f), new Vector3(0.14f, 0.44f, 0.15f), 7f),
            ("RightShin", 14, RagdollPart.Type.RightLeg, new Vector3(0.1f, 0.48f, 0f), new Vector3(0f, -0.2f, 0f), new Vector3(0.1f, 0.4f, 0.11f), 4f),
            ("RightFoot", 15, RagdollPart.Type.RightFoot, new Vector3(0.1f, 0.08f, 0f), new Vector3(0f, -0.04f, 0.06f), new Vector3(0.09f, 0.08f, 0.24f), 1f),
        };

        static RuntimeAnimatorController controller;

        // The humanoid the game spawns: feet at the position, facing +Z turned by yaw.
        public static Creature Spawn(string name, bool female, Vector3 position, float yawDegrees = 0f, bool withWeapon = false, float health = 50f)
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yawDegrees, 0f));
            Creature creature = go.AddComponent<Creature>();
            creature.Build(female, health);
            if (withWeapon)
            {
                Item sword = Item.SpawnSword();
                creature.handRight.Grab(sword.handles[0], true, false);
            }
            all.Add(creature);
            return creature;
        }

        void Build(bool female, float startHealth)
        {
            data = new CreatureData { id = female ? "Female" : "Male", name = name, gender = female ? CreatureData.Gender.Female : CreatureData.Gender.Male };
            health = startHealth;
            // Standing height: the top of the highest part in the body plan.
            height = Plan.Max(s => s.joint.y + s.center.y + s.size.y / 2f);
            colors[ColorModifier.Skin] = new Color(0.87f, 0.69f, 0.58f, 1f);
            closeEyesClip = new CreatureData.EyeClip { name = "CloseEyes", duration = 0.5f };
            allEyes.Add(new CreatureEye());
            allEyes.Add(new CreatureEye());

            // Part axes: forward is the facing, right points down the body, up to the creature's right.
            Quaternion partRotation = transform.rotation * Quaternion.LookRotation(Vector3.forward, Vector3.right);
            ragdoll = new Ragdoll { creature = this };
            var parts = new RagdollPart[Plan.Length];
            var animation = new Transform[Plan.Length];
            int ragdollLayer = LayerMask.NameToLayer("Ragdoll");
            for (int i = 0; i < Plan.Length; i++)
            {
                var s = Plan[i];
                var go = new GameObject(s.name) { layer = ragdollLayer };
                bool hand = s.type == RagdollPart.Type.LeftHand || s.type == RagdollPart.Type.RightHand;
                RagdollPart part = hand ? go.AddComponent<RagdollHand>() : go.AddComponent<RagdollPart>();
                Transform parent = s.parent < 0 ? transform : parts[s.parent].transform;
                go.transform.SetParent(parent, false);
                go.transform.SetPositionAndRotation(transform.TransformPoint(s.joint), partRotation);
                part.type = s.type;
                part.ragdoll = ragdoll;
                part.parentPart = s.parent < 0 ? null : parts[s.parent];
                part.root = parent;

                Rigidbody body = go.AddComponent<Rigidbody>();
                body.mass = s.mass;
                part.physicBody = new PhysicBody(body);
                Collider box = go.AddComponent<Collider>();
                box.center = new Vector3(-s.center.y, s.center.x, s.center.z);
                box.size = new Vector3(s.size.y, s.size.x, s.size.z);
                part.collisionHandler = new CollisionHandler { ragdollPart = part };
                part.colliderGroup = new ColliderGroup { collisionHandler = part.collisionHandler };
                part.colliderGroup.colliders.Add(box);
                if (s.parent >= 0) part.characterJoint = Child(go.transform, s.name + "Joint", go.transform.position, partRotation);

                var rendererData = new RendererData
                {
                    renderer = go.AddComponent<MeshRenderer>(),
                    revealDecal = new RevealDecal { revealMaterialController = new RevealMaterialController() },
                };
                part.renderers.Add(rendererData);
                renderers.Add(rendererData);

                animation[i] = Child(s.parent < 0 ? transform : animation[s.parent], s.name + "Anim", go.transform.position, partRotation);
                part.bone = new Ragdoll.Bone { animation = animation[i], mesh = go.transform };
                part.bone.animationJoint = Child(animation[i], s.name + "AnimJoint", go.transform.position, partRotation);
                ragdoll.bones.Add(part.bone);

                if (part is RagdollHand ragdollHand)
                {
                    ragdollHand.creature = this;
                    ragdollHand.side = s.type == RagdollPart.Type.LeftHand ? Side.Left : Side.Right;
                    ragdollHand.grip = Child(go.transform, "Grip", transform.TransformPoint(s.joint + new Vector3(0f, -0.08f, 0.02f)), transform.rotation * Quaternion.Euler(90f, 0f, 0f));
                }
                parts[i] = part;
            }
            ragdoll.parts = parts;
            ragdoll.rootPart = parts[0];
            ragdoll.headPart = parts[4];
            handLeft = (RagdollHand)parts[7];
            handRight = (RagdollHand)parts[10];
            footLeft = parts[13];
            footRight = parts[16];

            Transform head = parts[4].transform;
            centerEyes = Child(head, "CenterEyes", transform.TransformPoint(new Vector3(0f, 1.67f, 0.1f)), transform.rotation);
            jaw = Child(head, "Jaw", transform.TransformPoint(new Vector3(0f, 1.61f, 0.05f)), transform.rotation);
            Transform jawAnimation = Child(animation[4], "JawAnim", jaw.position, jaw.rotation);
            ragdoll.bones.Add(new Ragdoll.Bone { animation = jawAnimation, mesh = jaw });

            IKControllerFIK ik = gameObject.AddComponent<IKControllerFIK>();
            ik.bipedIk = gameObject.AddComponent<Behaviour>();
            ik.fullBodyBipedIk = gameObject.AddComponent<Behaviour>();
            ik.SetFullbody(true);
            ragdoll.ik = ik;

            if (controller == null)
                controller = new RuntimeAnimatorController(
                    new[] { new AnimationClip("LayingInjured", 4f), new AnimationClip("LayingSeizure", 3f), new AnimationClip("CrawlBackwards", 2.5f) },
                    new[] { "Base Layer", "FullBody" });
            animator = gameObject.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;

            locomotion = gameObject.AddComponent<Locomotion>();
            Rigidbody capsule = gameObject.AddComponent<Rigidbody>();
            capsule.mass = 70f;
            locomotion.physicBody = new PhysicBody(capsule);

            var speak = new BrainModuleSpeak { creature = this, voiceData = VoiceData.For(female), jawOrgLocalRotation = jawAnimation.localRotation };
            brain = new Brain { instance = new BrainData { id = "Melee" } };
            brain.instance.modules.AddRange(new BrainData.Module[]
            {
                speak, new BrainModuleDeath { creature = this }, new BrainModuleMelee { creature = this },
                new BrainModuleMove { creature = this }, new BrainModuleFear { creature = this },
            });
            spellCaster = new SpellCaster { mana = new Mana { creature = this } };
        }

        static Transform Child(Transform parent, string childName, Vector3 position, Quaternion rotation)
        {
            Transform child = new GameObject(childName).transform;
            child.SetParent(parent, false);
            child.SetPositionAndRotation(position, rotation);
            return child;
        }
    }
}
