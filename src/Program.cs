/*
 * Starts the app once per session, opens its storage folder under LocalApplicationData, and runs
 * the main window with it.
 */
using System;
using System.Windows.Forms;

namespace Almerio {
    internal static class Program {
        [STAThread]
        private static void Main() {
            bool createdNew;
            // The Local prefix scopes the name to the user session, so a second launch sees
            // createdNew false and exits silently.
            using (var single = new System.Threading.Mutex(true, "Local\\AlmerioVpnDesktop", out createdNew)) {
                if (!createdNew) {
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try {
                    using (var storage = new Access(System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlmeRio VPN"))) {
                        Application.Run(new MainWindow(storage));
                    }
                } catch (Exception) {
                    MessageBox.Show("Не удалось открыть локальное хранилище устройства.", "AlmeRio VPN");
                }
            }
        }
    }
}
