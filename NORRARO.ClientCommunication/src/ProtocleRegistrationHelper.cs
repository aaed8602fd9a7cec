/*
 * Registers the cyvovex URL scheme under HKEY_CLASSES_ROOT so that opening such a link starts the
 * given executable.
 */
using Microsoft.Win32;

namespace NORRARO.ClientCommunication
{
    public class ProtocleRegistrationHelper
    {
        public bool RegisterProtocole(string path)
        {
            RegistryKey rootKey = Registry.ClassesRoot.CreateSubKey("cyvovex");
            rootKey.SetValue(string.Empty, "URL: Cyvovex Protocol");
            rootKey.SetValue("URL Protocol", string.Empty);

            RegistryKey commandKey = rootKey.CreateSubKey(@"shell\open\command");
            // Quoting both keeps a path with spaces whole and passes the full URL as one argument.
            commandKey.SetValue(string.Empty, "\"" + path + "\" \"%1\"");
            commandKey.Close();
            rootKey.Close();

            return true;
        }
    }
}
