// Stand-in for the Unity engine's UI: canvases, images and TextMeshPro text (plain data, nothing is drawn).
namespace UnityEngine
{
    /// <summary>
    /// Unity also has screen-space modes, so a canvas here starts in WorldSpace, unlike Unity's
    /// screen-space overlay.
    /// </summary>
    public enum RenderMode { WorldSpace }

    public partial class Canvas : Behaviour
    {
        // A canvas lives on a RectTransform, so adding one swaps the object's Transform.
        public Canvas() => UI.Image.EnsureRect(gameObject);
        void Awake() => UI.Image.EnsureRect(gameObject);

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; }
        public bool interactable { get; set; }
        public bool blocksRaycasts { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class Image : Behaviour
    {
        public enum Type { Filled }
        public enum FillMethod { Radial360 }
        /// <summary>
        /// Top is 0 here but 2 in Unity, which lists four origins.
        /// </summary>
        public enum Origin360 { Top }

        // Like a canvas, an image lives on a RectTransform.
        public Image() => EnsureRect(gameObject);
        void Awake() => EnsureRect(gameObject);

        public Sprite sprite { get; set; }
        public Color color { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; }
        public float fillAmount { get; set; }
        public bool raycastTarget { get; set; }

        internal static void EnsureRect(GameObject owner)
        {
            if (owner is object && !(owner.transform is RectTransform))
                owner.AddComponent<RectTransform>();
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public partial class TMP_Text : Behaviour
    {
        public Material fontSharedMaterial { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_SubMeshUI : Behaviour
    {
        public Material sharedMaterial { get; set; }
    }
}
