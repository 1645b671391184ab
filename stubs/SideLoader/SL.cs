// Stand-in for the SideLoader framework's entry class: its packs, their loading and its three events.
using System;
using System.Collections.Generic;
using SideLoader.Model;

namespace SideLoader
{
    public static class SL
    {
        /// <summary>
        /// The loaded packs by name, in the order they were added.
        /// </summary>
        private static Dictionary<string, SLPack> folderPacks = new Dictionary<string, SLPack>();

        // The first touch of SL (a subscription included) hooks the game's loader, so every
        // subscriber hears each later end of loading.
        static SL()
        {
            NetworkLevelLoader.OnOverallLoadingDone += () => OnGameplayResumedAfterLoading?.Invoke();
        }

        public static event Action BeforePacksLoaded;

        public static event Action OnPacksLoaded;

        public static event Action OnGameplayResumedAfterLoading;

        public static bool PacksLoaded { get; private set; }

        /// <summary>
        /// Host side: registers a pack under its name, replacing one of the same name.
        /// </summary>
        public static void AddPack(SLPack pack)
        {
            folderPacks[pack.Name] = pack;
        }

        /// <summary>
        /// Host side: unregisters a pack by name; the others keep their order.
        /// </summary>
        public static void RemovePack(string name)
        {
            Dictionary<string, SLPack> kept = new Dictionary<string, SLPack>();
            foreach (KeyValuePair<string, SLPack> pack in folderPacks)
            {
                if (pack.Key != name)
                {
                    kept[pack.Key] = pack.Value;
                }
            }

            folderPacks = kept;
        }

        /// <summary>
        /// Host side: applies every template of every pack, pack by pack in order.
        /// </summary>
        public static void LoadPacks()
        {
            BeforePacksLoaded?.Invoke();
            foreach (SLPack pack in folderPacks.Values)
            {
                pack.ApplyAll();
            }

            PacksLoaded = true;
            OnPacksLoaded?.Invoke();
        }
    }
}
