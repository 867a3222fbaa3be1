/*
 * Host actions for the page: shell information, opening URLs, internal files and app settings, a
 * message box, and a confirm dialog whose task ends with a bool.
 */
using System.Threading.Tasks;

namespace BelnoTra.Hybrid.Essentials
{
    public interface IHybridApp
    {
        ShellInfo GetShellInfo();
        void OpenExternalUrl(string url);
        void OpenInternalFile(string path);
        void OpenAppSetting();
        void ShowMessageBox(string title, string message);
        Task<bool> ShowConfirm(string title, string message, string okKeyText, string cancelKeyText);
    }
}
