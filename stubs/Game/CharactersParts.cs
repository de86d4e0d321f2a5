// Stand-in for the host game's character parts (VisEquipment, FootStep, ZSFX): they keep the parts they
// are given; nothing is drawn or played.
using UnityEngine;

// The visible gear of a character: attach points; the items shown on them are not kept.
public partial class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;

    public void SetRightItem(string name) { }
    public void SetLeftItem(string name) { }
    public void SetUtilityItem(string name) { }
}

// Footstep sounds and marks; it keeps the feet it steps with.
public partial class FootStep : MonoBehaviour
{
    public Transform[] m_feet = new Transform[0];
}

// The game's sound player on an audio source: clip variants; pitch and volume changes are not kept.
public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];

    public void SetPitchModifier(float p) { }
    public void SetVolumeModifier(float v) { }
}
