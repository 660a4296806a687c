// Stand-in for Unity's Behaviour, written from the game's callers: enabled (OnEnable/OnDisable on a change while its
// GameObject is active) and isActiveAndEnabled.
namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        // Awake has been sent (its GameObject has been active).
        internal bool m_Awoken;
        // OnEnable has been sent and OnDisable not since: active and enabled.
        internal bool m_EnableCalled;
        // Handed to PlayerLoop.AddBehaviour.
        internal bool m_Registered;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || !m_Awoken) return;
                GameObject go = m_GameObject;
                if (value)
                {
                    if (m_EnableCalled || !go.m_ActiveInHierarchy || go.m_Destroying) return;
                    m_EnableCalled = true;
                    Messages.Send(this, "OnEnable");
                }
                else if (m_EnableCalled)
                {
                    m_EnableCalled = false;
                    Messages.Send(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_EnableCalled && !m_Destroyed;
    }
}
