// Replacement for SharpSSH (Tamir.SharpSsh.jsch), which can't be had; the connection is handed on to SSH.NET.
namespace Tamir.SharpSsh.jsch
{
    /// <summary>
    /// Answers the prompts of a connect: secrets and the host-key decision.
    /// </summary>
    public interface UserInfo
    {
        string getPassphrase();
        string getPassword();
        bool promptPassword(string message);
        bool promptPassphrase(string message);
        bool promptYesNo(string message);
        void showMessage(string message);
    }
}
