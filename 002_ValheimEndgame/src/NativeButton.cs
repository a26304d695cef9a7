/*
 * Clones a Valheim button and copies the source's ButtonTextColor default colors onto the clone.
 * It then tints the clone's label to that same default color.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimEndgame
{
    // Copies Valheim's generated button while keeping the body and label text tones equal.
    internal static class NativeButton
    {
        /// <summary>
        /// These Harmony field references read and write the private color fields of
        /// ButtonTextColor directly, on both the source and the copy.
        /// </summary>
        private static readonly AccessTools.FieldRef<ButtonTextColor, Color> DefaultColor = AccessTools.FieldRefAccess<ButtonTextColor, Color>("m_defaultColor");
        private static readonly AccessTools.FieldRef<ButtonTextColor, Color> DefaultMeshColor = AccessTools.FieldRefAccess<ButtonTextColor, Color>("m_defaultMeshColor");

        internal static Button Copy(Button source, Transform parent)
        {
            Button copy = UnityEngine.Object.Instantiate(source, parent);
            ButtonTextColor sourceColor = source.GetComponent<ButtonTextColor>();
            ButtonTextColor copyColor = copy.GetComponent<ButtonTextColor>();
            // If either button lacks the color component, the clone is returned unchanged.
            if (sourceColor == null || copyColor == null) return copy;
            Color baseline = DefaultColor(sourceColor);
            DefaultColor(copyColor) = baseline;
            DefaultMeshColor(copyColor) = DefaultMeshColor(sourceColor);
            // Passing true includes inactive children, so a hidden label is still recolored.
            TMPro.TMP_Text label = copy.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null) label.color = baseline;
            return copy;
        }
    }
}
