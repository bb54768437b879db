/*
 * Checks CustomActions against a registry key under LocalMachine. Each test seeds the key with
 * SetKey, runs one action through Run, then compares the message-box captions and the key's
 * contents, read by Values. Install with the LE serial shows one box and leaves only WasLE=Yes.
 * Install with other data leaves the key as it was, and Uninstall restores Serial and User only
 * when WasLE is "Yes".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ALRINO.PinPoint.Tests
{
    // Runs the actions as the installer host does, on the registry that MONO_REGISTRY_PATH names.
    public class CustomActionsTests
    {
        private const string Key = @"Software\Fernwood\PinPoint\General";
        private const string LESerial = "LE-SERIAL-PLACEHOLDER";

        // Leaves the key holding only the given name and value pairs, or no key when none are given.
        private static void SetKey(params object[] values)
        {
            // Passing false means no exception when the tree is absent; deleting the whole vendor
            // tree makes every test start from nothing.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Fernwood", false);
            if (values.Length == 0)
                return;
            using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(Key))
            {
                // Values come as name, value pairs, so ("Serial", LESerial, "User", "Someone")
                // writes two values.
                for (int i = 0; i < values.Length; i += 2)
                    rk.SetValue((string)values[i], values[i + 1]);
            }
        }

        private static Dictionary<string, object> Values()
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(Key))
            {
                // Null stands for a missing key, so the no-data case can check that Install does
                // not create the key.
                if (rk == null)
                    return null;
                Dictionary<string, object> values = new Dictionary<string, object>();
                foreach (string name in rk.GetValueNames())
                    values[name] = rk.GetValue(name);
                return values;
            }
        }

        // Runs the action, closing each message box it shows; returns the boxes' captions.
        private static List<string> Run(Action<CustomActions> action)
        {
            List<string> captions = new List<string>();
            // A shown box runs its own message loop, which raises Application.Idle, so this
            // handler closes the box and the blocking action call can return.
            EventHandler close = (sender, e) =>
            {
                // ToList takes a snapshot first, because closing a form changes OpenForms during
                // enumeration.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form.Visible)
                    {
                        captions.Add(form.Text);
                        form.Close();
                    }
                }
            };
            Application.Idle += close;
            try
            {
                using (CustomActions actions = new CustomActions())
                    action(actions);
            }
            finally
            {
                // Unsubscribing stops this handler from closing forms in later tests.
                Application.Idle -= close;
            }
            return captions;
        }

        [Theory]
        [InlineData("Serial", LESerial, "User", "Someone")]
        [InlineData("Serial", LESerial)]
        public void InstallUpgradesLE(params object[] values)
        {
            SetKey(values);
            Assert.Equal(new[] { "PinPoint Installer" }, Run(a => a.Install(new Hashtable())));
            // The whole key is compared, so Serial and User must be gone, not just WasLE added.
            Assert.Equal(new Dictionary<string, object> { { "WasLE", "Yes" } }, Values());
        }

        [Theory]
        [InlineData("Serial", "FULL-SERIAL", "User", "Someone")]
        [InlineData("Serial", 12345)]
        [InlineData]
        public void InstallChangesNothingWhenNotLE(params object[] values)
        {
            SetKey(values);
            Dictionary<string, object> before = Values();
            Assert.Empty(Run(a => a.Install(new Hashtable())));
            Assert.Equal(before, Values());
        }

        [Fact]
        public void UninstallRestoresLE()
        {
            SetKey("WasLE", "Yes");
            Assert.Equal(new[] { "Restore PinPoint LE" }, Run(a => a.Uninstall(new Hashtable())));
            Assert.Equal(new Dictionary<string, object> { { "Serial", LESerial }, { "User", "MaxIm DL" } }, Values());
        }

        [Theory]
        [InlineData("Serial", "FULL-SERIAL")]
        [InlineData("WasLE", "No")]
        public void UninstallChangesNothingWithoutMarker(params object[] values)
        {
            SetKey(values);
            Dictionary<string, object> before = Values();
            Assert.Empty(Run(a => a.Uninstall(new Hashtable())));
            Assert.Equal(before, Values());
        }
    }
}
