using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WeldaVex
{
    /// <summary>
    /// Hover text for the icons in the raven's book: entering, moving
    /// over and leaving an icon is passed on to the book.
    /// </summary>
    internal sealed class RavenBookHover : MonoBehaviour, IPointerEnterHandler,
        IPointerMoveHandler, IPointerExitHandler
    {
        // Called while shown, so the text can change.
        public Func<string> Text;
        /// <summary>
        /// Entering hands the book this component and the pointer position, so the book can read
        /// Text while the icon stays hovered.
        /// </summary>
        public void OnPointerEnter(PointerEventData e)
        {
            RavenBook.HoverOn(this, e.position);
        }
        public void OnPointerMove(PointerEventData e)
        {
            RavenBook.HoverMove(this, e.position);
        }
        public void OnPointerExit(PointerEventData e)
        {
            RavenBook.HoverOff(this);
        }
        /// <summary>
        /// Without this, an icon hidden or destroyed under the pointer never gets an exit event and
        /// its hover text would stay up.
        /// </summary>
        private void OnDisable()
        {
            RavenBook.HoverOff(this);
        }
    }

    /// <summary>
    /// Turning the figure about: dragging sideways turns it.
    /// </summary>
    internal sealed class RavenBookDrag : MonoBehaviour, IDragHandler
    {
        public void OnDrag(PointerEventData e)
        {
            // Half a degree of turn per pixel dragged; the sign makes a drag to the right turn the
            // figure the other way.
            OutfitStage.Turn(-e.delta.x * 0.5f);
        }
    }

    /// <summary>
    /// While the book is open the game treats it as an open window.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(StoreGui), "IsVisible")]
    internal static class RavenBookAsWindowPatch
    {
        /// <summary>
        /// Only forces true while the book is open; otherwise the game's own answer passes through
        /// unchanged.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (RavenBook.IsOpen)
            {
                __result = true;
            }
        }
    }
}
