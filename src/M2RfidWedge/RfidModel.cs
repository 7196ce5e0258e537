/*
 * Runs an RFID module on an expansion slot as a keyboard wedge. InitializeRfid gets the region and
 * power limit from whichever native info DLL is present, opens the expansion driver, configures
 * the module through the ThingMagic Reader API and starts a scan thread. That thread waits on a
 * named trigger event and enforces a duty-cycle off time. It then reads tags and either types them
 * into the foreground window through SendInput or hands them to the UI through TagText. Reader
 * access from the scan thread, the firmware thread, suspend/resume and the read-plan setters is
 * serialized on RfidLock.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Resources;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Interop;
using System.Linq;
using System.Text;
using System.Media;

using System.Reflection;

using ThingMagic;

using Microsoft.Win32;

using M2RfidWedge.Properties;

namespace M2RfidWedge
{
	/// <summary>
	/// Owns the expansion driver handle and the single Reader instance. The Invalidate events are
	/// raised on whatever thread changes the value, often the scan or firmware-update thread, so
	/// handlers must move work to the UI thread themselves.
	/// </summary>
	class RfidModel
	{
		public event EventHandler InvalidateTagText;
		/// <summary>
		/// Calls subscribers synchronously with an empty EventArgs and does nothing when no handler
		/// is attached; the other three Raise methods follow the same pattern.
		/// </summary>
		protected virtual void RaiseInvalidateTagText()
		{
			if (this.InvalidateTagText != null)
			{
				this.InvalidateTagText(this, new EventArgs());
			}
		}
		public event EventHandler InvalidateFirmwareUpdateText;
		protected virtual void RaiseInvalidateFirmwareUpdateText()
		{
			if (this.InvalidateFirmwareUpdateText != null)
			{
				this.InvalidateFirmwareUpdateText(this, new EventArgs());
			}
		}
		public event EventHandler InvalidateFirmwareVersionText;
		protected virtual void RaiseInvalidateFirmwareVersionText()
		{
			if (this.InvalidateFirmwareVersionText != null)
			{
				this.InvalidateFirmwareVersionText(this, new EventArgs());
			}
		}
		public event EventHandler InvalidateFirmwareUpdateButton;
		/// <summary>
		/// Raised by UpdateFirmware just before its worker thread starts, so the UI can refresh the
		/// update button state.
		/// </summary>
		protected virtual void RaiseInvalidteFirmwareUpdateButton()
		{
			if (this.InvalidateFirmwareUpdateButton != null)
			{
				this.InvalidateFirmwareUpdateButton(this, new EventArgs());
			}
		}
		//---------
		private const uint MODULE_OFF_MIN_TICKS = 5700;
		/// <summary>
		/// GetExpansionID returns this value when it cannot identify the expansion, and
		/// InitializeRfid then fails with the no-device message.
		/// </summary>
		private const uint EXPANSION_ID_INVALID = 0xFFFFFFFF;
		/// <summary>
		/// The expansion type sits in bits 4–7; for example, ID 0x47 masks to 0x40 and is accepted
		/// as BARCODE_MICRORFID, while 0x1C masks to 0x10 and is rejected.
		/// </summary>
		private const uint EXPANSION_ID_TYPE_MASK = 0xF0;
		private const uint EXPANSION_ID_BARCODE_RFID = 0x00;
		private const uint EXPANSION_ID_RFID = 0x20;
		private const uint EXPANSION_ID_BARCODE_MICRORFID = 0x40;
		private const uint EXPANSION_ID_BARCODE_MICRORFID_EU = 0x50;
		private const uint EXPANSION_ID_BARCODE_TRNSCORE = 0xC0;

		private DriverAccess driver;
		private uint expansionID;
		/// <summary>
		/// Null whenever the module is shut down; StartupRfid creates and connects it and
		/// ShutdownRfid destroys it, both under RfidLock.
		/// </summary>
		private Reader RfidReader;
		private Thread scanThread;
		/// <summary>
		/// Created by ScanThread itself, so it stays null until that thread has run; Testscan
		/// dereferences it without a check.
		/// </summary>
		private EventWaitHandle hScanEvent;
		/// <summary>
		/// While true, ScanThread still consumes trigger events but skips the scan, so a trigger
		/// during suspend is dropped rather than queued.
		/// </summary>
		private bool inSuspend = false;
		/// <summary>
		/// Routes scan results to TagText instead of typed keystrokes. It is set by Testscan, or by
		/// ScanThread when this application owns the foreground window, and it is cleared at the
		/// top of each loop pass and after every scan.
		/// </summary>
		private bool bTestScan = false;
		private ThingMagic.Reader.Region configuredRegion;
		/// <summary>
		/// These two dirty flags are set by the power and contention setters, and the scan thread
		/// applies and clears them before its next read. A new setting therefore reaches the module
		/// on the next trigger, not at once.
		/// </summary>
		private bool newPowerLevelNeedsWritten = false;
		private bool newContentionSettingNeedsWritten = false;
		/// <summary>
		/// Environment.TickCount (ms) at the last module power-off. StartupRfid waits until
		/// MODULE_OFF_MIN_TICKS ms have passed since this tick, and the value is kept in the
		/// registry across runs.
		/// </summary>
		private int lastShutdownTick;

		/// <summary>
		/// Filled only during the first StartupRfid call. UpdateFirmwareThread refreshes the three
		/// version fields after a flash.
		/// </summary>
		public string moduleRegion { get; set; }
		public string moduleBoardVersion { get; set; }
		public string moduleHardwareVersion { get; set; }
		public string moduleFirmwareVersion { get; set; }
		public string moduleFirmwareDate { get; set; }
		public string moduleBootloaderVersion { get; set; }
		public string moduleRfidModel { get; set; }
		public string moduleRfidSerial { get; set; }

		/// <summary>
		/// Set from the module's reported model string on every StartupRfid; it selects antenna 2
		/// instead of 1, the Micro firmware image and the Micro target version.
		/// </summary>
		private bool bMicroModule = false;
		public bool microModule
		{
			get { return bMicroModule; }
		}

		/// <summary>
		/// Only ever set to true, and only probed on micro modules or TRNSCORE expansions; when
		/// false, gen2TagTypes is forced to true.
		/// </summary>
		private bool bSupportsATA = false;
		public bool supportsATA
		{
			get { return bSupportsATA; }
		}

		/// <summary>
		/// Target firmware versions compared element by element against the installed hex version
		/// in IsFirmwareUpdateNeeded and formatted for display by newFirmwareVersion.
		/// </summary>
		private readonly uint[] FIRMWARE_VERSION_NANO = { 0x01, 0x0b, 0x01, 0x25 };
		private readonly uint[] FIRMWARE_VERSION_MICRO = { 0x01, 0x0d, 0x02, 0x20 };

		/// <summary>
		/// Scan length is clamped to 0.1–10 s; ScanThread multiplies it by 1000 for the Read
		/// timeout, and calculateOffTime uses it as the on-time.
		/// </summary>
		public double scanTimeSeconds
		{
			get { return M2RfidWedge.Properties.Settings.Default.ScanTimeSeconds; }
			set { M2RfidWedge.Properties.Settings.Default.ScanTimeSeconds = BoundCheck(value, 0.1, 10.0); }
		}
		/// <summary>
		/// Index 0–8 chooses a case in GetPrefixSuffix, where 0 means nothing; for example, setting
		/// 12 stores 8 (the time of day).
		/// </summary>
		public int prefixIndex
		{
			get { return M2RfidWedge.Properties.Settings.Default.PrefixIndex; }
			set { M2RfidWedge.Properties.Settings.Default.PrefixIndex = BoundCheck(value, 0, 8); }
		}
		public int suffix1Index
		{
			get { return M2RfidWedge.Properties.Settings.Default.Suffix1Index; }
			set { M2RfidWedge.Properties.Settings.Default.Suffix1Index = BoundCheck(value, 0, 8); }
		}
		public int suffix2Index
		{
			get { return M2RfidWedge.Properties.Settings.Default.Suffix2Index; }
			set { M2RfidWedge.Properties.Settings.Default.Suffix2Index = BoundCheck(value, 0, 8); }
		}
		/// <summary>
		/// When true, a trigger that arrives during the enforced off time plays the hardware-fail
		/// sound instead of scanning.
		/// </summary>
		public bool beepOffTime
		{
			get { return M2RfidWedge.Properties.Settings.Default.BeepOffTime; }
			set { M2RfidWedge.Properties.Settings.Default.BeepOffTime = value; }
		}
		public bool beepOnGood
		{
			get { return M2RfidWedge.Properties.Settings.Default.BeepOnGood; }
			set { M2RfidWedge.Properties.Settings.Default.BeepOnGood = value; }
		}
		public bool beepOnBad
		{
			get { return M2RfidWedge.Properties.Settings.Default.BeepOnBad; }
			set { M2RfidWedge.Properties.Settings.Default.BeepOnBad = value; }
		}
		/// <summary>
		/// Created in InitializeRfid and restored in DeinitializeRfid.
		/// </summary>
		ScanButton _scanButton;
		/// <summary>
		/// Clamped to 1–3 and forwarded to _scanButton at once, so it may only be set after
		/// InitializeRfid has created _scanButton.
		/// </summary>
		public int scanButton
		{
			get { return M2RfidWedge.Properties.Settings.Default.ScanButton; }
			set
			{
				M2RfidWedge.Properties.Settings.Default.ScanButton = BoundCheck(value, 1, 3);
				_scanButton.SetScanButton(M2RfidWedge.Properties.Settings.Default.ScanButton);

			}
		}
		/// <summary>
		/// When true, the tag line is pasted through the clipboard; otherwise useVirtualKeyCodes
		/// picks between per-key virtual codes and Unicode key events in SendInputAPI.
		/// </summary>
		public bool useCopyPasteMethod
		{
			get { return M2RfidWedge.Properties.Settings.Default.UseCopyPasteBuffer; }
			set { M2RfidWedge.Properties.Settings.Default.UseCopyPasteBuffer = value; }
		}
		public bool useVirtualKeyCodes
		{
			get { return M2RfidWedge.Properties.Settings.Default.UseVirtualKeyCodes; }
			set { M2RfidWedge.Properties.Settings.Default.UseVirtualKeyCodes = value; }
		}

		/// <summary>
		/// Clamps into [minimum, maximum], for example BoundCheck(-2, 0, 3) gives 0 and
		/// BoundCheck(5, 0, 3) gives 3. If minimum exceeds maximum, the result is maximum.
		/// </summary>
		private int BoundCheck(int valueToCheck, int minimum, int maximum)
		{
			if (valueToCheck < minimum) { valueToCheck = minimum; }
			if (valueToCheck > maximum) { valueToCheck = maximum; }

			return valueToCheck;
		}
		private double BoundCheck(double valueToCheck, double minimum, double maximum)
		{
			if (valueToCheck < minimum) { valueToCheck = minimum; }
			if (valueToCheck > maximum) { valueToCheck = maximum; }

			return valueToCheck;
		}
		/// <summary>
		/// Power values are in hundredths of dBm, as calculateOffTime divides them by 100. The
		/// constructor starts all three at 9900, InitializeRfid replaces the 100% duty-cycle limit
		/// from the DLL, and the first StartupRfid narrows min and max to the module's powerMin and
		/// powerMax.
		/// </summary>
		public int minPowerLevelAllowed { get; set; }
		public int maxPowerAt100DutyCycle { get; set; }
		public int maxPowerLevelAllowed { get; set; }

		/// <summary>
		/// Clamped to the current allowed range and only marked dirty here; the module gets the new
		/// value on the next scan. Setting it before StartupRfid has narrowed the range clamps
		/// against the constructor defaults.
		/// </summary>
		public int powerLevel
		{
			get { return M2RfidWedge.Properties.Settings.Default.PowerLevel; }
			set
			{
				M2RfidWedge.Properties.Settings.Default.PowerLevel = BoundCheck(value, minPowerLevelAllowed, maxPowerLevelAllowed);
				newPowerLevelNeedsWritten = true;
			}
		}

		/// <summary>
		/// Without ATA support the getter always reports GEN2 and the setter ignores the value.
		/// Otherwise the setter reprograms the read plan immediately under RfidLock and shows a
		/// message box if that fails.
		/// </summary>
		public bool gen2TagTypes
		{
			get
			{
				if (!bSupportsATA) { return true; }
				return M2RfidWedge.Properties.Settings.Default.gen2TagTypes;
			}
			set
			{
				if (!bSupportsATA) { return; }
				M2RfidWedge.Properties.Settings.Default.gen2TagTypes = value;
				lock (RfidLock)
				{
					if (false == SetupReadPlan_Lock())
					{
						System.Windows.MessageBox.Show("ERROR switching tag protocol");
					}
				}
			}
		}
		/// <summary>
		/// Switching between one tag per trigger and a timed multi-tag read also rebuilds the read
		/// plan at once under RfidLock.
		/// </summary>
		public bool singleScanType
		{
			get { return M2RfidWedge.Properties.Settings.Default.singleScanType; }
			set
			{
				M2RfidWedge.Properties.Settings.Default.singleScanType = value;
				lock (RfidLock)
				{
					if (false == SetupReadPlan_Lock())
					{
						System.Windows.MessageBox.Show("ERROR switching tag protocol");
					}
				}
			}
		}

		/// <summary>
		/// Both contention indexes are clamped to 0–3 and mapped to Gen2 session S0–S3 and target
		/// A, B, AB, BA by SetTagContention on the next scan.
		/// </summary>
		public int TagContentionSessionIndex
		{
			get { return M2RfidWedge.Properties.Settings.Default.TagContentionSessionIndex; }
			set
			{
				M2RfidWedge.Properties.Settings.Default.TagContentionSessionIndex = BoundCheck(value, 0, 3);
				newContentionSettingNeedsWritten = true;
			}
		}
		public int TagContentionTargetIndex
		{
			get { return M2RfidWedge.Properties.Settings.Default.TagContentionTargetIndex; }
			set
			{
				M2RfidWedge.Properties.Settings.Default.TagContentionTargetIndex = BoundCheck(value, 0, 3);
				newContentionSettingNeedsWritten = true;
			}
		}

		////////////////////////////////////////////////
		//
		// Calculations for what the power off time is
		//
		////////////////////////////////////////////////
		private double calculateOffTime(double time, int power)
		{
			// At or below the 100% duty-cycle power no rest is needed. Otherwise both powers are
			// converted from hundredths of dBm to watts and the off time is chosen so that P·time
			// = P0·(time + off). For example, limit 2700 and power 3000 over 1 s give P0 ≈ 0.501 W
			// and P = 1 W, so toffForP ≈ 1.995 and the result is about 0.995 s.
			if (power <= maxPowerAt100DutyCycle)
			{
				return 0.0;
			}

			//Calculate POFF
			double P0dBm = maxPowerAt100DutyCycle / 100.0;
			double PdBm = power / 100.0;

			double P0 = (Math.Pow(10.0, (P0dBm / 10.0)) / 1000.0);
			double P = (Math.Pow(10.0, (PdBm /10.0)) / 1000.0);

			double toffForP = ((P * time) / P0);

			// Guards rounding; with power above the limit P exceeds P0, so this branch only
			// matters for zero time or equal powers.
			if (toffForP <= time)
			{
				return 0.0;
			}

			return (toffForP - time);
		}
		/// <summary>
		/// Off time a full-length scan at the current power would require; ScanThread uses the
		/// measured duration and power of the actual last scan instead.
		/// </summary>
		public double worstCaseOffTime
		{
			get { return calculateOffTime(scanTimeSeconds, powerLevel); }
		}

		///////////////////////////////////////////
		/// Rfid code
		///////////////////////////////////////////

		private object RfidLock = new object();
		/// <summary>
		/// Starts true so ScanThread exits immediately if run before InitializeRfid clears it;
		/// volatile because it is written by the caller of DeinitializeRfid and read by the scan
		/// thread.
		/// </summary>
		private volatile bool timeToQuit = true;
		/// <summary>
		/// Taken from the region DLL; when true, ScanThread turns the cellular radio off for each
		/// scan and back on afterward.
		/// </summary>
		private bool bDisaleCellularWhenScanning = true;

		/// <summary>
		/// The three imports report region code, maximum power at full duty cycle and, for the
		/// first two, whether cellular must be off while scanning. InitializeRfid calls only the
		/// one whose DLL exists in system32.
		/// </summary>
		[DllImport("M2DllInfo.dll", EntryPoint = "GetMesa2RfidRegion", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		public static extern bool GetMesa2RfidRegion(ref uint pdwRegion, ref int pdwMaxPowerLevel, ref bool pDisableCellular);

		[DllImport("M3DllInfo.dll", EntryPoint = "GetRfidRegion", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		public static extern bool M3_GetRfidRegion(ref uint pdwRegion, ref int pdwMaxPowerLevel, ref bool pDisableCellular);

		[DllImport("MS4DllInfo.dll", EntryPoint = "GetRfidRegion", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
		public static extern bool MS4_GetRfidRegion(ref uint pdwRegion, ref int pdwMaxPowerLevel);

		/// <summary>
		/// Power limits get permissive defaults until InitializeRfid reads the real ones, and a
		/// -updatefirmware or /updatefirmware argument in any letter case enables the automatic
		/// firmware update at the end of InitializeRfid.
		/// </summary>
		public RfidModel()
		{
			minPowerLevelAllowed = 0;
			maxPowerAt100DutyCycle = 9900;
			maxPowerLevelAllowed = 9900;

			string[] args = System.Environment.GetCommandLineArgs();
			//first element of args is full path of executable
			if (args.Length >= 2)
			{
				// The executable path is the first element and is also compared, so only an exact
				// switch token matches.
				foreach (string token in args)
				{
					if (token.ToLower().Equals("-updatefirmware") ||
						token.ToLower().Equals("/updatefirmware"))
					{
						autoUpdateFirmware = true;
					}
				}
			}
		}

		/// <summary>
		/// Set only by the constructor; read once at the end of InitializeRfid.
		/// </summary>
		bool autoUpdateFirmware = false;

		string _tagText;
		/// <summary>
		/// The private setter raises InvalidateTagText every time, even when the text is unchanged;
		/// the scan thread is the main writer.
		/// </summary>
		public string TagText
		{
			get { return _tagText; }
			private set
			{
				_tagText = value;
				this.RaiseInvalidateTagText();
			}
		}

		////////////////////////////////////////////////
		//
		// Initialize Object
		//
		////////////////////////////////////////////////

		public bool InitializeRfid(out string errorMessage)
		{
			// Defaults used if a DLL call leaves them untouched; disableCellular starts true so
			// cellular is turned off during scans unless the DLL says otherwise.
			UInt32 dwRegion = 0;
			int dwMaxPowerLevel = 0;
			bool disableCellular = true;

			bool dllMeso3Present = false;
			bool dllMeso4Present = false;
			bool dllMesoPresent = false;

			// The settings Upgrade runs only while UpgradeRequired is set, then the flag is
			// cleared and saved so later starts skip it.
			if (M2RfidWedge.Properties.Settings.Default.UpgradeRequired)
			{
				M2RfidWedge.Properties.Settings.Default.Upgrade();
				M2RfidWedge.Properties.Settings.Default.UpgradeRequired = false;
				M2RfidWedge.Properties.Settings.Default.Save();
			}

			errorMessage = "";

			// Every failure path below returns false with a user-facing message in errorMessage,
			// and the caller is expected to show it.
			dllMesoPresent = System.IO.File.Exists("c:\\Windows\\system32\\M2DllInfo.dll");
			dllMeso3Present = System.IO.File.Exists("c:\\Windows\\system32\\M3DllInfo.dll");
			dllMeso4Present = System.IO.File.Exists("c:\\Windows\\system32\\MS4DllInfo.dll");

			if (false == dllMesoPresent &&
				false == dllMeso3Present &&
				false == dllMeso4Present)
			{
				errorMessage = M2RfidWedge.Properties.Resources.StringOnlyJs;
				return false;
			}

			try
			{
				// Checked in a fixed order: when several DLLs are present, only the first found is
				// queried.
				if (dllMesoPresent)
				{
					if (false == GetMesa2RfidRegion(ref dwRegion, ref dwMaxPowerLevel, ref disableCellular))
					{
						errorMessage = M2RfidWedge.Properties.Resources.StringErrorRfidRegion;
						return false;
					}
				}
				else if (dllMeso3Present)
				{
					if (false == M3_GetRfidRegion(ref dwRegion, ref dwMaxPowerLevel, ref disableCellular))
					{
						errorMessage = M2RfidWedge.Properties.Resources.StringErrorRfidRegion;
						return false;
					}
				}
				else if (dllMeso4Present)
				{
					if (false == MS4_GetRfidRegion(ref dwRegion, ref dwMaxPowerLevel))
					{
						errorMessage = M2RfidWedge.Properties.Resources.StringErrorRfidRegion;
						return false;
					}
					// This DLL has no cellular flag, so scanning never toggles the cellular radio
					// on that platform.
					disableCellular = false;
				}
				else
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorRfidRegion;
					return false;
				}

				// Replaces the 9900 default used by calculateOffTime; the constructor's
				// maxPowerLevelAllowed is left for StartupRfid to narrow.
				maxPowerAt100DutyCycle = dwMaxPowerLevel;
				bDisaleCellularWhenScanning = disableCellular;
			}
			catch (Exception e)
			{
				errorMessage = M2RfidWedge.Properties.Resources.StringErrorCallingDll + ": " + e.Message;
				return false;
			}

			// The DLL's numeric region code is cast straight to the ThingMagic region enum and is
			// later applied only if the module reports no region set.
			configuredRegion = (ThingMagic.Reader.Region)dwRegion;

			// The driver must be open before any power or expansion query, and it stays open until
			// DeinitializeRfid closes it.
			driver = new DriverAccess();
			if (false == driver.OpenDriver())
			{
				errorMessage = M2RfidWedge.Properties.Resources.StringErrorExpansionDriver;
				return false;
			}

			expansionID = driver.GetExpansionID();
			//invalid expansion id indicates a failure, so end with error message
			if (EXPANSION_ID_INVALID == expansionID)
			{
				errorMessage = M2RfidWedge.Properties.Resources.StringErrorNoRfidDevice;
				return false;
			}

			//if the expansion is known to have rfid, then go with it
			//if the expansion type field is 0x00, no expansion slug, that's ok
			//if 0x20 it's a Radiobar than can have anything
			//else some unknown expansion with a slug
			if (EXPANSION_ID_INVALID == expansionID)
			{
				errorMessage = M2RfidWedge.Properties.Resources.StringErrorNoRfidDevice;
				return false;
			}

			// Accepted types: BARCODE_RFID (0x00), RFID, both MICRORFID variants and TRNSCORE. Any
			// other expansion type is rejected.
			if ((EXPANSION_ID_BARCODE_RFID != (expansionID & EXPANSION_ID_TYPE_MASK)) &&
				(EXPANSION_ID_RFID != (expansionID & EXPANSION_ID_TYPE_MASK)) &&
				(EXPANSION_ID_BARCODE_MICRORFID != (expansionID & EXPANSION_ID_TYPE_MASK)) &&
				(EXPANSION_ID_BARCODE_MICRORFID_EU != (expansionID & EXPANSION_ID_TYPE_MASK)) &&
				(EXPANSION_ID_BARCODE_TRNSCORE != (expansionID & EXPANSION_ID_TYPE_MASK)))
			{
				errorMessage = M2RfidWedge.Properties.Resources.StringErrorNoRfidDevice;
				return false;
			}

			// Forcing the module off first gives StartupRfid a known starting state. The power-on
			// that follows has to make a new serial port appear, which port discovery relies on.
			if (false == driver.PowerRfid(false))
			{
				errorMessage = M2RfidWedge.Properties.Resources.StringErrorPoweringOff;
				return false;
			}
			//This is probably redundant, but just to be safe
			System.Threading.Thread.Sleep(10);
    
			// Defaults to exactly the minimum off time ago so the first power-on does not wait. A
			// tick stored by an earlier run replaces it, and because TickCount counts from system
			// start, that stored value stays comparable until the system restarts.
			lastShutdownTick = (int)(Environment.TickCount - MODULE_OFF_MIN_TICKS);

			try
			{
				// A missing key or value leaves the default: a null from GetValue fails the int
				// cast and the empty catch swallows it.
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Juniper Systems\\RFID Connector"))
				{
					if (key != null)
					{
						lastShutdownTick = (int)(key.GetValue("lastShutdownTick"));
					}
				}
			}
			catch (Exception)
			{ }

			// A first-time start also reads power limits, module identity and versions, which
			// later resumes skip.
			if (false == StartupRfid(true, out errorMessage))
			{
				return false;
			}

			// Cleared before the thread starts so its loop runs; the thread creates hScanEvent on
			// its own schedule.
			timeToQuit = false;
			scanThread = new Thread(ScanThread);
			if (scanThread == null)
			{
				errorMessage = M2RfidWedge.Properties.Resources.StringErrorStartingThread;
				return false;
			}

			scanThread.Start();

			// The scan button is configured only after the reader and thread are up, so a failure
			// above leaves the original button untouched.
			_scanButton = new ScanButton();
			_scanButton.SetScanButton(scanButton);

			// Needs moduleFirmwareVersion, which the first-time StartupRfid filled in; the update
			// runs on its own thread.
			if (IsFirmwareUpdateNeeded() && autoUpdateFirmware)
			{
				UpdateFirmware();
			}

			return true;
		}

		/// <summary>
		/// Order matters. Settings are saved, then the scan button is restored. The thread is told
		/// to quit and woken through the event, then joined, so it cannot touch the reader during
		/// shutdown. Only then is the module powered down, its off tick stored and the driver
		/// closed.
		/// </summary>
		public void DeinitializeRfid()
		{
			M2RfidWedge.Properties.Settings.Default.Save();

			if (_scanButton != null)
			{
				_scanButton.RestoreCurrentScanButton();
			}

			timeToQuit = true;
			if (hScanEvent != null)
			{
				hScanEvent.Set();
			}
			if (scanThread != null)
			{
				scanThread.Join();
			}

			ShutdownRfid();

			// Opened for writing but never created, so the off tick persists only if the key
			// already exists.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Juniper Systems\\RFID Connector", true))
			{
				if (key != null)
				{
					key.SetValue("lastShutdownTick", lastShutdownTick);
				}
			}

			if (driver != null)
			{
				driver.CloseDriver();
				driver = null;
			}
		}
		////////////////////////////////////////////////
		//
		// Resume Object functions
		//
		////////////////////////////////////////////////
		public void SuspendRfid()
		{
			// Sets the flag before shutting down, so a trigger arriving in between is ignored
			// rather than scanning a destroyed reader.
			inSuspend = true;
			ShutdownRfid();
		}

		public void ResumeRfid()
		{
			string errorMessage;
			// Errors are shown only when non-empty; inSuspend is cleared even when startup failed,
			// so later triggers reach a null reader and surface through the scan thread's catch.
			if (false == StartupRfid(false, out errorMessage))
			{
				if (false == errorMessage.Equals(""))
				{
					MessageBox.Show(errorMessage);
				}
			}
			inSuspend = false;
		}

		////////////////////////////////////////////////
		//
		// Rfid functions
		//
		////////////////////////////////////////////////

		private bool ShutdownRfid()
		{
			// Returns false when no reader existed or the power-off failed, but still records the
			// shutdown tick, so the next StartupRfid waits the full minimum off time.
			bool retVal = true;

			lock (RfidLock)
			{
				if (null != RfidReader)
				{
					RfidReader.Destroy();
					RfidReader = null;
				}
				else
				{
					retVal = false;
				}

				if (null != driver)
				{
					//shutdown radio
					if (false == driver.PowerRfid(false))
					{
						retVal = false;
					}
				}

				lastShutdownTick = Environment.TickCount;
			}

			return retVal;
		}

		////////////////////////////////////////////////
		//
		// configure radio module's read plan
		//
		////////////////////////////////////////////////
		private bool SetupReadPlan_Lock()
		{
			// Every caller shown calls this inside lock(RfidLock). Micro modules read through
			// antenna port 2, all others through port 1.
			int[] antennaList = { 1 };
			if (bMicroModule) {
				antennaList[0] = 2;
			}

			TagProtocol protocol;
			// Reads the gen2TagTypes getter, so without ATA support this is always GEN2.
			if (gen2TagTypes)
			{
				protocol = TagProtocol.GEN2;
			}
			else
			{
				protocol = TagProtocol.ATA;
			}

			ReadPlan plan;
			//Hack to work around bug in TraNscore 1D scanner where pulling the trigger on a subsquent scan does not
			//reset the engine when doing a StopOnTagCount stop trigger plan. Until TraNscore fixes the bug, we
			//use this hack to work around the issue.
			if ((!singleScanType) || ((TagProtocol.ATA == protocol) && (EXPANSION_ID_BARCODE_TRNSCORE == (expansionID & EXPANSION_ID_TYPE_MASK))))
			{
				plan = new SimpleReadPlan(antennaList, protocol, null, 1000);
			}
			else
			{
				//reading one tag per trigger
				StopOnTagCount sotc = new StopOnTagCount();
				sotc.N = 1;

				plan = new StopTriggerReadPlan(sotc, antennaList, protocol, null, null, 1000);
			}

			try
			{
				RfidReader.ParamSet("/reader/read/plan", plan);
			}
			catch
			{
				return false;
			}
			return true;
		}

		////////////////////////////////////////////////
		//
		// configure radio module's tag contention
		//
		////////////////////////////////////////////////
		private bool SetTagContention()
		{
			// Index 0 and any out-of-range value fall to the default branches (S0 and target A).
			// Any ParamSet failure returns false, and the session may already be written when the
			// target write fails.
			try
			{
				ThingMagic.Gen2.Session session;
				switch (TagContentionSessionIndex)
				{
					default:
						{
							session = ThingMagic.Gen2.Session.S0;
							break;
						}
					case 1:
						{
							session = ThingMagic.Gen2.Session.S1;
							break;
						}
					case 2:
						{
							session = ThingMagic.Gen2.Session.S2;
							break;
						}
					case 3:
						{
							session = ThingMagic.Gen2.Session.S3;
							break;
						}
				}

				RfidReader.ParamSet("/reader/gen2/session", session);

				ThingMagic.Gen2.Target target;
				switch (TagContentionTargetIndex)
				{
					default:
						{
							target = ThingMagic.Gen2.Target.A;
							break;
						}
					case 1:
						{
							target = ThingMagic.Gen2.Target.B;
							break;
						}
					case 2:
						{
							target = ThingMagic.Gen2.Target.AB;
							break;
						}
					case 3:
						{
							target = ThingMagic.Gen2.Target.BA;
							break;
						}
				}

				RfidReader.ParamSet("/reader/gen2/target", target);
			}
			catch
			{
				return false;
			}
			return true;
		}

		////////////////////////////////////////////////
		//
		// Powerup the RFID module and initialize it
		//
		////////////////////////////////////////////////
		bool StartupRfid(bool firstTimeOnly, out string errorMessage)
		{
			// Held for the whole startup so the scan thread and firmware thread never see a
			// half-configured reader.
			lock (RfidLock)
			{
				errorMessage = "";
				//Wait until we can turn on
				//MODULE_OFF_MIN_TICKS
				int tick = Environment.TickCount;
				// Cast to uint so a negative delta, such as a stored tick from before a system
				// restart, becomes huge and skips the wait. For example, a shutdown 2000 ms ago
				// gives delta 2000 and a sleep of 3700 ms.
				int delta = (tick - lastShutdownTick);
				if ((uint)delta < MODULE_OFF_MIN_TICKS)
				{
					Thread.Sleep((int)(MODULE_OFF_MIN_TICKS - delta));
				}

				errorMessage = "";
				string port = "";
				// The module shows up as a new serial port after power-on, so the port list is
				// snapshotted first and compared afterward.
				string[] arrayBefore = System.IO.Ports.SerialPort.GetPortNames();

				if (false == driver.PowerRfid(true))
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorPoweringOn;
					return false;
				}

				string[] arrayAfter = null;

				int timeTried = 0;
				// Polls every 100 ms for up to 15 s and stops at the first pass with more ports
				// than before.
				while (timeTried < 15000)
				{
					Thread.Sleep(100);
					timeTried += 100;

					arrayAfter = System.IO.Ports.SerialPort.GetPortNames();
					if (arrayAfter.Length > arrayBefore.Length)
					{
						break;
					}
				}
				if ((null == arrayAfter) || (arrayAfter.Length <= arrayBefore.Length))
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorNoPort;
					return false;
				}

				port = "";
				foreach (string portAfter in arrayAfter)
				{
					if (false == arrayBefore.Contains(portAfter))
					{
						port = "tmr:///" + portAfter;
						break;
					}
				}
				if (port.Equals(""))
				{
					//Try the registry lookup
					try
					{
						// Fallback when the port count rose but no new name was found. It takes
						// the PortName of the first device instance under this USB key that has a
						// Device Parameters subkey, and any registry error leaves port empty.
						RegistryKey parentKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB\\VID_2008&PID_1004");
						if (parentKey != null)
						{
							foreach (string subkey in parentKey.GetSubKeyNames())
							{
								RegistryKey deviceParameters = parentKey.OpenSubKey(subkey);
								if (deviceParameters != null)
								{
									RegistryKey childKey = deviceParameters.OpenSubKey("Device Parameters");
									deviceParameters.Close();
									if (childKey != null)
									{
										port = "tmr:///" + (string)(childKey.GetValue("PortName"));
										childKey.Close();
										break;
									}
								}
							}
							parentKey.Close();
						}
					}
					catch
					{
						port = "";
					}
				}
				if (port.Equals(""))
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorNoPort;
					return false;
				}

				try
				{
					// FULL power mode is requested before Connect so the module is fully awake for
					// configuration; the end of this method drops it back to MINSAVE.
					RfidReader = Reader.Create(port);
					RfidReader.ParamSet("/reader/powerMode", Reader.PowerMode.FULL);
				}
				catch (Exception e)
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorPoweringUp + "  " + e.Message;
					return false;
				}

				try
				{
					RfidReader.Connect();
				}
				catch (Exception e)
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorConnectingToRfid + "  " + e.Message;
					return false;
				}

				try
				{
					bMicroModule = false;
					// The model string decides bMicroModule on every start; failing to read it
					// aborts startup.
					string tempModel = RfidReader.ParamGet("/reader/version/model").ToString();
					moduleRfidModel = tempModel;
					if (tempModel.Equals("M6e Micro") || tempModel.Equals("M6e Micro USBPro")) { bMicroModule = true; }
				}
				catch
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorInternalError;
					return false;
				}

				try
				{
					moduleRfidSerial = RfidReader.ParamGet("/reader/version/serial").ToString();
				}
				catch
				{
					moduleRfidSerial = "";
				}
				

				// ATA support is probed only on micro modules or TRNSCORE expansions; any other
				// hardware keeps bSupportsATA false.
				if (bMicroModule || (EXPANSION_ID_BARCODE_TRNSCORE == (expansionID & EXPANSION_ID_TYPE_MASK)))
				{
					foreach (TagProtocol prot in (TagProtocol[])RfidReader.ParamGet("/reader/version/supportedProtocols"))
					{
						if (TagProtocol.ATA == prot)
						{
							bSupportsATA = true;
							break;
						}
					}
				}

				if (null == RfidReader)
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorConnectingToRfid;
					return false;
				}

				if (firstTimeOnly)
				{
					try
					{
						// The allowed maximum can only shrink to the module's limit, never grow.
						// The stored powerLevel is then pulled back into range through its own
						// setter, which clamps again and marks it dirty.
						int readerMaxPowerLevel = Convert.ToInt32(RfidReader.ParamGet("/reader/radio/powerMax"));
						if (maxPowerLevelAllowed > readerMaxPowerLevel)
						{
							maxPowerLevelAllowed = readerMaxPowerLevel;
						}

						minPowerLevelAllowed = Convert.ToInt32(RfidReader.ParamGet("/reader/radio/powerMin"));

						if (powerLevel < minPowerLevelAllowed)
						{
							powerLevel = minPowerLevelAllowed;
						}
						if (powerLevel > maxPowerLevelAllowed)
						{
							powerLevel = maxPowerAt100DutyCycle;
						}
					}
					catch
					{
						errorMessage = M2RfidWedge.Properties.Resources.StringErrorInternalError;
						return false;
					}
				}

				try
				{
					// The region is written only when the module has none set. The configured
					// region must appear in the module's supported list, and both the null list
					// and the missing region throw into the region error.
					if ((ThingMagic.Reader.Region)(RfidReader.ParamGet("/reader/region/id")) ==
						ThingMagic.Reader.Region.UNSPEC)
					{
						ThingMagic.Reader.Region[] supportedRegions =
							(ThingMagic.Reader.Region[])(RfidReader.ParamGet("/reader/region/supportedRegions"));

						if (null == supportedRegions)
						{
							throw new Exception();
						}

						if (supportedRegions.Contains(configuredRegion))
						{
							RfidReader.ParamSet("/reader/region/id", configuredRegion);
						}
						else
						{
							throw new Exception();
						}
					}
				}
				catch
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorSettingRegion;
					return false;
				}

				if (firstTimeOnly)
				{
					switch (configuredRegion)
					{
						case ThingMagic.Reader.Region.NA:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionNA;
							break;
						case ThingMagic.Reader.Region.NA2:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionNA2;
							break;
						case ThingMagic.Reader.Region.NA3:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionNA3;
							break;
						case ThingMagic.Reader.Region.EU3:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionEU3;
							break;
						case ThingMagic.Reader.Region.KR2:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionKR2;
							break;
						case ThingMagic.Reader.Region.PRC:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionPRC;
							break;
						case ThingMagic.Reader.Region.IN:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionIN;
							break;
						case ThingMagic.Reader.Region.JP:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionJP;
							break;
						case ThingMagic.Reader.Region.AU:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionAU;
							break;
						case ThingMagic.Reader.Region.NZ:
							moduleRegion = M2RfidWedge.Properties.Resources.StringRegionNZ;
							break;
						default:
							moduleRegion = configuredRegion.ToString();
							break;
					}

					// Bits 2–3 of the expansion ID give the board version, for example ID 0x2C
					// gives (0x2C & 0x0C) >> 2 = 3.
					moduleBoardVersion = ((expansionID & 0x000c) >> 2).ToString();
					moduleHardwareVersion = (string)(RfidReader.ParamGet("/reader/version/hardware"));

					// The software version string is split on '-' into version, date and
					// bootloader, in that order, and IsFirmwareUpdateNeeded later parses the
					// version part.
					string[] versions = ((string)(RfidReader.ParamGet("/reader/version/software"))).Split('-');

					moduleFirmwareVersion = versions[0];
					moduleFirmwareDate = versions[1];
					moduleBootloaderVersion = versions[2];
				}
				try
				{
					// Read and write power are both set to the stored level on every start,
					// including resumes, so a pending dirty flag only repeats the same write.
					RfidReader.ParamSet("/reader/radio/readPower", powerLevel);
					RfidReader.ParamSet("/reader/radio/writePower", powerLevel);
				}
				catch
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorSettingPowerLevel;
					return false;
				}

				if (false == SetupReadPlan_Lock())
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorSettingReadPlan;
					return false;
				}

				// Contention settings apply only to Gen2, so ATA mode skips them.
				if ((gen2TagTypes) && (false == SetTagContention()))
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorSettingTagContention;
					return false;
				}

				//shutdown radio
				try
				{
					// Leaves the module in its low-power mode between scans; ScanThread switches
					// to FULL around each read.
					RfidReader.ParamSet("/reader/powerMode", Reader.PowerMode.MINSAVE);
				}
				catch
				{
					errorMessage = M2RfidWedge.Properties.Resources.StringErrorPoweringDown;
					return false;
				}

				return true;
			}
		}

		////////////////////////////////////////////////
		//
		// Firmware updating
		//
		////////////////////////////////////////////////
		public string newFirmwareVersion
		{
			// Formats the target version as four two-digit uppercase hex fields joined by dots,
			// matching how IsFirmwareUpdateNeeded parses the installed version.
			get
			{
				//currently just one version of each at a time
				if (bMicroModule)
				{
					return FIRMWARE_VERSION_MICRO[0].ToString("X2") + "." +
						FIRMWARE_VERSION_MICRO[1].ToString("X2") + "." +
						FIRMWARE_VERSION_MICRO[2].ToString("X2") + "." +
						FIRMWARE_VERSION_MICRO[3].ToString("X2");
				}
				else
				{
					return FIRMWARE_VERSION_NANO[0].ToString("X2") + "." +
						FIRMWARE_VERSION_NANO[1].ToString("X2") + "." +
						FIRMWARE_VERSION_NANO[2].ToString("X2") + "." +
						FIRMWARE_VERSION_NANO[3].ToString("X2");
				}
			}
		}

		public bool IsFirmwareUpdateNeeded()
		{
			//compare version number a piece at a time to see if our's is later than the installed version

			try
			{
				// The installed version is parsed as four dot-separated hex fields and compared
				// from the most significant. For example, installed 01.0B.01.20 against target
				// 01.0B.01.25 is equal in three fields, and 0x25 > 0x20 returns true. A null
				// version, fewer than four fields or bad hex throws and also returns true.
				uint[] installedNumbers = new uint[4];

				string[] installedTokens = moduleFirmwareVersion.Split(new char[] { '.' });
				for (int i = 0; i < 4; ++i)
				{
					installedNumbers[i] = Convert.ToUInt32(installedTokens[i], 16);
				}

				uint[] numbersToTest;
				if (bMicroModule)
				{
					numbersToTest = FIRMWARE_VERSION_MICRO;
				}
				else
				{
					numbersToTest = FIRMWARE_VERSION_NANO;
				}
				for (int i = 0; i < 4; ++i)
				{
					if (numbersToTest[i] > installedNumbers[i])
					{
						return true;
					}
					else if (numbersToTest[i] < installedNumbers[i])
					{
						return false;
					}
				}

				return false;
			}
			catch (Exception) { return true; }
		}

		string _updateFirmwareText;
		public string UpdateFirmwareText
		{
			get { return _updateFirmwareText; }
			set
			{
				_updateFirmwareText = value;
				this.RaiseInvalidateFirmwareUpdateText();
			}
		}

		public void UpdateFirmware()
		{
			// Runs the flash on a separate thread so the caller is not blocked; the button event
			// fires before the thread starts.
			System.Threading.Thread updateThread = new System.Threading.Thread(UpdateFirmwareThread);
			if (updateThread == null)
			{
				UpdateFirmwareText = M2RfidWedge.Properties.Resources.StringErrorInternalError;
				return;
			}

			RaiseInvalidteFirmwareUpdateButton();
			updateThread.Start();
		}

		public void UpdateFirmwareThread()
		{
			// Holds RfidLock for the whole flash and restart. SuspendRfid and ResumeRfid take the
			// same lock again, which works because C# locks are reentrant on the same thread.
			lock (RfidLock)
			{
				UpdateFirmwareText = M2RfidWedge.Properties.Resources.StringFirmwareUpdateInProgress;

				string filename;
				if (bMicroModule)
				{
					filename = "Micro.sim";
				}
				else
				{
					filename = "Nano.sim";
				}

				try
				{
					// The image is an embedded resource chosen by module type. A missing resource
					// or a load error ends here with the error text and leaves the reader as it
					// is.
					using (Stream firmware = Assembly.GetExecutingAssembly().GetManifestResourceStream("M2RfidWedge.Firmware." + filename))
					{
						RfidReader.FirmwareLoad(firmware);
					}
				}
				catch (Exception e)
				{
					UpdateFirmwareText = M2RfidWedge.Properties.Resources.StringErrorInternalError + " " + e.Message;
					return;
				}

				string[] versions = ((string)(RfidReader.ParamGet("/reader/version/software"))).Split('-');

				moduleFirmwareVersion = versions[0];
				moduleFirmwareDate = versions[1];
				moduleBootloaderVersion = versions[2];

				// Still older than the target after the flash means the load did not take, so only
				// the error text is shown; otherwise the module is power-cycled through suspend
				// and resume before reporting success.
				if (IsFirmwareUpdateNeeded())
				{
					UpdateFirmwareText = M2RfidWedge.Properties.Resources.StringErrorInternalError;
				}
				else
				{
					SuspendRfid();
					ResumeRfid();
					UpdateFirmwareText = M2RfidWedge.Properties.Resources.StringFirmwareUpdateComplete;
					RaiseInvalidateFirmwareVersionText();
				}
			}
		}

		////////////////////////////////////////////////
		//
		// test scan feature
		//
		////////////////////////////////////////////////
		public void Testscan()
		{
			// Marks the next scan as a test so results go to TagText, then signals the same event
			// a hardware trigger uses.
			bTestScan = true;
			hScanEvent.Set();
		}

		////////////////////////////////////////////////
		//
		// Actual scan
		//
		////////////////////////////////////////////////
		public void ScanThread()
		{
			DateTime lastScanStart;
			DateTime lastScanEnd;
			DateTime nextScanStart;
			int lastScanPowerLevel;

			//default to 1 hour ago so off times won't be calculated on the first scan
			lastScanStart = DateTime.Now.AddHours(-1);
			// Backdating both times makes the first computed off time end about an hour in the
			// past, so the first trigger scans at once unless the required rest exceeds an hour.
			lastScanEnd = DateTime.Now.AddHours(-1).AddSeconds(scanTimeSeconds);

			nextScanStart = DateTime.Now;
			lastScanPowerLevel = powerLevel;

			string eventName = "Event_Mesa2_Trigger_RFID_Scan";
			// A named manual-reset event, so another process can trigger a scan by opening and
			// setting it by name.
			hScanEvent = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
			if (hScanEvent == null)
			{
				//something's hozed
				return;
			}

			while (false == timeToQuit)
			{
				//wait for the trigger
				bTestScan = false;
				// Resetting before the quit check and wait means a trigger that arrived during the
				// previous scan is discarded, not run as a second scan.
				hScanEvent.Reset();
				if (true == timeToQuit)
				{
					break;
				}
				hScanEvent.WaitOne();
				// DeinitializeRfid sets the event only to wake this wait, so quitting is checked
				// again before any scan work.
				if (true == timeToQuit)
				{
					break;
				}

				if (false == inSuspend)
				{
					//if it's been long enough since the last scan
					double offTime = calculateOffTime((lastScanEnd - lastScanStart).TotalSeconds, lastScanPowerLevel);
					// The rest is based on the last scan's measured duration and power, not the
					// current settings. For example, a 1 s scan that needed 0.995 s off blocks
					// triggers until 1.995 s after that scan started.
					nextScanStart = lastScanEnd.AddSeconds(offTime);
					if (DateTime.Now < nextScanStart)
					{
						if (beepOffTime)
						{
							SoundPlayer player = new SoundPlayer("c:\\Windows\\Media\\Windows Hardware Fail.wav");
							player.Play();
						}
						if (true == bTestScan)
						{
							TagText = "<" + M2RfidWedge.Properties.Resources.StringCantScanDuringOffTime + ">";
						}
					}
					else //OK to do the scan now
					{
						// When this application itself is in front, results are shown in TagText
						// rather than typed into its own window.
						if (ApplicationIsActivated())
						{
							bTestScan = true;
						}
						lock (RfidLock)
						{
							//turn off the cellular radio while scanning
							if (bDisaleCellularWhenScanning)
							{
								// A failure to disable cellular returns from the thread, leaving
								// the lock through the lock statement, and no later triggers are
								// served.
								if (false == driver.SetCellRf(false))
								{
									MessageBox.Show(M2RfidWedge.Properties.Resources.StringErrorDisablingCellular);
									return;
								}
							}

							//power up
							try
							{
								RfidReader.ParamSet("/reader/powerMode", Reader.PowerMode.FULL);
							}
							catch
							{
								MessageBox.Show(M2RfidWedge.Properties.Resources.StringErrorPoweringUp);
							}

							//reset the power level if need be
							try
							{
								// Applies settings changed since the last scan while the module is
								// at full power, then clears the dirty flags.
								if (newPowerLevelNeedsWritten)
								{
									RfidReader.ParamSet("/reader/radio/readPower", powerLevel);
									RfidReader.ParamSet("/reader/radio/writePower", powerLevel);
									newPowerLevelNeedsWritten = false;
								}

								if (newContentionSettingNeedsWritten)
								{
									if (false == SetTagContention())
									{
										MessageBox.Show(M2RfidWedge.Properties.Resources.StringErrorSettingTagContention);
									}
									newContentionSettingNeedsWritten = false;
								}

								// Start time and power are captured right before the read so the
								// next off-time calculation matches what the module actually did.
								lastScanStart = DateTime.Now;
								lastScanPowerLevel = powerLevel;

								TagReadData[] tags;
								int scantime = (int)(scanTimeSeconds * 1000);
								try
								{
									// A ReaderException gets one retry with the same timeout; a
									// second failure falls through to the catch below, which shows
									// it.
									tags = RfidReader.Read(scantime);
								}
								catch (ReaderException)
								{
									tags = RfidReader.Read(scantime);
								}
								lastScanEnd = DateTime.Now;

								if (tags.Count() > 0)
								{
									// A prefix or suffix that cannot go through the clipboard or
									// Unicode path, meaning NUL, LF, CR or tab, is sent separately
									// as virtual keys around the tag text.
									bool canUseCopyPasteOrUnicodeWithPrefix = false;
									bool canUseCopyPasteOrUnicodeWithSuffix1 = false;
									bool canUseCopyPasteOrUnicodeWithSuffix2 = false;
									string thisLine;
									string prefix = "";
									string suffix1 = "";
									string suffix2 = "";
									//Get the prefix/suffix combos
									prefix = GetPrefixSuffix(bTestScan, prefixIndex, true, out canUseCopyPasteOrUnicodeWithPrefix);
									suffix1 = GetPrefixSuffix(bTestScan, suffix1Index, false, out canUseCopyPasteOrUnicodeWithSuffix1);
									suffix2 = GetPrefixSuffix(bTestScan, suffix2Index, false, out canUseCopyPasteOrUnicodeWithSuffix2);

									if (beepOnGood)
									{
										SystemSounds.Beep.Play();
									}

									// Test output concatenates prefix, EPC and suffixes as text,
									// and GetPrefixSuffix already replaced NUL and tab with
									// readable labels.
									if (true == bTestScan)
									{
										TagText = "";
										foreach (TagReadData tag in tags)
										{
											// ATA tags with decoding turned on show the decoded
											// railcar report instead of the raw EPC line.
											if (!gen2TagTypes && M2RfidWedge.Properties.Settings.Default.DecodeRailcarData)
											{
												TagText = GetDecodedRailcarData(tag.Tag.EpcString, tag.Tag.EpcBytes);
											}
											else
											{
												thisLine = prefix;
												thisLine += tag.Tag.EpcString;
												thisLine += suffix1;
												thisLine += suffix2;
												TagText += thisLine;
											}

											if (singleScanType)
											{
												break;
											}
										}
									}
									else
									{
										// These flags are never reset inside the loop, but prefix
										// and suffixes are the same for every tag, so each tag
										// takes the same path.
										bool prefixNeeded = false;
										bool suffix1Needed = false;
										bool suffix2Needed = false;

										foreach (TagReadData tag in tags)
										{
											//Setup for this tag
											if ((!canUseCopyPasteOrUnicodeWithPrefix) && (prefix != ""))
											{
												prefixNeeded = true;
											}
											if ((!canUseCopyPasteOrUnicodeWithSuffix1) && (suffix1 != ""))
											{
												suffix1Needed = true;
												canUseCopyPasteOrUnicodeWithSuffix2 = false; //suffix2 must be empty if suffix1Needed
											}
											if ((!canUseCopyPasteOrUnicodeWithSuffix2) && (suffix2 != ""))
											{
												suffix2Needed = true;
											}

											//do the prefix
											if (prefixNeeded)
											{
												// Sent before the tag line as real keys, since the
												// chosen text path cannot carry control characters.
												SendInputAPI(prefix, false, true);
												thisLine = "";
											}
											else
											{
												thisLine = prefix;
											}

											//do the tag
											thisLine += tag.Tag.EpcString;

											if (!suffix1Needed)
											{
												thisLine += suffix1;
											}
											if (!suffix2Needed)
											{
												thisLine += suffix2;
											}

											// Prefix and suffixes that were not split off are
											// embedded in this one call, so they share the tag's
											// typing method.
											SendInputAPI(thisLine, useCopyPasteMethod, useVirtualKeyCodes);

											if (suffix1Needed)
											{
												SendInputAPI(suffix1, false, true);
											}
											if (suffix2Needed)
											{
												SendInputAPI(suffix2, false, true);
											}

											// In single-scan mode only the first returned tag is
											// output, matching the one-tag stop trigger.
											if (singleScanType)
											{
												break;
											}
										}
									}
								}
								else
								{
									if (beepOnBad)
									{
										SystemSounds.Hand.Play();
									}
									if (true == bTestScan)
									{
										TagText = "<" + M2RfidWedge.Properties.Resources.StringNoTagRead + ">";
									}
								}
							}
							catch (ReaderException re)
							{
								MessageBox.Show(M2RfidWedge.Properties.Resources.StringErrorInternalError + ": " + re.Message);
							}
							catch (Exception ex)
							{
								MessageBox.Show(M2RfidWedge.Properties.Resources.StringErrorInternalError + ": " + ex.Message);
							}

							//Power down
							try
							{
								// The module is returned to low power and cellular restored even
								// after a read error, since the catches above do not leave the
								// lock.
								RfidReader.ParamSet("/reader/powerMode", Reader.PowerMode.MINSAVE);
							}
							catch
							{
								MessageBox.Show(M2RfidWedge.Properties.Resources.StringErrorPoweringDown);
							}

							if (bDisaleCellularWhenScanning)
							{
								if (false == driver.SetCellRf(true))
								{
									MessageBox.Show(M2RfidWedge.Properties.Resources.StringErrorEnablingCellular);
								}
							}
						}

						// A test scan lasts for one trigger only.
						bTestScan = false;
					}
				}
			}
		}

		/// <summary>
		/// Maps index 1–8 to NUL, LF, CR, '#', '$', tab, date or time; 0 or anything else gives "".
		/// canUseCopyPasteOrUnicode is false only for the control characters. Date and time get a
		/// separating space on the side that meets the tag, so prefix 7 gives "date " and suffix 7
		/// gives " date".
		/// </summary>
		private string GetPrefixSuffix(bool bTestScan, int index, bool bPrefix, out bool canUseCopyPasteOrUnicode)
		{
			canUseCopyPasteOrUnicode = true; //assume able to use this as much as possible to keep the overall POST size down
			switch (index)
			{
				default:
					return "";

				case 1:
					canUseCopyPasteOrUnicode = false;
					// Test output shows NUL and tab as bracketed labels because they would be
					// invisible in TagText; LF and CR are returned as is.
					if (bTestScan)
					{
						return "<" + M2RfidWedge.Properties.Resources.StringComboNull + ">";
					}
					return "\0";

				case 2:
					canUseCopyPasteOrUnicode = false;
					return "\n";

				case 3:
					canUseCopyPasteOrUnicode = false;
					return "\r";

				case 4:
					return "#";

				case 5:
					return "$";

				case 6:
					canUseCopyPasteOrUnicode = false;
					if (bTestScan)
					{
						return "<" + M2RfidWedge.Properties.Resources.StringComboTab + ">";
					}
					return "\t";

				case 7:
					if (true == bPrefix)
					{
						return DateTime.Now.ToShortDateString() + " ";
					}
					return " " + DateTime.Now.ToShortDateString();

				case 8:
					if (true == bPrefix)
					{
						return DateTime.Now.ToShortTimeString() + " ";
					}
					return " " + DateTime.Now.ToShortTimeString();
			}
		}

		/// <summary>
		/// Decodes the EPC bytes bit by bit by group code and returns a multi-line report. Any
		/// short byte array or out-of-range byte conversion throws and returns the fixed
		/// incompatible-format text instead.
		/// </summary>
		private string GetDecodedRailcarData(string tagId, byte[] tagBytes)
		{
			StringBuilder output = new StringBuilder();
			byte groupCode = 0;
			string groupCodeString = "";
			byte tagType = 0;
			char equipMarkChar1 = ' ';
			char equipMarkChar2 = ' ';
			char equipMarkChar3 = ' ';
			char equipMarkChar4 = ' ';
			int carNumber = 0;
			byte side = 0;
			int lengthDecimeter = 0;
			int lengthFeet = 0;
			byte numberOfAxles = 0;
			byte bearingType = 0;
			byte CheckDigit = 0;
			int Length_cm = 0;
			int Height_cm = 0;
			int Width_cm = 0;
			int ContainerType = 0;
			int MaxGrossWeight = 0;
			int TareWeight = 0;
			byte ChassisTypeDetail = 0;
			byte ChassisTareWeight = 0;
			byte ChassisTareHeight = 0;
			byte TandemWidthCode = 0;
			byte ForwardExtensions = 0;
			byte Kingpin = 0;
			byte AxelSpacing = 0;
			byte RunningGearLocation = 0;
			byte NumberOfLengths = 0;
			int LengthFromRefPointMin_cm = 0;
			int LengthFromRefPointMax_cm = 0;
			string sValue = "";
			int TrailerLength = 0;
			byte TrailerWidth = 0;
			byte TandemWidth = 0;
			byte TraileTypeDetail = 0;
			int TrailerForwardExtension = 0;
			byte TrailerTareWeight = 0;
			int TrailerHeight = 0;
			int EOT_number = 0;
			byte EOT_type = 0;

			try
			{
				//Get Group Code
				int temp = (tagBytes[0] >> 3);
				// The group code is the top five bits of the first byte, for example 0x2A >> 3 = 5
				// (Locomotive).
				groupCode = Convert.ToByte(temp);
				switch (groupCode)
				{
					case 5:
						groupCodeString = "Locomotive";
						break;
					case 6:
						groupCodeString = "End-Of-Train-Device";
						break;
					case 10:
						groupCodeString = "Intermodal Container";
						break;
					case 16:
					case 19:
						groupCodeString = "Railcar";
						break;
					case 21:
						groupCodeString = "Trailers";
						break;
					case 27:
						groupCodeString = "Chassis";
						break;
					default:
						groupCodeString = "Unknown";
						break;

				}
				// Bits 1–2 of the first byte plus one give tag type 1–4.
				temp = ((tagBytes[0] & 6) >> 1);
				tagType = Convert.ToByte(temp + 1);

				// Nineteen bits build the equipment mark: bit 0 of byte 0, all of bytes 1 and 2,
				// then the top two bits of byte 3.
				long scratchBits = (tagBytes[0] & 1) << 18;
				scratchBits += tagBytes[1] << 10;
				scratchBits += tagBytes[2] << 2;
				scratchBits += (tagBytes[3] & 0xc0) >> 6;

				char[] alphaChars = { ' ', 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H',
										'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q',
										'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z'};


				// The mark is read as four base-27 digits. The first digit indexes alphaChars at
				// digit+1, the others at the digit itself. For example, 19683·1 + 729·2 + 27·3 + 4
				// gives 'B', 'B', 'C', 'D'.
				temp = Convert.ToInt32(scratchBits / 19683); // leftmost number, 19683 = 27^3
				int rawValue = temp;
				temp = temp + 1;
				if ((rawValue < 27) && (rawValue > -1))
				{
					equipMarkChar1 = alphaChars[temp];
				}
				else
				{
					equipMarkChar1 = ' ';
				}


				temp = Convert.ToInt32((scratchBits - (rawValue * 19683)) / 729); // second number, 729 = 27^2
				int rawValue2 = temp;
				if ((temp < 27) && (temp > -1))
				{
					equipMarkChar2 = alphaChars[temp];
				}
				else if ((temp < 256) && (temp > -1))
				{
					equipMarkChar2 = Convert.ToChar(temp);
				}
				else
				{
					equipMarkChar2 = ' ';
				}


				temp = Convert.ToInt32((scratchBits - ((rawValue * 19683) + (rawValue2 * 729))) / 27); // third number, 27 = 27^1
				int rawValue3 = temp;
				if ((temp < 27) && (temp > -1))
				{
					equipMarkChar3 = alphaChars[temp];
				}
				else if ((temp < 256) && (temp > -1))
				{
					equipMarkChar3 = Convert.ToChar(temp);
				}
				else
				{
					equipMarkChar3 = ' ';
				}

				temp = Convert.ToInt32(scratchBits - ((rawValue * 19683) + (rawValue2 * 729) + (rawValue3 * 27))); // fourth number, 1 = 27^0
				if ((temp < 27) && (temp > -1))
				{
					equipMarkChar4 = alphaChars[temp];
				}
				else if ((temp < 256) && (temp > -1))
				{
					equipMarkChar4 = Convert.ToChar(temp);
				}
				else
				{
					equipMarkChar4 = ' ';
				}

				// The car number is 20 bits: the low six of byte 3, all of byte 4 and the top six
				// of byte 5.
				carNumber = (tagBytes[3] & 0x3F) << 14;
				carNumber += (tagBytes[4] << 6);
				carNumber += (tagBytes[5] & 0xFC) >> 2;

				switch (groupCode)
				{
					case 5: //locomotive
						// Locomotives take side from bit 1 of byte 5 and a 9-bit length from bit 0
						// of byte 5 plus byte 6.
						side = Convert.ToByte((tagBytes[5] & 2) >> 1);

						lengthDecimeter = (tagBytes[5] & 1) << 8;
						lengthDecimeter += tagBytes[6];
						// Decimeters to feet, rounded to the nearest whole foot, for example 150
						// dm gives 49 ft.
						lengthFeet = Convert.ToInt32(lengthDecimeter * 0.328084);

						//axle requires to do some reading from the following bytes tagBytes[7] and tagBytes[8]
						numberOfAxles = Convert.ToByte((tagBytes[7] & 0xf0) >> 3);

						numberOfAxles = (byte)(numberOfAxles + ((tagBytes[8] & 0x80) >> 7));

						bearingType = Convert.ToByte((tagBytes[8] & 0x70) >> 4);
						break;

					case 6:
						// End-of-train devices reuse the car number field as the device number and
						// take a 2-bit type from byte 5.
						EOT_number = carNumber;
						EOT_type = Convert.ToByte((tagBytes[5] & 3));
						side = Convert.ToByte((tagBytes[6] & 0x80) >> 7);
						break;

					case 10: //ISO 6374
						// Container fields are packed across bytes 5–12; width and maximum gross
						// weight carry fixed offsets of 200 and 45, and the container type is
						// shifted up by one.
						CheckDigit = Convert.ToByte((tagBytes[5] & 0x03) << 2);
						CheckDigit += Convert.ToByte((tagBytes[6] & 0xC0) >> 6);

						Length_cm = (tagBytes[6] & 0x3F) << 5;
						Length_cm += (tagBytes[7] & 0xF0) >> 3;
						Length_cm += (tagBytes[8] & 0x80) >> 7;

						Height_cm = (tagBytes[8] & 0x7F) << 2;
						Height_cm += (tagBytes[9] & 0xC0) >> 6;

						Width_cm = (tagBytes[9] & 0x3F) << 1;
						Width_cm += (tagBytes[10] & 0x80) >> 7;
						Width_cm += 200;

						ContainerType = tagBytes[10] & 0x7F;
						ContainerType++;

						MaxGrossWeight = (tagBytes[11] & 0xFF) << 1;
						MaxGrossWeight += (tagBytes[12] & 0x80) >> 7;
						MaxGrossWeight += 45;

						TareWeight = tagBytes[12] & 0x7F;
						break;

					case 16:
					case 19: //railcar
						side = Convert.ToByte((tagBytes[5] & 2) >> 1);

						// Railcars widen the length to 12 bits by adding two bits from byte 11 and
						// one from byte 12 above the 9-bit locomotive layout.
						lengthDecimeter = (tagBytes[11] & 3) << 10;
						lengthDecimeter += (tagBytes[12] & 0x80) << 2;
						lengthDecimeter += (tagBytes[5] & 1) << 8;
						lengthDecimeter += tagBytes[6];
						lengthFeet = Convert.ToInt32(lengthDecimeter * 0.328084);

						numberOfAxles = Convert.ToByte((tagBytes[7] & 0xf0) >> 3);
						numberOfAxles += Convert.ToByte((tagBytes[8] & 0x80) >> 7);

						bearingType = Convert.ToByte((tagBytes[8] & 0x70) >> 4);
						break;

					case 21:
						// The trailer number is shown as raw hex of masked bytes 3–8 rather than
						// decoded.
						sValue = sValue + ((tagBytes[3] & 0x3F).ToString("X2"));
						sValue = sValue + ((tagBytes[4] & 0xFF).ToString("X2"));
						sValue = sValue + ((tagBytes[5] & 0xFF).ToString("X2"));
						sValue = sValue + ((tagBytes[6] & 0xFF).ToString("X2"));
						sValue = sValue + ((tagBytes[7] & 0xF0).ToString("X2"));
						sValue = sValue + ((tagBytes[8] & 0xFF).ToString("X2"));

						// Trailer length is 11 bits; the forward extension and tare weight carry
						// offsets of 29 and 14, so a raw zero prints as "Does not apply" below.
						TrailerLength = (tagBytes[9] & 0xFF) << 3;
						TrailerLength += (tagBytes[10] & 0xE0) >> 5;

						TrailerWidth = Convert.ToByte((tagBytes[10] & 0x18) >> 3);
						TandemWidth = Convert.ToByte((tagBytes[10] & 0x06) >> 1);

						TraileTypeDetail = Convert.ToByte((tagBytes[10] & 0x01) << 3);
						TraileTypeDetail += Convert.ToByte((tagBytes[11] & 0xE0) >> 5);

						TrailerForwardExtension = (tagBytes[11] & 0x1F) << 3;
						TrailerForwardExtension += (tagBytes[12] & 0xE0) >> 5;
						TrailerForwardExtension += 29;

						TrailerTareWeight = Convert.ToByte((tagBytes[12] & 0x1F) << 2);
						TrailerTareWeight += Convert.ToByte((tagBytes[13] & 0xC0) >> 6);
						TrailerTareWeight += 14;

						TrailerHeight = (tagBytes[13] & 0x3F) << 6;
						TrailerHeight += (tagBytes[14] & 0xFC) >> 2;
						break;

					case 27:
						// Chassis fields use offsets too (tare weight 14, height 39, axle spacing
						// 9, running gear 12). Forward extension and kingpin are doubled and then
						// offset by 28, so a raw zero in any of them prints as "Does Not Apply".
						ChassisTypeDetail = Convert.ToByte((tagBytes[5] & 0x03) << 2);
						ChassisTypeDetail += Convert.ToByte((tagBytes[6] & 0xC0) >> 6);

						ChassisTareWeight = Convert.ToByte(tagBytes[6] & 0x3F);
						ChassisTareWeight += 14;

						ChassisTareHeight = Convert.ToByte((tagBytes[7] & 0xF0) >> 1);
						ChassisTareHeight += Convert.ToByte((tagBytes[8] & 0xE0) >> 5);
						ChassisTareHeight += 39;

						TandemWidthCode = Convert.ToByte((tagBytes[8] & 0x18) >> 3);

						ForwardExtensions = Convert.ToByte((tagBytes[8] & 0x07) << 3);
						ForwardExtensions += Convert.ToByte((tagBytes[9] & 0xE0) >> 5);
						ForwardExtensions *= 2;
						ForwardExtensions += 28;

						Kingpin = Convert.ToByte((tagBytes[9] & 0x1F) << 1);
						Kingpin += Convert.ToByte((tagBytes[10] & 0x80) >> 7);
						Kingpin *= 2;
						Kingpin += 28;

						AxelSpacing = Convert.ToByte((tagBytes[10] & 0x7C) >> 2);
						AxelSpacing += 9;

						RunningGearLocation = Convert.ToByte((tagBytes[10] & 0x03) << 3);
						RunningGearLocation += Convert.ToByte((tagBytes[11] & 0xE0) >> 5);
						RunningGearLocation += 12;

						NumberOfLengths = Convert.ToByte((tagBytes[11] & 0x1C) >> 2);
						LengthFromRefPointMin_cm = (tagBytes[11] & 0x03) << 8;
						LengthFromRefPointMin_cm = LengthFromRefPointMin_cm + (tagBytes[12] & 0xFF);

						LengthFromRefPointMax_cm = (tagBytes[13] & 0x3F) << 6;
						LengthFromRefPointMax_cm = LengthFromRefPointMax_cm + ((tagBytes[14] & 0xFC) >> 2);
						break;
				}
				// Every report starts with the EPC, group code and tag type, followed by a section
				// chosen by group code; unknown groups print only the car number.
				output.Append("TAG ID : " + tagId + "\n");
				output.Append("Group Code : " + groupCode.ToString() + " = " + groupCodeString + "\n");
				output.Append("Tag Type : " + tagType.ToString() + "\n");

				switch (groupCode)
				{
					case 5:
					case 16:
					case 19:
						output.Append("Equip Mark : " + equipMarkChar1.ToString() + equipMarkChar2.ToString() + equipMarkChar3.ToString() + equipMarkChar4.ToString() + "\n");
						output.Append("Car Number : " + carNumber.ToString() + "\n");

						output.Append("Side : " + side.ToString());
						if (side == 0)
						{
							output.Append(" = Left \n");
						}
						else if (side == 1)
						{
							output.Append(" = Right \n");
						}
						else
						{
							output.Append(" = ERROR \n");
						}

						output.Append("Length (Decimeters) : " + lengthDecimeter.ToString() + "\n");
						output.Append("Length (Feet) : " + lengthFeet.ToString() + "\n");
						output.Append("Number of Axles : " + numberOfAxles.ToString() + "\n");
						output.Append("Bearing Type : " + bearingType.ToString() + " = (");
						switch (bearingType)
						{
							case 0:
								output.Append("Plain Bearings)\n");
								break;
							case 1:
								output.Append("Roller Bearings, not classified)\n");
								break;
							case 2:
								output.Append("Roller Bearings, inboard)\n");
								break;
							case 3:
								output.Append("Roller Bearings, 3-axle truck, 1-axle obstructed)\n");
								break;
							case 4:
								output.Append("Roller Bearings, plain bearing housing)\n");
								break;
							case 5:
								output.Append("Roller Bearings, cylindrical oil filled)\n");
								break;
							case 6:
							case 7:
								output.Append("Reserved)\n");
								break;

							default:
								output.Append("ERROR)\n");
								break;

						}
						break;
					case 6:
						output.Append("Equip Mark : " + equipMarkChar1.ToString() + equipMarkChar2.ToString() + equipMarkChar3.ToString() + equipMarkChar4.ToString() + "\n");
						output.Append("EOT Number : " + EOT_number.ToString() + "\n");

						output.Append("EOT Type : " + EOT_type.ToString());
						if (EOT_type == 0)
						{
							output.Append(" = EOT\n");
						}
						else if (EOT_type == 1)
						{
							output.Append(" = EOT (alternate code use)\n");
						}
						else if (EOT_type == 2)
						{
							output.Append(" = EOT (alternate code use)\n");
						}
						else if (EOT_type == 3)
						{
							output.Append(" = Marker Light\n");
						}
						else
						{
							output.Append(" = ERROR\n");
						}

						output.Append("EOT Side : " + side.ToString());
						if (side == 0)
						{
							output.Append(" = Left \n");
						}
						else if (side == 1)
						{
							output.Append(" = Right \n");
						}
						else
						{
							output.Append(" = ERROR \n");
						}
						break;
					case 21:
						output.Append("Owner's Code : " + equipMarkChar1.ToString() + equipMarkChar2.ToString() + equipMarkChar3.ToString() + equipMarkChar4.ToString() + "\n");
						output.Append("Trailer Number Raw Value : " + "0X" + sValue + "\n");

						if (TrailerLength == 0)
						{
							output.Append("Trailer Length : 0 (Does not Apply)\n");
						}
						else
						{
							output.Append("Trailer Length (Centimeters) : " + TrailerLength.ToString() + "\n");
						}

						output.Append("Trailer Width : " + TrailerWidth.ToString() + " = ");
						if (TrailerWidth == 0)
						{
							output.Append("0 (Does not Apply)\n");
						}
						else if (TrailerWidth == 1)
						{
							output.Append("96 in / 2.5m or less\n");
						}
						else if (TrailerWidth == 2)
						{
							output.Append("More than 96 in / 2.5m but not more than 102 in / 2.6m\n");
						}
						else
						{
							output.Append("More than 102 in / 2.6m\n");
						}

						output.Append("Tandem Width : " + TandemWidth.ToString() + " = ");
						if (TandemWidth == 0)
						{
							output.Append("0 (Does not Apply)\n");
						}
						else if (TandemWidth == 1)
						{
							output.Append("96 in / 2.5m or less\n");
						}
						else if (TandemWidth == 2)
						{
							output.Append("More than 96 in / 2.5m but not more than 102 in / 2.6m\n");
						}
						else
						{
							output.Append("More than 102 in / 2.6m\n");
						}

						output.Append("Type Detail Code : " + TraileTypeDetail.ToString() + " = ");
						if (TraileTypeDetail == 0)
						{
							output.Append("Bulk Hopper or Tank\n");
						}
						else if (TraileTypeDetail == 1)
						{
							output.Append("Mechanical Refrigerator\n");
						}
						else if (TraileTypeDetail == 2)
						{
							output.Append("General Service Dry Van\n");
						}
						else if (TraileTypeDetail == 3)
						{
							output.Append("Flat Bed\n");
						}
						else if (TraileTypeDetail == 4)
						{
							output.Append("Open Top\n");
						}
						else if (TraileTypeDetail == 5)
						{
							output.Append("Mechanical Refrigerator\n");
						}
						else if (TraileTypeDetail == 6)
						{
							output.Append("Rail Compatible Trailer, no rail wheels\n");
						}
						else if (TraileTypeDetail == 7)
						{
							output.Append("Insulated\n");
						}
						else if (TraileTypeDetail == 8)
						{
							output.Append("Drop Frame\n");
						}
						else if (TraileTypeDetail == 9)
						{
							output.Append("Special equipped straight floor closed\n");
						}
						else if (TraileTypeDetail == 10)
						{
							output.Append("Rail compatible trailer, with rail wheels\n");
						}
						else if ((TraileTypeDetail > 10) && (TraileTypeDetail < 15))
						{
							output.Append("Reserved\n");
						}
						else if (TraileTypeDetail == 15)
						{
							output.Append("Not Used\n");
						}
						else
						{
							output.Append("ERROR\n");
						}

						if (TrailerForwardExtension == 29)
						{
							output.Append("Forward Extension = Does not apply\n");
						}
						else
						{
							output.Append("Forward Extension (Centimeters) : " + TrailerForwardExtension.ToString() + "\n");
						}

						if (TrailerTareWeight == 14)
						{
							output.Append("Tare Weight = Does not apply\n");
						}
						else
						{
							output.Append("Tare Weight (100 kg) : " + TrailerTareWeight.ToString() + "\n");
						}

						output.Append("Trailer Height (Centimeters) : " + TrailerHeight.ToString() + "\n");


						break;
					case 10:
						output.Append("Owner's Code : " + equipMarkChar1.ToString() + equipMarkChar2.ToString() + equipMarkChar3.ToString() + equipMarkChar4.ToString() + "\n");
						output.Append("ID Number : " + carNumber.ToString() + "\n");
						output.Append("Check Digit : " + CheckDigit.ToString() + "\n");
						output.Append("Length (Centimeters) : " + Length_cm.ToString() + "\n");
						output.Append("Height (Centimeters) : " + Height_cm.ToString() + "\n");
						output.Append("Width (Centimeters) : " + Width_cm.ToString() + "\n");
						output.Append("Container Type : " + ContainerType.ToString() + "\n");
						output.Append("Max Gross Weight (100 kg) : " + MaxGrossWeight.ToString() + "\n");
						output.Append("Tare Weight (100 kg) : " + TareWeight.ToString() + "\n");
						break;
					case 27:
						output.Append("Chassis Mark : " + equipMarkChar1.ToString() + equipMarkChar2.ToString() + equipMarkChar3.ToString() + equipMarkChar4.ToString() + "\n");
						output.Append("Chassis Number : " + carNumber.ToString() + "\n");

						output.Append("Type Detail Code : " + ChassisTypeDetail.ToString());
						if (ChassisTypeDetail == 0)
						{
							output.Append(" = Extendible\n");
						}
						else if (ChassisTypeDetail == 1)
						{
							output.Append(" = Straight\n");
						}
						else if (ChassisTypeDetail == 2)
						{
							output.Append(" = Combo\n");
						}
						else if (ChassisTypeDetail == 3)
						{
							output.Append(" = Beam Slider\n");
						}
						else if (ChassisTypeDetail == 4)
						{
							output.Append(" = Rail compatible chassis, w/ integral rail wheels\n");
						}
						else if (ChassisTypeDetail == 5)
						{
							output.Append(" = Rail compatible chassis, no integral rail wheels\n");
						}
						else if (ChassisTypeDetail == 6)
						{
							output.Append(" = Fixed length gooseneck\n");
						}
						else if (ChassisTypeDetail == 7)
						{
							output.Append(" = Platform\n");
						}
						else if (ChassisTypeDetail == 8)
						{
							output.Append(" = Drop Frame\n");
						}
						else if (ChassisTypeDetail == 9)
						{
							output.Append(" = Tri-purpose\n");
						}
						else if ((ChassisTypeDetail > 9) && (ChassisTypeDetail < 15))
						{
							output.Append(" = Reserved\n");
						}
						else if (ChassisTypeDetail == 15)
						{
							output.Append(" = OTHERS/Not Used\n");
						}
						else
						{
							output.Append(" = ERROR\n");
						}

						if (ChassisTareWeight == 14)
						{
							output.Append("Tare Weight = Does Not Apply\n");
						}
						else
						{
							output.Append("Tare Weight (in 100 kg) : " + ChassisTareWeight.ToString() + "\n");
						}
						if (ChassisTareHeight == 39)
						{
							output.Append("Tare Height = Does Not Apply\n");
						}
						else
						{
							output.Append("Tare Height (Centimeters) : " + ChassisTareHeight.ToString() + "\n");
						}

						output.Append("Tandem Width Code : " + TandemWidthCode.ToString());
						if (TandemWidthCode == 0)
						{
							output.Append(" = Not Used/Other\n");
						}
						else if (TandemWidthCode == 1)
						{
							output.Append(" = 96in / 2.5m or less\n");
						}
						else if (TandemWidthCode == 2)
						{
							output.Append(" = More than 96in / 2.5m but less than 102in / 2.6m\n");
						}
						else if (TandemWidthCode == 3)
						{
							output.Append(" = More than 102in / 2.6m\n");
						}
						else
						{
							output.Append(" = ERROR\n");
						}

						if (ForwardExtensions == 28)
						{
							output.Append("Forward Extension = Does Not Apply\n");
						}
						else
						{
							output.Append("Forward Extension (Centimeters) : " + ForwardExtensions.ToString() + "\n");
						}
						if (Kingpin == 28)
						{
							output.Append("KingPin Setting = Does Not Apply\n");
						}
						else
						{
							output.Append("KingPin Setting (Centimeters) : " + Kingpin.ToString() + "\n");
						}
						if (AxelSpacing == 9)
						{
							output.Append("Axle Spacing = Does Not Apply\n");
						}
						else
						{
							output.Append("Axle Spacing (Decimeters) : " + AxelSpacing.ToString() + "\n");
						}
						if (RunningGearLocation == 12)
						{
							output.Append("Running Gear Location = Does Not Apply\n");
						}
						else
						{
							output.Append("Running Gear Location (Decimeters) : " + RunningGearLocation.ToString() + "\n");
						}

						output.Append("Number of Lengths : " + NumberOfLengths.ToString() + "\n");
						output.Append("Minimum Length (Centimeters) : " + LengthFromRefPointMin_cm.ToString() + "\n");
						output.Append("Maximum Length (Centimeters)RAW : " + LengthFromRefPointMax_cm.ToString() + "\n");
						break;
					default:
						output.Append("TAG DATA FOR THIS TYPE OF DEVICE IS NOT SUPPORTED\n");
						output.Append("(Car Number : " + carNumber.ToString() + ")\n");
						break;
				}

			}
			catch
			{
				// Reached on any exception in decoding, most often an EPC too short for the fields
				// its group code needs.
				return "INCOMPATIBLE RAILCAR TAG FORMAT - UNABLE TO READ DETAILS";
			}

			return output.ToString();
		}


		////////////////////////////////////////////////
		//
		// keystroke generator
		//
		////////////////////////////////////////////////

		// constants for SendInput calls
		const UInt32 INPUT_KEYBOARD = 1;

		/// <summary>
		/// Mirrors the Win32 INPUT structure. Size comes from the marshaller so SendInput receives
		/// the cbSize it checks against each element.
		/// </summary>
		public struct INPUT
		{
			internal UInt32 type;
			internal InputUnion U;
			internal static int Size
			{
				get { return Marshal.SizeOf(typeof(INPUT)); }
			}
		}

		/// <summary>
		/// All three members overlap at offset 0 as in the Win32 union. The mouse and hardware
		/// members are declared so the union, and therefore INPUT, has the native size, even though
		/// only ki is filled.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		internal struct InputUnion
		{
			[FieldOffset(0)]
			internal MOUSEINPUT mi;
			[FieldOffset(0)]
			internal KEYBDINPUT ki;
			[FieldOffset(0)]
			internal HARDWAREINPUT hi;
		}
		internal struct MOUSEINPUT
		{
			internal Int32 dx;
			internal Int32 dy;
			internal UInt32 mouseData;
			internal UInt32 dwFlags;
			internal UInt32 time;
			internal UIntPtr dwExtraInfo;
		}

		internal struct KEYBDINPUT
		{
			/// <summary>
			/// Win32 WORD fields are mirrored as Int16, so UTF-16 code units above 0x7FFF are
			/// written through an unchecked-looking cast into wScan.
			/// </summary>
			internal Int16 wVk;
			internal Int16 wScan;
			internal KEYEVENTF dwFlags;
			internal Int32 time;
			internal UIntPtr dwExtraInfo;
		}

		/// <summary>
		/// Bit values of the Win32 KEYEVENTF flags; only KEYUP and UNICODE are used here.
		/// </summary>
		[Flags]
		internal enum KEYEVENTF : uint
		{
			EXTENDEDKEY = 0x0001,
			KEYUP = 0x0002,
			SCANCODE = 0x0008,
			UNICODE = 0x0004,
		}

		internal struct HARDWAREINPUT
		{
			internal int uMsg;
			internal short wParamL;
			internal short wParamH;
		}

		/// <summary>
		/// Returns the number of events inserted; every call site ignores the result.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		internal static extern UInt32 SendInput(UInt32 nInputs, [MarshalAs(UnmanagedType.LPArray), In] INPUT[] pInputs, int cbSize);

		/// <summary>
		/// Appends a key press and release at index i, wrapped in Shift when shifted. If the
		/// previous entry is a Shift key-up, i steps back to overwrite it so consecutive shifted
		/// keys share one Shift press. For example, "AB" gives Shift down, A down, A up, B down, B
		/// up, Shift up: six entries instead of eight. The caller's array must hold up to four
		/// entries per call.
		/// </summary>
		private static void StuffKeyStroke(ref INPUT[] input, ref UInt32 i, Int16 wVK, bool shifted)
		{
			if (shifted)
			{
				if ((i > 0) && (input[i - 1].U.ki.wVk == VK_SHIFT))
				{
					i--;
				}
				else
				{
					input[i].type = INPUT_KEYBOARD;
					input[i].U.ki.wVk = VK_SHIFT;
					input[i].U.ki.wScan = 0x00;
					input[i].U.ki.dwFlags = 0;
					input[i].U.ki.time = 0x00;
					input[i].U.ki.dwExtraInfo = UIntPtr.Zero;
					i++;
				}
			}
			input[i].type = INPUT_KEYBOARD;
			input[i].U.ki.wVk = wVK;
			input[i].U.ki.wScan = 0x00;
			input[i].U.ki.dwFlags = 0;
			input[i].U.ki.time = 0x00;
			input[i].U.ki.dwExtraInfo = UIntPtr.Zero;
			i++;

			input[i].type = INPUT_KEYBOARD;
			input[i].U.ki.wVk = wVK;
			input[i].U.ki.wScan = 0x00;
			input[i].U.ki.dwFlags = KEYEVENTF.KEYUP;
			input[i].U.ki.time = 0x00;
			input[i].U.ki.dwExtraInfo = UIntPtr.Zero;
			i++;

			if (shifted)
			{
				input[i].type = INPUT_KEYBOARD;
				input[i].U.ki.wVk = VK_SHIFT;
				input[i].U.ki.wScan = 0x00;
				input[i].U.ki.dwFlags = KEYEVENTF.KEYUP;
				input[i].U.ki.time = 0x00;
				input[i].U.ki.dwExtraInfo = UIntPtr.Zero;
				i++;
			}
		}

		// virtual key constants
		const Int16 VK_SHIFT = 0x10;
		/// <summary>
		/// Virtual-key codes of the punctuation keys on a US layout; under another keyboard layout
		/// the same codes can produce different characters.
		/// </summary>
		const Int16 VK_SEMICOLON = 0xBA;
		const Int16 VK_EQUAL = 0xBB;
		const Int16 VK_COMMA = 0xBC;
		const Int16 VK_HYPHEN = 0xBD;
		const Int16 VK_PERIOD = 0xBE;
		const Int16 VK_SLASH = 0xBF;
		const Int16 VK_BACKQUOTE = 0xC0;
		const Int16 VK_LBRACKET = 0xDB;
		const Int16 VK_BACKSLASH = 0xDC;
		const Int16 VK_RBRACKET = 0xDD;
		const Int16 VK_APOSTROPHE = 0xDE;

		/// <summary>
		/// Types the string into whichever window has focus by one of three methods. Clipboard
		/// paste sends Ctrl+V, the virtual-key path maps each character to a US-layout key, and the
		/// default sends each UTF-16 unit as a Unicode key event. An empty string sends nothing.
		/// </summary>
		private static void SendInputAPI(string s, bool useCopyPasteMethod, bool useVirtualKeyCodes)
		{
			if (s.Length <= 0)
			{
				return; //nothing to do
			}

			if (useCopyPasteMethod)
			{
				//16 byte INPUT struct, 4 INPUT structs, only using ki portion of U union.
				INPUT[] input = new INPUT[4];

				// force STA to get out of OLE usage
				Thread thread = new Thread(delegate() { Clipboard.SetText(s); });
				// Clipboard access requires a single-threaded apartment, which the scan thread is
				// not, so a short STA thread sets the text and is joined before the paste keys are
				// sent. The clipboard's previous contents are replaced.
				thread.SetApartmentState(ApartmentState.STA);
				thread.Start();
				thread.Join();

				// Ctrl down, V down, V up, Ctrl up, so the focused window receives a paste of the
				// text just placed on the clipboard.
				input[0].type = INPUT_KEYBOARD;
				input[0].U.ki.wVk = 0x11; //VK_CONTROL;
				input[0].U.ki.wScan = 0x00;
				input[0].U.ki.dwFlags = 0;
				input[0].U.ki.time = 0x00;
				input[0].U.ki.dwExtraInfo = UIntPtr.Zero;

				input[1].type = INPUT_KEYBOARD;
				input[1].U.ki.wVk = 0x56; // V
				input[1].U.ki.wScan = 0x00;
				input[1].U.ki.dwFlags = 0;
				input[1].U.ki.time = 0x00;
				input[1].U.ki.dwExtraInfo = UIntPtr.Zero;

				input[2].type = INPUT_KEYBOARD;
				input[2].U.ki.wVk = 0x56; //V;
				input[2].U.ki.wScan = 0x00;
				input[2].U.ki.dwFlags = KEYEVENTF.KEYUP;
				input[2].U.ki.time = 0x00;
				input[2].U.ki.dwExtraInfo = UIntPtr.Zero;

				input[3].type = INPUT_KEYBOARD;
				input[3].U.ki.wVk = 0x11; //VK_CONTROL;
				input[3].U.ki.wScan = 0x00;
				input[3].U.ki.dwFlags = KEYEVENTF.KEYUP;
				input[3].U.ki.time = 0x00;
				input[3].U.ki.dwExtraInfo = UIntPtr.Zero;

				SendInput((uint)(input.Length), input, INPUT.Size);
			}
			else if (useVirtualKeyCodes)
			{
				//16 byte INPUT struct, < 4x s.Length byte structs
				UInt32 maxInputLength = (UInt32)(s.Length * 4);
				// Sized for the worst case of four entries per character (Shift down, key down,
				// key up, Shift up); inputLength counts the entries actually used, and only that
				// many are sent.
				INPUT[] input = new INPUT[maxInputLength];
				UInt32 inputLength = 0;

				for (int i = 0; i < s.Length; i++)
				{
					// Uppercase letters share their virtual-key code with their ASCII value, so
					// they are sent with Shift; lowercase letters are mapped to the same codes
					// without Shift.
					if (('A' <= s[i]) && (s[i] <= 'Z'))
					{
						StuffKeyStroke(ref input, ref inputLength, (Int16)s[i], true);
						continue;
					}
					if (('a' <= s[i]) && (s[i] <= 'z'))
					{
						StuffKeyStroke(ref input, ref inputLength, (Int16)(s[i] - ('a' - 'A')), false);
						continue;
					}
					
					UInt32 keyNum = s[i];
					switch (keyNum)
					{
						case '!':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'1', true);
							break;
						case '\"':
							StuffKeyStroke(ref input, ref inputLength, VK_APOSTROPHE, true);
							break;
						case '#':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'3', true);
							break;
						case '$':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'4', true);
							break;
						case '%':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'5', true);
							break;
						case '&':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'7', true);
							break;
						case '\'':
							StuffKeyStroke(ref input, ref inputLength, VK_APOSTROPHE, false);
							break;
						case '(':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'9', true);
							break;
						case ')':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'0', true);
							break;
						case '*':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'8', true);
							break;
						case '+':
							StuffKeyStroke(ref input, ref inputLength, VK_EQUAL, true);
							break;
						case ',':
							StuffKeyStroke(ref input, ref inputLength, VK_COMMA, false);
							break;
						case '-':
							StuffKeyStroke(ref input, ref inputLength, VK_HYPHEN, false);
							break;
						case '.':
							StuffKeyStroke(ref input, ref inputLength, VK_PERIOD, false);
							break;
						case '/':
							StuffKeyStroke(ref input, ref inputLength, VK_SLASH, false);
							break;
						case ':':
							StuffKeyStroke(ref input, ref inputLength, VK_SEMICOLON, true);
							break;
						case ';':
							StuffKeyStroke(ref input, ref inputLength, VK_SEMICOLON, false);
							break;
						case '<':
							StuffKeyStroke(ref input, ref inputLength, VK_COMMA, true);
							break;
						case '=':
							StuffKeyStroke(ref input, ref inputLength, VK_EQUAL, false);
							break;
						case '>':
							StuffKeyStroke(ref input, ref inputLength, VK_PERIOD, true);
							break;
						case '?':
							StuffKeyStroke(ref input, ref inputLength, VK_SLASH, true);
							break;
						case '@':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'2', true);
							break;
						case '[':
							StuffKeyStroke(ref input, ref inputLength, VK_LBRACKET, false);
							break;
						case '\\':
							StuffKeyStroke(ref input, ref inputLength, VK_BACKSLASH, false);
							break;
						case ']':
							StuffKeyStroke(ref input, ref inputLength, VK_RBRACKET, false);
							break;
						case '^':
							StuffKeyStroke(ref input, ref inputLength, (Int16)'6', true);
							break;
						case '_':
							StuffKeyStroke(ref input, ref inputLength, VK_HYPHEN, true);
							break;
						case '`':
							StuffKeyStroke(ref input, ref inputLength, VK_BACKQUOTE, false);
							break;
						case '{':
							StuffKeyStroke(ref input, ref inputLength, VK_LBRACKET, true);
							break;
						case '|':
							StuffKeyStroke(ref input, ref inputLength, VK_BACKSLASH, true);
							break;
						case '}':
							StuffKeyStroke(ref input, ref inputLength, VK_RBRACKET, true);
							break;
						case '~':
							StuffKeyStroke(ref input, ref inputLength, VK_BACKQUOTE, true);
							break;
						case '\n':
							// LF has no key of its own and is typed as Enter, the key of CR.
							StuffKeyStroke(ref input, ref inputLength, (Int16)'\r', false);
							break;
						default:
							// Digits, space, CR and tab also share their ASCII value with their
							// virtual-key code, so they pass through unchanged. Other characters,
							// including NUL, are sent as whatever key their code happens to name.
							StuffKeyStroke(ref input, ref inputLength, (Int16)s[i], false);
							break;
					}
				}
				SendInput(inputLength, input, INPUT.Size);
			}
			else
			{
				//16 byte INPUT struct, 2x s.Length byte INPUT structs, only using ki portion of U union.
				UInt32 inputLength = (UInt32)(s.Length * 2);
				// Exactly two entries per character, a Unicode key-down and key-up carrying the
				// character in wScan with no virtual key.
				INPUT[] input = new INPUT[inputLength];
				int counter = 0;

				for (int i = 0; i < s.Length; i++)
				{
					input[counter].type = INPUT_KEYBOARD;
					input[counter].U.ki.wVk = 0x00;
					input[counter].U.ki.wScan = (Int16)s[i];
					input[counter].U.ki.dwFlags = KEYEVENTF.UNICODE;
					input[counter].U.ki.time = 0x00;
					input[counter].U.ki.dwExtraInfo = UIntPtr.Zero;
					counter++;

					input[counter].type = INPUT_KEYBOARD;
					input[counter].U.ki.wVk = 0x00;
					input[counter].U.ki.wScan = (Int16)s[i];
					input[counter].U.ki.dwFlags = (KEYEVENTF.KEYUP | KEYEVENTF.UNICODE);
					input[counter].U.ki.time = 0x00;
					input[counter].U.ki.dwExtraInfo = UIntPtr.Zero;
					counter++;
				}
				SendInput(inputLength, input, INPUT.Size);
			}
		}
		////////////////////////////////////////////////
		//
		// is the application active?
		//
		////////////////////////////////////////////////

		[DllImport("user32.dll")]
		static extern IntPtr GetForegroundWindow();

		[DllImport("user32.dll", SetLastError = true)]
		static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);

		/// <summary>
		/// True only when the foreground window belongs to this process; ScanThread uses this to
		/// show results instead of typing into its own window.
		/// </summary>
		public static bool ApplicationIsActivated()
		{
			var activatedHandle = GetForegroundWindow();
			if (activatedHandle.Equals(IntPtr.Zero))
			{
				return false;       // No window is currently activated
			}

			var procId = Process.GetCurrentProcess().Id;
			int activeProcId;
			// The thread ID return value is unused; only the owning process ID is compared.
			GetWindowThreadProcessId(activatedHandle, out activeProcId);

			return activeProcId == procId;
		}
	}
}
