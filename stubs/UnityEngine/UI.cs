namespace UnityEngine
{
    public partial class RectTransform : Transform { }
    public partial class Canvas : Behaviour { }
    public partial class CanvasGroup : Behaviour { }
    public partial struct UIVertex { }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.MonoBehaviour { }
    public partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic { }
    public partial class Text : MaskableGraphic { }
    public partial class Button : UnityEngine.MonoBehaviour { }
    public partial class ScrollRect : UnityEngine.MonoBehaviour { }
    public abstract partial class BaseMeshEffect : UnityEngine.MonoBehaviour { public abstract void ModifyMesh(VertexHelper vh); }
    public partial class VertexHelper { }
}

namespace UnityEngine.EventSystems
{
    public partial interface IEventSystemHandler { }
    public partial interface IDragHandler : IEventSystemHandler { }
    public partial interface IPointerClickHandler : IEventSystemHandler { }
    public partial interface IPointerEnterHandler : IEventSystemHandler { }
    public partial interface IPointerExitHandler : IEventSystemHandler { }
    public partial interface IPointerMoveHandler : IEventSystemHandler { }
    public partial class PointerEventData { }
    public partial class EventSystem : UnityEngine.MonoBehaviour { }
}
