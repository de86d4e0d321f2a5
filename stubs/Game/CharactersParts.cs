// Stand-in for the host game's character parts (VisEquipment, FootStep, ZSFX): they keep what they
// are given; nothing is drawn or played.
using UnityEngine;

// The visible gear of a character: attach points and the names of the items shown on them.
public partial class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;

    private string m_rightItem = "";
    private string m_leftItem = "";
    private string m_utilityItem = "";

    public void SetRightItem(string name) { m_rightItem = name ?? ""; }
    public void SetLeftItem(string name) { m_leftItem = name ?? ""; }
    public void SetUtilityItem(string name) { m_utilityItem = name ?? ""; }
    public string GetRightItem() { return m_rightItem; }
    public string GetLeftItem() { return m_leftItem; }
    public string GetUtilityItem() { return m_utilityItem; }
}

// Footstep sounds and marks; it keeps the feet it steps with.
public partial class FootStep : MonoBehaviour
{
    public Transform[] m_feet = new Transform[0];
}

// The game's sound player on an audio source: clip variants, pitch and volume changes.
public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public bool m_playOnAwake = true;
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;

    private float m_pitchModifier = 1f;
    private float m_volumeModifier = 1f;

    public void SetPitchModifier(float p) { m_pitchModifier = p; }
    public void SetVolumeModifier(float v) { m_volumeModifier = v; }
    public float GetPitchModifier() { return m_pitchModifier; }
    public float GetVolumeModifier() { return m_volumeModifier; }
}
