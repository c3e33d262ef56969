/*
 * Declares setting, clearing and checking whether autostart on logon is set.
 */
namespace DatevClient.Service.Api {
    public interface IAutostartService {
        void SetAutostartOnLogon();
        void UnsetAutostartOnLogon();
        bool IsAutostartOnLogonSet();
    }
}
