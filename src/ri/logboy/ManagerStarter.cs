using UnityEngine;

namespace ri.logboy {
    /// <summary>
    /// Scene script that starts a Manager, hands it the game's log and announces the device every
    /// frame.
    /// </summary>
    public class ManagerStarter : MonoBehaviour {

        Manager m_manager;

        void Start() {
            m_manager = new Manager(Debug.Log);
            Application.logMessageReceived += (condition, stackTrace, type) => m_manager.BroadcastMessage(condition);
            m_manager.init();
        }

        void Update() {
            m_manager.UpdateMulticast(Time.time);
        }
    }
}
