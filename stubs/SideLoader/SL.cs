// Stand-in for the SideLoader framework's entry class: its packs, their loading and its three events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using SideLoader.Model;

namespace SideLoader
{
    public static class SL
    {
        /// <summary>
        /// The loaded packs by name, in the order they were added.
        /// </summary>
        private static Dictionary<string, SLPack> folderPacks = new Dictionary<string, SLPack>();

        private static readonly XmlSerializer ItemReader = new XmlSerializer(typeof(SL_Item));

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
        /// Host side: registers each folder of the plug-ins folder (the program's) that holds a
        /// SideLoader folder and is not held yet as a pack of that name, with the SL_Item templates
        /// of its SideLoader/Items XML files; then applies every template of every pack, pack by
        /// pack in order.
        /// </summary>
        public static void LoadPacks()
        {
            string[] folders = Directory.GetDirectories(AppContext.BaseDirectory);
            Array.Sort(folders, StringComparer.Ordinal);
            foreach (string folder in folders)
            {
                string name = Path.GetFileName(folder), items = Path.Combine(folder, "SideLoader", "Items");
                if (folderPacks.ContainsKey(name) || !Directory.Exists(Path.Combine(folder, "SideLoader")))
                {
                    continue;
                }

                SLPack pack = new SLPack(name);
                string[] files = Directory.Exists(items) ? Directory.GetFiles(items, "*.xml") : new string[0];
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    using (FileStream xml = File.OpenRead(file))
                    {
                        pack.Add((SL_Item)ItemReader.Deserialize(xml));
                    }
                }

                folderPacks[name] = pack;
            }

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
