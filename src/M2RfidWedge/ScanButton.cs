using Microsoft.Win32;
using System;
using System.Security.Permissions;
using System.Security.Principal;

namespace M2RfidWedge
{
    /// <summary>
    /// Points one keypad button at the scan helper through the registry and keeps that button's
    /// earlier values so they can be put back. Only one button is configured at a time: setting a
    /// new one first restores the previous one.
    /// </summary>
    public class ScanButton
    {
        private int configuredScanButton = 0;
        private byte[] restoreButton_P = null;
        private string restoreLaunch_P = "";
        /// <summary>
        /// Checked once, when the object is created. It picks both the subkey (KeypadUser or
        /// Keypad) and the launch value name format, so SetScanButton and RestoreCurrentScanButton
        /// always agree.
        /// </summary>
        bool MS4_DLL_Present = System.IO.File.Exists("C:\\Windows\\System32\\MS4DllInfo.dll");

        /***************************************************************************
        * GetScanButton
        *   Returns the configured scan button.
        * 
        * Parameters:
        *   None
        * 
        * Return Value: integer
        *   The configured scan button. 0 = Not configured.
        *   1 = configured back side scan button
        *   2 = configured right side scan button
        *   3 = configured left side scan button
        ***************************************************************************/
        public int GetScanButton()
        {
            return configuredScanButton;
        }

        /***************************************************************************
        * SetScanButton
        *   Sets the current scan button.
        * 
        * Parameters:
        *   1.) buttonNum - int
        *   The button number the user selected.
        *   1 = back side scan button
        *   2 = right side scan button
        *   3 = left side scan button
        *   All other values for this parameter are considered invalid.
        * 
        * Return Value: bool
        *   True if succssful, false if not
        * 
        ***************************************************************************/
        public bool SetScanButton(int buttonNum)
        {
            RegistryKey hKeypad = null;

            // Check for invalid scan button numbers.
            if ((buttonNum < 1) || (buttonNum > 3))
            {
                return false;
            }

            // Restore any current scan button.
            RestoreCurrentScanButton();

            try
            {
                if (MS4_DLL_Present)
                {
                    hKeypad = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Juniper Systems\\KeypadUser");
                }
                else
                { 
                    hKeypad = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Juniper Systems\\Keypad");
                }

                if (null == hKeypad)
                {
                    return false;
                }

                // Create the strings used to access the correct button and
                // associated Launch key.
                string button_key = "Button_P" + buttonNum.ToString();
                // With the DLL present and button 2, the names are "Button_P2" and "Launch_P_P2".
                // Without it, the names are "Button_P2" and "Launch_P2".
                string launch_key = "Launch_P";
                if(MS4_DLL_Present)
                {
                    launch_key += "_P";
                }
                launch_key += buttonNum.ToString();

                // Get the original values for the Button and Launch keys (in
                // case we need to restore them at some point).
                try
                {
                    // GetValueKind throws when the value does not exist. The catch then records
                    // null, which tells the restore code to delete the value rather than write it
                    // back.
                    if (RegistryValueKind.Binary == hKeypad.GetValueKind(button_key))
                        restoreButton_P = (byte[])hKeypad.GetValue(button_key);
                    else
                        restoreButton_P = null;
                }
                catch
                {
                    restoreButton_P = null;
                }

                try
                {
                    if (RegistryValueKind.String == hKeypad.GetValueKind(launch_key))
                    {
                        restoreLaunch_P = (string)hKeypad.GetValue(launch_key);
                    }
                    else
                    {
                        restoreLaunch_P = "";
                    }
                }
                catch
                {
                    // An empty string tells the restore code that there was no original launch
                    // value to put back.
                    restoreLaunch_P = "";
                }

                // Set the buttons to launch the RFID wedge scanner connector
                // scan button program.
                byte[] button;
                // The button data layout differs between the two keypad formats and follows the
                // same DLL check as the subkey.
                if (MS4_DLL_Present)
                {
                    button = new byte[] { 10, 0, 4 };
                    hKeypad.SetValue(button_key, button, RegistryValueKind.Binary);
                    }
                else
                {
                    button = new byte[] { 4, 0, 0, 0, 0, 0 };
                    hKeypad.SetValue(button_key, button, RegistryValueKind.Binary);
                }

                hKeypad.SetValue(launch_key, @"c:\Program Files\Juniper Systems\RFID Connector\M2RfidScanButton.exe");

                // Recorded only after both values are written. A failed write returns false before
                // this line is reached.
                configuredScanButton = buttonNum;
            }      
            catch
            {
                if (null != hKeypad)
                    hKeypad.Close();

                return false;
            }

            hKeypad.Close();

            return true;
        }

        /***************************************************************************
        * RestoreCurrentScanButton
        *   Change the current scan button back to its original state.
        * 
        * Parameters:
        *   None
        * 
        * Return Value: None
        ***************************************************************************/
        public void RestoreCurrentScanButton()
        {
            RegistryKey hKeypad = null;

            // If there isn't a currently configured button, return now.
            if ((configuredScanButton < 1) || (configuredScanButton > 3))
                return;

            try
            {
                // Create the strings used to access the correct button and
                // associated Launch key.
                string button_key = "Button_P" + configuredScanButton.ToString();
                string launch_key = "Launch_P";
                if (MS4_DLL_Present)
                {
                    launch_key += "_P";
                }
                launch_key += configuredScanButton.ToString();

                if (MS4_DLL_Present)
                {
                    hKeypad = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Juniper Systems\\KeypadUser");
                }
                else
                {
                    hKeypad = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Juniper Systems\\Keypad");
                }

                if (null == hKeypad)
                {
                    return;
                }

                // Change the buttons back to what they were originally.
                if (null != restoreButton_P)
                {
                    hKeypad.SetValue(button_key, restoreButton_P, RegistryValueKind.Binary);
                }
                else
                {
                    // No saved original means the value did not exist before the button was
                    // configured, so it is removed.
                    hKeypad.DeleteValue(button_key);
                }

                if (!restoreLaunch_P.Equals(""))
                {
                    hKeypad.SetValue(launch_key, restoreLaunch_P);
                }
                else
                {
                    hKeypad.DeleteValue(launch_key);
                }
            }
            catch{}
            finally
            {
                if (null != hKeypad)
                    hKeypad.Close();

                configuredScanButton = 0;
            }
        }
    }
}
