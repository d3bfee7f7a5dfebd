// Stand-in for the game (ThunderRoad): items, their handles, damagers and holders.
using System.Collections.Generic;
using UnityEngine;

namespace ThunderRoad
{
    public class ItemData
    {
        public enum Type { Weapon, Shield }

        public string id;
        public Type type;
    }

    public class Interactable : ThunderBehaviour { }

    public class Handle : Interactable
    {
        public Item item;
    }

    public class HandlePose { }

    public class Holder { }

    public class Item : ThunderBehaviour
    {
        public ItemData data;
        public List<Handle> handles = new List<Handle>();
        public List<RagdollHand> handlers = new List<RagdollHand>();
        public RagdollHand lastHandler;
        public PhysicBody physicBody;
        public Holder holder;
        public bool isFlying;
        public bool isTelekinesisGrabbed;
        public bool isPenetrating;
        internal ColliderGroup colliderGroup;
        internal readonly List<Damager> damagers = new List<Damager>();
        Bounds localBounds;

        public Bounds GetLocalBounds() => localBounds;

        /// <summary>
        /// The side is ignored and the first handle, or null, is returned, whereas the game's item
        /// keeps a separate main handle for each side.
        /// </summary>
        public Handle GetMainHandle(Side side) => handles.Count > 0 ? handles[0] : null;

        internal Damager GetDamager(DamageType type)
        {
            foreach (Damager damager in damagers) if (damager.type == type) return damager;
            return damagers.Count > 0 ? damagers[damagers.Count - 1] : null;
        }

        // A short sword: the handle at the origin, the blade along +Y.
        internal static Item SpawnSword()
        {
            var go = new GameObject("Sword") { layer = LayerMask.NameToLayer("Item") };
            Item item = go.AddComponent<Item>();
            item.data = new ItemData { id = "Sword", type = ItemData.Type.Weapon };
            item.localBounds = new Bounds(new Vector3(0f, 0.33f, 0f), new Vector3(0.18f, 0.9f, 0.03f));
            Rigidbody body = go.AddComponent<Rigidbody>();
            body.mass = 1.2f;
            item.physicBody = new PhysicBody(body);
            // Unity's Collider is abstract and has no center or size, since those belong to
            // BoxCollider, but this stub's Collider can be added and takes both.
            Collider box = go.AddComponent<Collider>();
            box.center = item.localBounds.center;
            box.size = item.localBounds.size;
            item.colliderGroup = new ColliderGroup { collisionHandler = new CollisionHandler { item = item } };
            item.colliderGroup.colliders.Add(box);

            var handleObject = new GameObject("Handle");
            handleObject.transform.SetParent(go.transform, false);
            Handle handle = handleObject.AddComponent<Handle>();
            handle.item = item;
            item.handles.Add(handle);

            foreach (DamageType type in new[] { DamageType.Pierce, DamageType.Slash, DamageType.Blunt })
            {
                var damagerObject = new GameObject("Damager" + type);
                damagerObject.transform.SetParent(go.transform, false);
                damagerObject.transform.localPosition = new Vector3(0f, type == DamageType.Blunt ? -0.1f : 0.6f, 0f);
                damagerObject.transform.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
                Damager damager = damagerObject.AddComponent<Damager>();
                damager.type = type;
                damager.data = new DamagerData { id = "Sword" + type };
                item.damagers.Add(damager);
            }
            return item;
        }
    }
}
