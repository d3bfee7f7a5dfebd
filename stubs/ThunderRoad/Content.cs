// Stand-in for the game (ThunderRoad): the catalog of content and the effects it spawns (blank placeholders).
using System;
using System.Collections.Generic;
using ThunderRoad.Reveal;
using UnityEngine;

namespace ThunderRoad
{
    public static class Catalog
    {
        public static GameData gameData = new GameData();

        static Dictionary<string, object> data;
        static Dictionary<string, object> assets;
        static readonly List<PendingLoad> pending = new List<PendingLoad>();

        class PendingLoad
        {
            public int framesLeft;
            public string address;
            public string handlerName;
            public Action<object> complete;
        }

        /// <summary>
        /// This stub answers only from the four fixed entries that MakeData builds, not from the
        /// catalog the game loads from its JSON files; an unknown id, a null id or a wrong type
        /// gives null.
        /// </summary>
        public static T GetData<T>(string id, bool logWarning = true) where T : class
        {
            if (data == null) data = MakeData();
            object found;
            if (id != null && data.TryGetValue(id, out found) && found is T result) return result;
            if (logWarning) Debug.LogWarning("[game] no catalog data " + id);
            return null;
        }

        /// <summary>
        /// The game loads assets by address through Unity Addressables, but this stub only queues
        /// the request. On the second UpdateLoads call it passes the callback the asset from its
        /// fixed table, or default when the address is missing or the asset is of another type.
        /// </summary>
        public static void LoadAssetAsync<T>(string address, Action<T> callback, string handlerName)
        {
            pending.Add(new PendingLoad
            {
                framesLeft = 2,
                address = address,
                handlerName = handlerName,
                complete = asset => callback?.Invoke(asset is T typed ? typed : default),
            });
        }

        internal static void UpdateLoads()
        {
            foreach (PendingLoad load in pending.ToArray())
            {
                if (--load.framesLeft > 0) continue;
                pending.Remove(load);
                if (assets == null) assets = MakeAssets();
                object asset = null;
                if (load.address != null && assets.TryGetValue(load.address, out asset))
                    Debug.Log("[game] loaded " + load.address + " for " + load.handlerName);
                else
                    Debug.LogWarning("[game] no asset at " + load.address);
                load.complete(asset);
            }
        }

        static Dictionary<string, object> MakeData()
        {
            return new Dictionary<string, object>
            {
                ["PenetrationDeepBleeding"] = new EffectData { id = "PenetrationDeepBleeding" },
                ["DropBlood"] = new EffectData { id = "DropBlood" },
                ["PenetrationFlesh"] = RevealEffect("PenetrationFlesh", "Mask.FleshPierce"),
                ["HitBladeDecalFlesh"] = RevealEffect("HitBladeDecalFlesh", "Mask.FleshSlash"),
            };
        }

        static EffectData RevealEffect(string id, string maskAddress)
        {
            var container = new TextureContainer();
            container.textures.Add(new BlankTexture { name = maskAddress });
            var effect = new EffectData { id = id };
            effect.modules.Add(new EffectModuleReveal
            {
                maskTextureContainerAddress = maskAddress,
                allowRagdollPart = true,
                textureContainer = container,
                revealData = new RevealData(),
            });
            return effect;
        }

        static Dictionary<string, object> MakeAssets()
        {
            return new Dictionary<string, object>
            {
                ["Bas.AudioGroup.Voice.Male.Exhausted"] = VoiceBank("Bas.AudioGroup.Voice.Male.Exhausted", "ExhaustedMale"),
                ["Bas.AudioGroup.Voice.Female.Exhausted"] = VoiceBank("Bas.AudioGroup.Voice.Female.Exhausted", "ExhaustedFemale"),
            };
        }

        static AudioContainer VoiceBank(string id, string clipName)
        {
            const int frequency = 22050;
            var bank = new AudioContainer { id = id };
            float[] lengths = { 0.8f, 1f, 1.2f };
            for (int i = 0; i < lengths.Length; i++)
            {
                int samples = (int)(lengths[i] * frequency);
                AudioClip clip = AudioClip.Create(clipName + (i + 1), samples, 1, frequency, false);
                bank.sounds.Add(clip);
            }
            return bank;
        }

        sealed class BlankTexture : Texture { }
    }

    public class GameData
    {
        public PlatformParameters platformParameters = new PlatformParameters();

        public class PlatformParameters
        {
            public bool enableEffectReveal = true;
        }
    }

    public class MaterialData
    {
    }

    public class TextureContainer
    {
        public List<Texture> textures = new List<Texture>();

        public Texture GetRandomTexture() => textures.Count == 0 ? null : textures[UnityEngine.Random.Range(0, textures.Count)];
    }

    public class EffectModule { }

    public class EffectModuleReveal : EffectModule
    {
        public string maskTextureContainerAddress;
        public bool allowRagdollPart;
        public TextureContainer textureContainer;
        public RevealData revealData;
    }

    public class EffectData
    {
        public string id;
        public List<EffectModule> modules = new List<EffectModule>();

        public EffectInstance Spawn(Vector3 position, Quaternion rotation, Transform parent, object collisionInstance, bool pooled, object parentColliderGroup, bool isHandleEffect, float intensity, float speed)
        {
            Debug.Log("[game] effect " + id + " at " + position);
            var instance = new EffectInstance { id = id };
            if (id == "DropBlood")
            {
                var gameObject = new GameObject(id + " decal");
                if (parent != null) gameObject.transform.SetParent(parent, false);
                gameObject.transform.position = position;
                gameObject.transform.rotation = rotation;
                EffectDecal decal = gameObject.AddComponent<EffectDecal>();
                decal.meshRenderer = gameObject.AddComponent<MeshRenderer>();
                decal.isOutOfPool = true;
                instance.effects.Add(decal);
            }
            return instance;
        }
    }

    public class EffectInstance
    {
        public string id;
        public List<Effect> effects = new List<Effect>();

        static readonly List<EffectInstance> live = new List<EffectInstance>();

        public void Play(int step = 0, bool a = false, bool b = false)
        {
            foreach (Effect effect in effects)
                if (effect is EffectDecal decal) decal.Play();
            if (effects.Count > 0 && !live.Contains(this)) live.Add(this);
        }

        /// <summary>
        /// In this stub the body is empty and the value is ignored, while the game's effect
        /// instances pass the intensity on to their effects.
        /// </summary>
        public void SetIntensity(float value) { }

        public void End(bool loopOnly = false, float speed = -1f)
        {
            Debug.Log("[game] effect " + id + " end");
            ReturnToPool();
        }

        void ReturnToPool()
        {
            live.Remove(this);
            foreach (Effect effect in effects)
                if (effect is EffectDecal decal) decal.isOutOfPool = false;
        }

        // Played decals go back to the pool once their lifetime has run out.
        internal static void UpdateLifetimes()
        {
            foreach (EffectInstance instance in live.ToArray())
            {
                bool expired = false;
                foreach (Effect effect in instance.effects)
                    if (effect is EffectDecal decal && decal.baseLifeTime > 0f && Time.time - decal.playTime >= decal.baseLifeTime) expired = true;
                if (!expired) continue;
                Debug.Log("[game] effect " + instance.id + " despawn");
                instance.ReturnToPool();
            }
        }
    }

    public class Effect : MonoBehaviour { }

    public class EffectDecal : Effect
    {
        public MeshRenderer meshRenderer;
        public Vector3 size = new Vector3(0.2f, 0.2f, 0.2f);
        public float sizeRandomRange;
        public float baseLifeTime = 60f;
        public bool useSizeCurve;
        public float playTime;
        public bool isOutOfPool;

        public void Play()
        {
            playTime = Time.time;
            Vector3 scale = size;
            if (sizeRandomRange > 0f) scale = scale * (1f + UnityEngine.Random.Range(-sizeRandomRange, sizeRandomRange));
            if (meshRenderer != null) meshRenderer.transform.localScale = scale;
            Debug.Log("[game] decal size " + size);
        }
    }
}
