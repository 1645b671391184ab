// Stand-in for SideLoader's content model: packs of templates that edit or clone the game's item and status prefabs.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SideLoader.Model
{
    public class SLPack
    {
        private readonly List<ContentTemplate> content = new List<ContentTemplate>();

        public SLPack(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Host side: adds a template; templates apply in the order they were added.
        /// </summary>
        public void Add(ContentTemplate t)
        {
            content.Add(t);
        }

        /// <summary>
        /// The pack's templates of a type, keyed by their place in the pack (which stands for their file).
        /// </summary>
        public Dictionary<string, T> GetContentOfType<T>() where T : ContentTemplate
        {
            Dictionary<string, T> found = new Dictionary<string, T>();
            for (int i = 0; i < content.Count; i++)
            {
                if (content[i] is T t)
                {
                    found[i.ToString()] = t;
                }
            }

            return found;
        }

        internal void ApplyAll()
        {
            foreach (ContentTemplate t in content)
            {
                t.ApplyActualTemplate();
            }
        }
    }

    public abstract class ContentTemplate
    {
        internal abstract void ApplyActualTemplate();
    }

    /// <summary>
    /// Edits the target item prefab, or clones it under New_ItemID when that is not -1.
    /// </summary>
    public class SL_Item : ContentTemplate
    {
        private static readonly FieldInfo ItemName = typeof(Item).GetField("m_name", BindingFlags.Instance | BindingFlags.NonPublic);

        public int Target_ItemID;

        public int New_ItemID = -1;

        public string Name;

        internal override void ApplyActualTemplate()
        {
            ResourcesPrefabManager prefabs = ResourcesPrefabManager.Instance;
            Item item = prefabs != null ? prefabs.GetItemPrefab(Target_ItemID) : null;
            if (!item)
            {
                Debug.LogWarning("[SideLoader] SL_Item '" + Name + "': no item " + Target_ItemID);
                return;
            }

            if (New_ItemID != -1 && New_ItemID != Target_ItemID)
            {
                item = Object.Instantiate(item, item.transform.parent);
                item.ItemID = New_ItemID;
                prefabs.ItemPrefabs[New_ItemID] = item;
            }

            if (Name != null)
            {
                ItemName.SetValue(item, Name);
            }

            item.name = item.ItemID + "_" + (item.Name ?? "").Replace(" ", "");
        }
    }

    /// <summary>
    /// Edits the target status prefab, or clones it under StatusIdentifier when that is set and differs.
    /// Name becomes the prefab's object name.
    /// </summary>
    public class SL_StatusEffect : ContentTemplate
    {
        public string TargetStatusIdentifier;

        public string StatusIdentifier;

        public string Name;

        internal override void ApplyActualTemplate()
        {
            ResourcesPrefabManager prefabs = ResourcesPrefabManager.Instance;
            StatusEffect status = prefabs != null ? prefabs.GetStatusEffectPrefab(TargetStatusIdentifier) : null;
            if (!status)
            {
                Debug.LogWarning("[SideLoader] SL_StatusEffect '" + Name + "': no status " + TargetStatusIdentifier);
                return;
            }

            if (!string.IsNullOrEmpty(StatusIdentifier) && StatusIdentifier != TargetStatusIdentifier)
            {
                status = Object.Instantiate(status, status.transform.parent);
                status.IdentifierName = StatusIdentifier;
                status.name = StatusIdentifier;
                prefabs.StatusEffectPrefabs[StatusIdentifier] = status;
            }

            if (Name != null)
            {
                status.name = Name;
            }
        }
    }
}
