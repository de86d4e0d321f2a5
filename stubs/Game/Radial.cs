// Stand-in for the host game's radial (G) menu: configs build lists of elements, the radial lays them
// out on a circle, keeps the selection and runs the picked element. Also the platform user id type.
// Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lays out a radial menu without drawing anything. A config builds its elements, copying templates
/// from RadialData.SO, and passes them to RadialBase.ConstructRadial, which puts them under the
/// element root on a circle and selects the last used element or else the first. A left click runs
/// the selected element's Interact. If CloseOnInteract then returns true, the wheel closes on the
/// next Update. A group element queues its config, and the next Update pushes the current config
/// onto the history and builds the new one. Escape goes back through that history and closes the
/// wheel at the top. PlatformUserID joins a platform name and user id with an underscore.
/// </summary>
public enum Emotes
{
    Wave,
    Sit,
    Point,
    Cheer,
    Bow,
    Dance
}

namespace Valheim.UI
{
    // What a radial shows: a title, an icon, and the elements it builds for the radial.
    public partial interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    // A growable array whose backing store can be read directly; only the first Count slots are live.
    public class RadialArray<T> : IEnumerable<T>
    {
        private T[] m_array = new T[8];
        private int m_count;

        public int Count { get { return m_count; } }
        public T[] GetArray { get { return m_array; } }

        public T this[int index]
        {
            get { return m_array[index]; }
            set { m_array[index] = value; }
        }

        public void Add(T item)
        {
            if (m_count == m_array.Length) Array.Resize(ref m_array, m_array.Length * 2);
            m_array[m_count++] = item;
        }

        public int IndexOf(T item)
        {
            return Array.IndexOf(m_array, item, 0, m_count);
        }

        public bool Contains(T item)
        {
            return IndexOf(item) >= 0;
        }

        public void Clear()
        {
            Array.Clear(m_array, 0, m_array.Length);
            m_count = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_count; i++) yield return m_array[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // One piece of the wheel: texts, an icon, and what a pick does.
    public partial class RadialMenuElement : MonoBehaviour
    {
        public string Name { get; protected set; }
        public string SubTitle { get; protected set; }
        public string Description { get; protected set; }
        public Image Icon { get; protected set; }
        public Func<bool> Interact { get; set; }
        public Func<bool> CloseOnInteract { get; set; }

        public Vector3 LocalPosition
        {
            get { return transform.localPosition; }
            set { transform.localPosition = value; }
        }

        protected virtual void Awake()
        {
            FindParts();
        }

        protected void FindParts()
        {
            if (Icon != null && Icon.transform.IsChildOf(transform)) return;
            Transform icon = transform.Find("Icon");
            Icon = icon != null ? icon.GetComponent<Image>() : null;
        }

        protected void Clear()
        {
            FindParts();
            Name = "";
            SubTitle = "";
            Description = "";
            Interact = null;
            CloseOnInteract = null;
            if (Icon != null)
            {
                Icon.sprite = null;
                Icon.color = Color.white;
            }
        }
    }

    public class EmoteDataMapping
    {
        public Emotes Emote;
        public Sprite Sprite;
        public string LocaString = "";
    }

    // Plays an emote when picked.
    public partial class EmoteElement : RadialMenuElement
    {
        public Emotes Emote;

        public void Init(EmoteDataMapping mapping)
        {
            Clear();
            Emote = mapping.Emote;
            Name = string.IsNullOrEmpty(mapping.LocaString) ? mapping.Emote.ToString() : mapping.LocaString;
            if (Icon != null) Icon.sprite = mapping.Sprite;
            Interact = () =>
            {
                Player p = Player.m_localPlayer;
                if (p != null) p.StartEmote(Emote.ToString().ToLowerInvariant(), true);
                return true;
            };
            CloseOnInteract = () => true;
        }
    }

    // Opens another config one level deeper in the same radial.
    public partial class GroupElement : RadialMenuElement
    {
        public IRadialConfig Config;
        public IRadialConfig Parent;

        public void Init(IRadialConfig config, IRadialConfig parent, RadialBase radial)
        {
            Clear();
            Config = config;
            Parent = parent;
            Name = config.LocalizedName;
            if (Icon != null) Icon.sprite = config.Sprite;
            Interact = () =>
            {
                radial.QueuedOpen(config, this);
                return true;
            };
            CloseOnInteract = () => false;
        }
    }

    // A blank seat.
    public partial class EmptyElement : RadialMenuElement
    {
        public void Init()
        {
            Clear();
        }
    }

    // The element templates the configs instantiate.
    public partial class RadialData : ScriptableObject
    {
        public EmoteElement EmoteElement;
        public GroupElement GroupElement;
        public EmptyElement EmptyElement;

        private static RadialData m_so;

        public static RadialData SO
        {
            get
            {
                if (m_so == null)
                {
                    m_so = CreateInstance<RadialData>();
                    m_so.name = "RadialData";
                }
                if (m_so.EmoteElement == null) m_so.EmoteElement = Template<EmoteElement>("EmoteElement");
                if (m_so.GroupElement == null) m_so.GroupElement = Template<GroupElement>("GroupElement");
                if (m_so.EmptyElement == null) m_so.EmptyElement = Template<EmptyElement>("EmptyElement");
                return m_so;
            }
        }

        // A template (prefab): out of the scene, copied by Instantiate.
        private static T Template<T>(string name) where T : RadialMenuElement
        {
            return Loop.Prefab(() =>
            {
                GameObject go = new GameObject(name, typeof(RectTransform));
                GameObject icon = new GameObject("Icon", typeof(RectTransform));
                icon.transform.SetParent(go.transform, false);
                icon.AddComponent<Image>();
                return go.AddComponent<T>();
            });
        }
    }

    // The info card: name, subtitle and description of the selected element.
    public partial class ElementInfo : MonoBehaviour
    {
        public TMP_Text m_name;
        public TMP_Text m_subTitle;
        public TMP_Text m_description;

        public void Set(RadialMenuElement element)
        {
            string name = element != null ? element.Name ?? "" : "";
            string sub = element != null ? element.SubTitle ?? "" : "";
            string desc = element != null ? element.Description ?? "" : "";
            if (m_name != null) m_name.text = name;
            if (m_subTitle != null) m_subTitle.text = sub;
            if (m_description != null) m_description.text = desc;
        }
    }

    // The wheel: opens a config, lays out its elements, keeps the selection and runs picks.
    public partial class RadialBase : MonoBehaviour
    {
        public float m_radius = 200f;
        public ElementInfo m_info;
        public RectTransform m_elementRoot;

        private RadialArray<RadialMenuElement> m_elements = new RadialArray<RadialMenuElement>();
        private RadialMenuElement m_selected;
        private RadialMenuElement m_lastUsed;
        // Configs opened before the current one, for the back button.
        private readonly List<IRadialConfig> m_history = new List<IRadialConfig>();
        private bool m_queuedClose;
        private IRadialConfig m_queuedOpen;

        public bool CanOpen { get; set; } = true;
        public bool IsOpen { get; private set; }
        public IRadialConfig CurrentConfig { get; private set; }
        public bool IsTopLevel { get { return m_history.Count == 0; } }
        public int MaxElementsPerLayer { get; set; } = 8;
        public RadialMenuElement Selected { get { return m_selected; } }

        private void Awake()
        {
            if (m_elementRoot == null)
            {
                GameObject root = new GameObject("Elements", typeof(RectTransform));
                root.transform.SetParent(transform, false);
                m_elementRoot = (RectTransform)root.transform;
            }
            if (m_info == null)
            {
                GameObject info = new GameObject("ElementInfo", typeof(RectTransform));
                info.transform.SetParent(transform, false);
                m_info = info.AddComponent<ElementInfo>();
                m_info.m_name = Text("Name", info.transform);
                m_info.m_subTitle = Text("SubTitle", info.transform);
                m_info.m_description = Text("Description", info.transform);
            }
        }

        private static TMP_Text Text(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<TextMeshProUGUI>();
        }

        // Opens the config as the top level.
        public void Open(IRadialConfig config, RadialMenuElement opener = null)
        {
            if (!CanOpen || config == null) return;
            m_history.Clear();
            Build(config);
        }

        // One level deeper, on the next frame.
        public void QueuedOpen(IRadialConfig config, RadialMenuElement opener = null)
        {
            m_queuedOpen = config;
        }

        // Back to the config opened before; closes at the top level.
        public void BackButton()
        {
            if (m_history.Count == 0)
            {
                Close();
                return;
            }
            IRadialConfig back = m_history[m_history.Count - 1];
            m_history.RemoveAt(m_history.Count - 1);
            Build(back);
        }

        private void Build(IRadialConfig config)
        {
            IsOpen = true;
            m_queuedClose = false;
            CurrentConfig = config;
            config.InitRadialConfig(this);
        }

        public void QueuedClose()
        {
            m_queuedClose = true;
        }

        public void Close()
        {
            ClearElements();
            m_history.Clear();
            m_queuedOpen = null;
            m_queuedClose = false;
            m_selected = null;
            CurrentConfig = null;
            IsOpen = false;
        }

        private void ClearElements()
        {
            foreach (RadialMenuElement e in m_elements)
                if (e != null) Destroy(e.gameObject);
            m_elements.Clear();
        }

        // Takes the built elements, lays them out and selects the last used one, or the first.
        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            ClearElements();
            foreach (RadialMenuElement e in elements)
            {
                if (e == null) continue;
                e.transform.SetParent(m_elementRoot, false);
                m_elements.Add(e);
            }
            SetRadialLayout();
            m_selected = m_lastUsed != null && m_elements.Contains(m_lastUsed) ? m_lastUsed
                : m_elements.Count > 0 ? m_elements[0] : null;
            m_info.Set(m_selected);
        }

        // Seats on a circle, clockwise from straight up, MaxElementsPerLayer to a page.
        private void SetRadialLayout()
        {
            int per = Mathf.Max(1, MaxElementsPerLayer);
            for (int i = 0; i < m_elements.Count; i++)
            {
                RadialMenuElement e = m_elements[i];
                if (e == null) continue;
                int page = i / per;
                int onPage = Mathf.Min(per, m_elements.Count - page * per);
                float angle = (i - page * per) * (360f / onPage) * Mathf.Deg2Rad;
                e.LocalPosition = new Vector3(Mathf.Sin(angle) * m_radius, Mathf.Cos(angle) * m_radius, 0f);
                e.gameObject.SetActive(page == 0);
            }
        }

        // Selects the element at index, as pointing at it does.
        public void Select(int index)
        {
            m_selected = index >= 0 && index < m_elements.Count ? m_elements[index] : null;
            m_info.Set(m_selected);
        }

        // Runs the selected element; it may close the wheel.
        private void OnInteract()
        {
            RadialMenuElement picked = m_selected;
            if (picked == null || picked.Interact == null) return;
            m_lastUsed = picked;
            bool done = picked.Interact();
            if (done && picked.CloseOnInteract != null && picked.CloseOnInteract()) QueuedClose();
        }

        private void Update()
        {
            if (!IsOpen) return;
            if (m_queuedClose)
            {
                Close();
                return;
            }
            if (m_queuedOpen != null)
            {
                IRadialConfig next = m_queuedOpen;
                m_queuedOpen = null;
                if (CurrentConfig != null) m_history.Add(CurrentConfig);
                Build(next);
                return;
            }
            if (Input.GetMouseButtonDown(0)) OnInteract();
            else if (Input.GetKeyDown(KeyCode.Escape)) BackButton();
        }
    }

    // The game's own wheel: the emotes, which other configs may join.
    public partial class ValheimRadialConfig : ScriptableObject, IRadialConfig
    {
        public List<EmoteDataMapping> m_emotes = new List<EmoteDataMapping>();

        public string LocalizedName { get { return "Menu"; } }
        public Sprite Sprite { get { return null; } }

        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            AddEmoteGroup(radial, elements);
            radial.ConstructRadial(elements);
        }

        private void AddEmoteGroup(RadialBase radial, List<RadialMenuElement> elements)
        {
            if (m_emotes.Count == 0)
                foreach (Emotes e in Enum.GetValues(typeof(Emotes)))
                    m_emotes.Add(new EmoteDataMapping { Emote = e, LocaString = e.ToString() });
            foreach (EmoteDataMapping mapping in m_emotes)
            {
                EmoteElement element = Instantiate(RadialData.SO.EmoteElement);
                element.Init(mapping);
                elements.Add(element);
            }
        }
    }
}

namespace Splatform
{
    // A user on some platform: the platform name and the user's id there.
    public partial struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public override string ToString()
        {
            return (m_platform ?? "") + "_" + (m_userID ?? "");
        }
    }
}
