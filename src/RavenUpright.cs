using UnityEngine;

namespace WeldaVex
{
    // Keeps the raven model of a dropped raven item standing: while the drop's body rolls and
    // tumbles, the model it carries stays upright, world up, turned the way it first faced.
    internal class RavenUpright : MonoBehaviour
    {
        private float _yaw;

        // DropLook turns the model upright before adding this, so its heading then is the one
        // kept.
        private void Awake()
        {
            _yaw = transform.eulerAngles.y;
        }

        // After the body has moved this frame, so the model never shows the drop's tilt.
        private void LateUpdate()
        {
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }
    }
}
