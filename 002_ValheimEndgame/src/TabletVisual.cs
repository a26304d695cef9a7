/*
 * Each frame after updates, reads the tablet's visual index through `TabletItem` and, on a change,
 * hides the item's own attach child, destroys the previous copy, and parents a new copy of the
 * chosen prefab's attach child.
 */
using UnityEngine;

namespace ValheimEndgame
{
    // Swaps a tablet's attached visual whenever its visual index changes.
    internal sealed class TabletVisual : MonoBehaviour
    {
        private ItemDrop item;
        /// <summary>
        /// Starts at -1, so the first `LateUpdate` builds a visual unless the index is -1.
        /// </summary>
        private int visualIndex = -1;
        private GameObject visual;

        private void Awake()
        {
            item = GetComponent<ItemDrop>();
        }

        private void LateUpdate()
        {
            var index = TabletItem.VisualIndex(item.m_itemData);
            if (index == visualIndex) return;

            var attach = transform.Find("attach");
            if (attach != null) attach.gameObject.SetActive(false);
            if (visual != null) Destroy(visual);

            var source = TabletItem.VisualPrefab(item.m_itemData).transform.Find("attach");
            visual = Instantiate(source.gameObject, transform, false);
            visual.name = "TabletVisual";
            visual.SetActive(true);
            visualIndex = index;
        }
    }
}
