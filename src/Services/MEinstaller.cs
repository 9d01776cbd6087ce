/*
 * Checks whether the device allows push installs and installs a package from a local file while
 * reporting progress. IsInteropUnlocked answers by trying to open a registry key through native
 * registry calls. InstallAppAsync hands the package to the phone's installation manager and
 * returns only the final install state.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Windows.Management.Deployment;
using Windows.Phone.Management.Deployment;

namespace MEmarket.Services
{
    public sealed class MEinstaller
    {
        // Константы и методы из api-ms-win-core-registry-l1-1-0.dll для проверки статуса разблокировки DevMode
        private const string RegistryDll = "api-ms-win-core-registry-l1-1-0.dll";
        private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        private const uint KEY_READ = 0x20019;

        [DllImport(RegistryDll, EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(IntPtr hKey, string lpSubKey, uint ulOptions, uint samDesired, out IntPtr phkResult);

        [DllImport(RegistryDll, EntryPoint = "RegCloseKey")]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Проверяет, разблокирован ли аппарат для push-установок.
        /// </summary>
        public bool IsInteropUnlocked()
        {
            IntPtr resultKey;
            // Only whether the key opens for reading counts: a return code of 0 gives true, and
            // any other code, such as a missing key or denied access, gives false.
            int returnVal = RegOpenKeyEx(HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\DeviceReg", 0, KEY_READ, out resultKey);
            if (returnVal == 0)
            {
                // The handle is closed at once because nothing is read from the key; only the
                // success of opening it matters.
                RegCloseKey(resultKey);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Запускает push-установку, делая и возвращая только состояние установки.
        /// </summary>
        public async Task<PackageInstallState> InstallAppAsync(string appTitle, string localFileUri, Action<uint> progressCallback)
        {
            var installOperation = InstallationManager.AddPackageAsync(appTitle, new Uri(localFileUri));
            // The callback may be null, and progress reports are then dropped.
            installOperation.Progress = (sender, progress) =>
            {
                if (progressCallback != null)
                    progressCallback(progress);
            };

            var installResult = await installOperation;

            return installResult.InstallState;
        }
    }
}
