// Stand-in for the game (ThunderRoad): the ragdoll, its parts and hands, their bodies and the IK.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ThunderRoad
{
    public class ThunderBehaviour : MonoBehaviour { }

    public enum Side { Right, Left }

    public class Ragdoll
    {
        public enum State { Inert, Destabilized, Frozen, Standing, Kinematic, NoPhysic, Disabled }

        public class Bone
        {
            public Transform animation;
            public Component animationJoint;
            internal Transform mesh;
        }

        public Creature creature;
        public RagdollPart[] parts;
        public RagdollPart rootPart;
        public RagdollPart headPart;
        public State state = State.Standing;
        public IkController ik;
        public bool isGrabbed;
        public bool isTkGrabbed;
        public bool standingUp;
        public List<object> forcePhysic = new List<object>();
        internal readonly List<Bone> bones = new List<Bone>();

        public void SetState(State newState, bool force = false)
        {
            if (newState == state) return;
            bool wasDown = state == State.Inert || state == State.Destabilized;
            state = newState;
            Debug.Log("[game] ragdoll " + creature.name + " " + newState);
            if ((newState == State.Inert || newState == State.Destabilized) && !wasDown) creature.FallDown();
            else if (newState == State.Standing && wasDown) creature.StandUp();
        }

        public Bone GetBone(Transform transform)
        {
            foreach (Bone bone in bones)
                if (bone.mesh == transform || bone.animation == transform) return bone;
            return null;
        }

        public void CancelGetUp(bool resetState) { standingUp = false; }

        public void SetBodyPositionToHips()
        {
            Transform hips = rootPart.transform, body = creature.transform;
            Vector3 position = hips.position;
            Quaternion rotation = hips.rotation;
            body.position = new Vector3(position.x, body.position.y, position.z);
            if (!rootPart.isSliced) hips.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Both methods are empty here, so pin forces never change, whereas in the game they set
        /// and reset the joint springs that pull ragdoll parts toward the animated pose.
        /// </summary>
        public void SetPinForceMultiplier(float positionSpring, float positionDamper, float rotationSpring, float rotationDamper, bool applyToLimbs, bool removeFromLimbs, RagdollPart.Type partTypes, string handler) { }

        public void ResetPinForce(bool resetMultiplier, bool resetHandler, RagdollPart.Type partTypes) { }
    }

    public class RagdollPart : ThunderBehaviour
    {
        [Flags]
        public enum Type
        {
            Head = 1, Neck = 2, Torso = 4, LeftArm = 8, RightArm = 16, LeftHand = 32, RightHand = 64,
            LeftLeg = 128, RightLeg = 256, LeftFoot = 512, RightFoot = 1024,
        }

        public Type type;
        public Ragdoll ragdoll;
        public RagdollPart parentPart;
        public Ragdoll.Bone bone;
        public PhysicBody physicBody;
        public ColliderGroup colliderGroup;
        public CollisionHandler collisionHandler;
        public Component characterJoint;
        public List<Creature.RendererData> renderers = new List<Creature.RendererData>();
        public Transform root;
        public bool isSliced;

        public void GetSlicePositionAndDirection(ref Vector3 position, ref Vector3 direction)
        {
            position = transform.position;
            direction = parentPart != null ? (position - parentPart.transform.position).normalized : transform.up;
        }
    }

    public class RagdollHand : RagdollPart
    {
        public delegate void GrabEvent(Side side, Handle handle, float axisPosition, HandlePose orientation, EventTime eventTime);
        public event GrabEvent OnGrabEvent;

        public Side side;
        public Creature creature;
        public Transform grip;
        public Handle grabbedHandle;

        public void Grab(Handle handle, bool withTrigger, bool playSound)
        {
            if (handle == null || handle.item == null) return;
            if (grabbedHandle != null) TryRelease();
            // Grab events here always carry axis position 0 and a null pose, and the item is
            // parented straight to the grip instead of being joined to the hand by physics as in
            // the game.
            OnGrabEvent?.Invoke(side, handle, 0f, null, EventTime.OnStart);
            Item item = handle.item;
            grabbedHandle = handle;
            if (!item.handlers.Contains(this)) item.handlers.Add(this);
            item.lastHandler = this;
            item.transform.SetParent(grip, false);
            item.transform.localRotation = Quaternion.identity;
            item.transform.localPosition = -handle.transform.localPosition;
            Debug.Log("[game] grab " + item.name + " " + side + " hand " + creature.name);
            OnGrabEvent?.Invoke(side, handle, 0f, null, EventTime.OnEnd);
        }

        public void TryRelease()
        {
            Handle handle = grabbedHandle;
            if (handle == null) return;
            grabbedHandle = null;
            Item item = handle.item;
            if (item != null)
            {
                item.handlers.Remove(this);
                if (item.handlers.Count == 0)
                {
                    // Nothing holds it any more: it drops and lies flat on the floor.
                    Vector3 position = item.transform.position;
                    // The drop is instant: the item is set at a fixed height of 0.03 with no
                    // physics fall, unlike the game, where a released item falls under its
                    // rigidbody.
                    Vector3 flat = Vector3.ProjectOnPlane(item.transform.up, Vector3.up);
                    if (flat.sqrMagnitude < 0.0001f) flat = Vector3.ProjectOnPlane(creature.transform.forward, Vector3.up);
                    item.transform.SetParent(null, true);
                    item.transform.SetPositionAndRotation(new Vector3(position.x, 0.03f, position.z), Quaternion.LookRotation(Vector3.up, flat.normalized));
                }
                Debug.Log("[game] drop " + item.name + " " + side + " hand " + creature.name);
            }
        }
    }

    public class PhysicBody
    {
        internal readonly Rigidbody rigidBody;

        public PhysicBody(Rigidbody rigidBody) { this.rigidBody = rigidBody; }

        public Vector3 velocity { get => rigidBody.velocity; set => rigidBody.velocity = value; }
        public Vector3 angularVelocity { get => rigidBody.angularVelocity; set => rigidBody.angularVelocity = value; }
        public float mass => rigidBody.mass;
        public bool isKinematic { get => rigidBody.isKinematic; set => rigidBody.isKinematic = value; }
        public Vector3 worldCenterOfMass => rigidBody.worldCenterOfMass;
        public void AddForce(Vector3 force, ForceMode mode) => rigidBody.AddForce(force, mode);
        public void AddTorque(Vector3 torque, ForceMode mode) => rigidBody.AddTorque(torque, mode);
    }

    public class IkController : ThunderBehaviour
    {
        public Transform handLeftTarget;
        public Transform handRightTarget;

        public void SetHandAnchor(Side side, Transform anchor)
        {
            if (side == Side.Left) handLeftTarget = anchor;
            else handRightTarget = anchor;
        }
    }

    public class IKControllerFIK : IkController
    {
        public Behaviour bipedIk;
        public Behaviour fullBodyBipedIk;
        public bool fullbody;

        public void SetFullbody(bool active)
        {
            fullbody = active;
            if (fullBodyBipedIk != null) fullBodyBipedIk.enabled = active;
            if (bipedIk != null) bipedIk.enabled = !active;
        }
    }
}
