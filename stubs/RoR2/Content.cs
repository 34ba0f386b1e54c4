// Stand-in for RoR2's content loading (game not available here): content pack providers, packs and the one-call game load.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public abstract class ContentLoadArgs
    {
        /// <summary>
        /// The value is dropped in this stub; the game passes it on to the loading screen's
        /// progress.
        /// </summary>
        public void ReportProgress(float value) { }
    }
    public sealed class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public sealed class GetContentPackAsyncArgs : ContentLoadArgs
    {
        public readonly ContentPack output;
        public GetContentPackAsyncArgs(ContentPack output) { this.output = output; }
    }
    public sealed class FinalizeAsyncArgs : ContentLoadArgs { }

    // A list of assets with unique names; adding a null, a repeat or a second asset of the same name throws.
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly Func<T, string> nameOf;
        readonly List<T> assets = new List<T>();
        readonly HashSet<string> names = new HashSet<string>();
        public NamedAssetCollection(Func<T, string> nameProvider) { nameOf = nameProvider; }

        public void Add(T[] newAssets)
        {
            foreach (T a in newAssets)
            {
                if (a == null || (a is UnityEngine.Object o && !o)) throw new ArgumentNullException(nameof(newAssets), "null asset in " + typeof(T).Name + " collection");
                string n = nameOf(a);
                if (!names.Add(n)) throw new ArgumentException("asset name '" + n + "' is already registered in this " + typeof(T).Name + " collection");
                assets.Add(a);
            }
        }

        internal void CopyFrom(NamedAssetCollection<T> src)
        {
            assets.Clear(); names.Clear();
            assets.AddRange(src.assets); names.UnionWith(src.names);
        }

        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => assets.GetEnumerator();
    }

    public sealed class EntityStateTypeCollection : NamedAssetCollection<Type>
    {
        public EntityStateTypeCollection() : base(t => t.FullName) { }
    }

    public class ContentPack
    {
        static string ObjName(UnityEngine.Object o) => o.name;

        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(ObjName);
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>(ObjName);
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>(ObjName);
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>(ObjName);
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>(ObjName);
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>(ObjName);
        public NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>(d => d.cachedName);
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>(d => d.cachedName);
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>(d => d.prefabName);
        public EntityStateTypeCollection entityStateTypes = new EntityStateTypeCollection();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.unlockableDefs.CopyFrom(src.unlockableDefs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        static readonly List<ContentPack> packs = new List<ContentPack>();
        public static IReadOnlyList<ContentPack> allLoadedContentPacks => packs;

        // Runs a provider step to its end, entering nested enumerators the way a coroutine would.
        static void Drain(IEnumerator e)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(e);
            while (stack.Count > 0)
            {
                // Nothing waits between steps: a yielded value that is not an IEnumerator, such as
                // null or a wait instruction, is passed over, where a Unity coroutine would resume
                // on a later frame.
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) stack.Push(inner);
            }
        }

        // The game's own content first, then the providers gathered from collectContentPackProviders,
        // each phase run for every provider before the next phase starts.
        internal static void LoadContentPacks()
        {
            var providers = new List<IContentPackProvider> { new RoR2Content() };
            collectContentPackProviders?.Invoke(p => providers.Add(p ?? throw new ArgumentNullException(nameof(p))));
            foreach (var p in providers) Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            packs.Clear();
            foreach (var p in providers)
            {
                var output = new ContentPack { identifier = p.identifier };
                Drain(p.GenerateContentPackAsync(new GetContentPackAsyncArgs(output)));
                packs.Add(output);
            }
            foreach (var p in providers) Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
        }
    }
}

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onLoad;
        public static bool loadFinished { get; private set; }

        // The game's start-up: content packs, then catalogs, then achievements, then onLoad. Runs once.
        public static void LoadGame()
        {
            if (loadFinished) return;
            ContentManager.LoadContentPacks();
            Catalogs.Build(ContentManager.allLoadedContentPacks);
            AchievementManager.CollectAchievementDefs();
            loadFinished = true;
            onLoad?.Invoke();
        }
    }
}
