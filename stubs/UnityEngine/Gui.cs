namespace UnityEngine
{
    public static partial class GUI { }
    public static partial class GUILayout { }
    public partial class GUIStyle { }
    public partial class GUILayoutOption { }
}
