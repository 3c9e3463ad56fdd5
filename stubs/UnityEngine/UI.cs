// Stand-in for the Unity engine's UI: canvases, images and TextMeshPro text (plain data, nothing is drawn).
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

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
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public partial class Image : Behaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        float m_FillAmount = 1f;

        // Like a canvas, an image lives on a RectTransform.
        public Image() => EnsureRect(gameObject);
        void Awake() => EnsureRect(gameObject);

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
        public bool preserveAspect { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool raycastTarget { get; set; } = true;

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
        public string text { get; set; } = "";
        public Material fontSharedMaterial { get; set; }
    }

    public partial class TextMeshPro : TMP_Text { }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TMP_SubMeshUI : Behaviour
    {
        public Material sharedMaterial { get; set; }
    }
}
