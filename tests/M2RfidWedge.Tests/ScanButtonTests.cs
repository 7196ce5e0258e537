/*
 * Tests ScanButton against the real current-user registry key for the keypad. The constructor
 * records whether the keys existed, then saves and deletes each button and launch value, so every
 * test starts with none of them. Dispose deletes whatever a test left, writes the saved values
 * back and removes any key the constructor had to create. Button N uses Button_PN and Launch_PN,
 * for N from 1 to 3.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace M2RfidWedge.Tests
{
    // Each test puts the keypad key back as it found it.
    public class ScanButtonTests : IDisposable
    {
        private const string ParentPath = "SOFTWARE\\Juniper Systems";
        private const string KeypadPath = ParentPath + "\\Keypad";
        private static readonly string[] ValueNames = { "Button_P1", "Button_P2", "Button_P3", "Launch_P1", "Launch_P2", "Launch_P3" };

        /// <summary>
        /// Read before the CreateSubKey call below creates both keys; without them, Dispose could
        /// not tell which keys to delete.
        /// </summary>
        private readonly bool parentExisted;
        private readonly bool keypadExisted;
        private readonly Dictionary<string, object> savedValues = new Dictionary<string, object>();

        public ScanButtonTests()
        {
            parentExisted = Exists(ParentPath);
            keypadExisted = Exists(KeypadPath);
            using (RegistryKey keypad = Registry.CurrentUser.CreateSubKey(KeypadPath))
            {
                foreach (string name in ValueNames)
                {
                    // GetValue returns null for a missing value, so null here means there is
                    // nothing to restore later.
                    savedValues[name] = keypad.GetValue(name);
                    if (savedValues[name] != null)
                    {
                        keypad.DeleteValue(name);
                    }
                }
            }
        }

        public void Dispose()
        {
            using (RegistryKey keypad = Registry.CurrentUser.CreateSubKey(KeypadPath))
            {
                foreach (string name in ValueNames)
                {
                    // The false argument stops DeleteValue from throwing when the value is already
                    // gone.
                    keypad.DeleteValue(name, false);
                    if (savedValues[name] != null)
                    {
                        keypad.SetValue(name, savedValues[name]);
                    }
                }
            }
            // Deleting the parent tree also removes Keypad beneath it, so the second branch is
            // needed only when the parent was already there.
            if (!parentExisted)
            {
                Registry.CurrentUser.DeleteSubKeyTree(ParentPath);
            }
            else if (!keypadExisted)
            {
                Registry.CurrentUser.DeleteSubKeyTree(KeypadPath);
            }
        }

        private static bool Exists(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                return key != null;
            }
        }

        private static object Value(string name)
        {
            using (RegistryKey keypad = Registry.CurrentUser.OpenSubKey(KeypadPath))
            {
                // The key exists here because the constructor created it, so only the value can be
                // missing, and then null is returned.
                return keypad.GetValue(name);
            }
        }

        [Fact]
        public void SetScanButton_PointsTheButtonAtTheScanHelper()
        {
            ScanButton scanButton = new ScanButton();

            Assert.True(scanButton.SetScanButton(2));

            Assert.Equal(2, scanButton.GetScanButton());
            Assert.Equal(new byte[] { 4, 0, 0, 0, 0, 0 }, (byte[])Value("Button_P2"));
            Assert.EndsWith("\\M2RfidScanButton.exe", (string)Value("Launch_P2"));
        }

        [Fact]
        public void SetScanButton_FirstRemovesThePreviousButtonsValuesThatDidNotExist()
        {
            ScanButton scanButton = new ScanButton();
            scanButton.SetScanButton(1);

            // Button_P1 and Launch_P1 did not exist before SetScanButton(1), so moving to button 3
            // deletes them rather than writing anything back.
            scanButton.SetScanButton(3);

            Assert.Null(Value("Button_P1"));
            Assert.Null(Value("Launch_P1"));
            Assert.NotNull(Value("Button_P3"));
        }

        [Fact]
        public void RestoreCurrentScanButton_PutsBackTheValuesThatExisted()
        {
            // Written before the ScanButton is made, so these are the earlier values that the
            // restore must bring back exactly.
            using (RegistryKey keypad = Registry.CurrentUser.CreateSubKey(KeypadPath))
            {
                keypad.SetValue("Button_P1", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);
                keypad.SetValue("Launch_P1", "other.exe");
            }
            ScanButton scanButton = new ScanButton();
            scanButton.SetScanButton(1);

            scanButton.RestoreCurrentScanButton();

            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])Value("Button_P1"));
            Assert.Equal("other.exe", Value("Launch_P1"));
            Assert.Equal(0, scanButton.GetScanButton());
        }

        /// <summary>
        /// 0 and 4 lie just outside the accepted range of 1 to 3.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(4)]
        public void SetScanButton_OutsideOneToThree_FailsAndWritesNothing(int buttonNum)
        {
            ScanButton scanButton = new ScanButton();

            Assert.False(scanButton.SetScanButton(buttonNum));

            Assert.Equal(0, scanButton.GetScanButton());
            Assert.All(ValueNames, name => Assert.Null(Value(name)));
        }
    }
}
