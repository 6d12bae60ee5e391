// Stand-in for Unity (UnityEngine): UI. Plain own code written from the plug-in's calls.
namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity, where Graphic is abstract, this class can be added directly.
    /// </summary>
    public class Graphic : MonoBehaviour
    {
        [field: SerializeField] public virtual Color color { get; set; } = Color.white;
        [field: SerializeField] public virtual bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        [field: SerializeField] public float fillAmount { get; set; } = 1f;
        [field: SerializeField] public bool fillClockwise { get; set; } = true;
        [field: SerializeField] public Image.FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        [field: SerializeField] public int fillOrigin { get; set; }
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Image.Type type { get; set; }
        public enum FillMethod
        {
            Radial360 = 4,
        }
        public enum Type
        {
            Filled = 3,
        }
    }
}
