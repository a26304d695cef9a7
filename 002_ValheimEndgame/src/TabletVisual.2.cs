/*
 * Keeps a dropped tablet's visible model in step with its tier. Each LateUpdate compares the
 * wanted model index with the one last built. When they differ, it hides the prefab's own attach
 * child, destroys the previous copy, and instantiates the matching model's attach child under this
 * object.
 */
using UnityEngine;

namespace ValheimEndgame
{
    // Instantiates the attach model of this tablet tier's visual prefab.
    internal sealed class TabletVisual : MonoBehaviour
    {
        private ItemDrop item;
        private GameObject visual;
        /// <summary>
        /// -1 matches no index, so the first LateUpdate always builds a model.
        /// </summary>
        private int visualIndex = -1;

        private void Awake()
        {
            item = GetComponent<ItemDrop>();
        }

        private void LateUpdate()
        {
            int wanted = TabletItem.VisualIndex(item.m_itemData);
            if (wanted == visualIndex) return;
            Transform oldAttach = transform.Find("attach");
            if (oldAttach != null) oldAttach.gameObject.SetActive(false);
            if (visual != null) Destroy(visual);
            Transform attach = TabletItem.VisualPrefab(item.m_itemData)
                .transform.Find("attach");
            visual = Instantiate(attach.gameObject, transform, false);
            visual.name = "TabletVisual";
            visual.SetActive(true);
            visualIndex = wanted;
        }
    }
}
