namespace UnityEngine
{
    public static partial class Input { }
    public enum KeyCode { None }
}
