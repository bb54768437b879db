/*
 * Installer custom actions that, on install, look in a machine-wide registry key for the
 * light-edition serial, tell the user about the upgrade, remove the serial and user values and
 * write a marker. On uninstall, that marker causes the serial and user values to be restored and
 * the user is told to repair the host application. Both actions open the same key read/write,
 * ignore any exception and close the key in a finally block. Message boxes are owned by the
 * msiexec window found by title through WindowHandleWrapper.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;

namespace ALRINO.PinPoint
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling create this class and call its Install and
    /// Uninstall overrides.
    /// </summary>
    [RunInstaller(true)]
    public class CustomActions : Installer
    {
        /// <summary>
        /// Created in InitializeComponent and released in Dispose when disposing is true.
        /// </summary>
        private IContainer components;

        public CustomActions()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        // The running installer's window owns the message box; with none found, the box has no
        // owner, as a desktop-owned box on Windows.
        private static IWin32Window InstallerWindow()
        {
            WindowHandleWrapper owner = new WindowHandleWrapper("PinPoint Astrometric Engine");
            // A zero handle means no msiexec window matched, so null is passed and the box has no
            // owner.
            return owner.Handle == IntPtr.Zero ? null : owner;
        }

        [System.Security.Permissions.SecurityPermission(
            System.Security.Permissions.SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            // The base install runs before the registry work, and exceptions from it are not
            // caught here.
            base.Install(stateSaver);
            RegistryKey rk = null;
            string strSerial = "";
            // Any failure partway through is ignored, and steps already done stay in place.
            try
            {
                // OpenSubKey returns null for a missing key, which skips everything; write access
                // is needed for DeleteValue and SetValue.
                rk = Registry.LocalMachine.OpenSubKey(@"Software\Fernwood\PinPoint\General", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (rk != null)
                {
                    strSerial = (string)rk.GetValue("Serial", "");
                    // A missing Serial reads as "" through the default, so only an exact match
                    // with the LE serial enters the upgrade path.
                    if (strSerial == @"LE-SERIAL-PLACEHOLDER")
                    {
                        //
                        // Must be the free PinPoint LE upgrading to full, so let the user know about the upgrade,
                        // remove the LE serial number and user from the registry and indicate that the user was a LE.
                        //
                        string strMessage = "Your free PinPoint LE has been upgraded to the full PinPoint package.";
                        MessageBox.Show(InstallerWindow(), strMessage, "PinPoint Installer", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        rk.DeleteValue("Serial");
                        // DeleteValue throws when the value is absent, so User is checked first;
                        // an empty User value is left as it is.
                        if ((string)rk.GetValue("User", "") != "")
                            rk.DeleteValue("User");
                        // Uninstall reads this marker to decide whether to restore the LE values.
                        rk.SetValue("WasLE", "Yes");
                    }
                }
            }
            catch (Exception e)
            {
                // Ignore any exceptions
            }
            finally
            {
                if (rk != null)
                    rk.Close();
            }

        }
        [System.Security.Permissions.SecurityPermission(
            System.Security.Permissions.SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            RegistryKey rk = null;
            try
            {
                rk = Registry.LocalMachine.OpenSubKey(@"Software\Fernwood\PinPoint\General", RegistryKeyPermissionCheck.ReadWriteSubTree);
                // The marker must be exactly "Yes"; any other value, or none at all, leaves the
                // registry unchanged.
                if (rk != null && (string)rk.GetValue("WasLE", "") == "Yes")
                {
                    //
                    // The user was a LE, so restore the LE serial and user and let the user know what to do, i.e.
                    // have her re-run the MaxIm DL installer to repair.
                    //
                    rk.SetValue("Serial", @"LE-SERIAL-PLACEHOLDER");
                    rk.SetValue("User", "MaxIm DL");
                    // Removing the marker means the LE values are restored only once.
                    rk.DeleteValue("WasLE");
                    string strMessage = "You must now re-run the MaxIm DL installer for =Repair=. DO NOT UNINSTALL MAXIM!";
                    MessageBox.Show(InstallerWindow(), strMessage, "Restore PinPoint LE", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception e)
            {
                // Ignore any exceptions
            }
            finally
            {
                if (rk != null)
                    rk.Close();
            }
        }

    }
    public class WindowHandleWrapper : System.Windows.Forms.IWin32Window
    {
        public WindowHandleWrapper( IntPtr handle)
        {
            Handle = handle;
        }

        public WindowHandleWrapper(string installerWindowTitle) : this(GetWindowHandle(installerWindowTitle))
        { }

        /// <summary>
        /// Returns the main window of the first msiexec process whose title matches, ignoring case,
        /// or IntPtr.Zero. An exception while scanning stops the whole search.
        /// </summary>
        public static IntPtr GetWindowHandle(string installerWindowTitle)
        {
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    if (process.ProcessName.Equals("msiexec", StringComparison.OrdinalIgnoreCase)
                        && process.MainWindowTitle.Equals(installerWindowTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        return process.MainWindowHandle;
                    }
                }
                 return IntPtr.Zero;
            }
            catch  { 
                return IntPtr.Zero; 
            }
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public IntPtr Handle { get; private set; }
    }
}
