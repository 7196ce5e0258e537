/*
 * Sits between the pages and the RfidModel: each property reads straight through to the model or
 * to the saved settings. Each setter writes through and then raises PropertyChanged, so the
 * bindings fetch back the value, which may have been clamped. Model events that carry no data
 * become PropertyChanged for the matching properties, and once a firmware update has started, the
 * update button stays disabled for the rest of the view model's life. InitializeRfid must succeed
 * before module details and power bounds mean anything, and it then refreshes every binding at
 * once.
 */
using System;
using System.Windows.Input;

namespace M2RfidWedge
{
    /// <summary>
    /// The view model that the four pages bind to. It owns the RfidModel and is the only thing
    /// that talks to it. The model clamps what it is given, so each setter tells the page to read
    /// the value back.
    /// </summary>
    internal class RfidViewModel : ViewModelBase
    {
        #region Fields
        /// <summary>
        /// Created in the constructor and never replaced, so the event subscriptions made there
        /// hold for the view model's whole life.
        /// </summary>
        private RfidModel _rfidModel;
        private ICommand _testScanCommand;
        private ICommand _updateFirmwareCommand;
        /// <summary>
        /// Set only by ModelFirmwareUpdateStarted and never cleared, so once it is true the update
        /// button stays disabled.
        /// </summary>
        private bool _firmwareUpdateStarted = false;

        /// <summary>
        /// True when the program was started with -minimized or /minimized.
        /// </summary>
        public bool startMinimized = false;
        #endregion

        #region Constructors
        public RfidViewModel()
        {
            _rfidModel = new RfidModel();
            _rfidModel.InvalidateTagText += (sender, e) => OnPropertyChanged("TagText");
            _rfidModel.InvalidateFirmwareUpdateText += (sender, e) => OnPropertyChanged("UpdateFirmwareText");
            _rfidModel.InvalidateFirmwareVersionText += ModelFirmwareVersionChanged;
            // All four model events are wired before anything else runs, so no change the model
            // reports after construction is missed; each handler only names the properties the
            // pages should read again.
            _rfidModel.InvalidateFirmwareUpdateButton += ModelFirmwareUpdateStarted;

            //first element of args is full path of executable
            string[] args = System.Environment.GetCommandLineArgs();
            // Element 0 is the program path, so fewer than two elements means no switches were
            // given.
            if (args.Length >= 2)
            {
                foreach (string token in args)
                {
                    // ToLower makes the match case-insensitive, so "/MINIMIZED" also sets the
                    // flag; the switch may appear at any position, and repeating it changes
                    // nothing.
                    if (token.ToLower().Equals("-minimized") ||
                        token.ToLower().Equals("/minimized"))
                    {
                        startMinimized = true;
                    }
                }
            }
        }
        #endregion

        #region Public Methods
        public bool InitializeRfid(out string errorMessage)
        {
            // On failure the model's message is passed out unchanged and nothing is raised, so the
            // pages keep what they showed and the caller decides how to report the error.
            if (!_rfidModel.InitializeRfid(out errorMessage))
            {
                return false;
            }

            // Module info and the power range are only known now.
            OnPropertyChanged(null);
            return true;
        }

        public void DeinitializeRfid()
        {
            _rfidModel.DeinitializeRfid();
        }

        public void SuspendRfid()
        {
            _rfidModel.SuspendRfid();
        }

        public void ResumeRfid()
        {
            _rfidModel.ResumeRfid();
        }
        #endregion

        #region Home
        public string TagText
        {
            get { return _rfidModel.TagText; }
        }

        public bool singleScanType
        {
            get { return _rfidModel.singleScanType; }
            set
            {
                _rfidModel.singleScanType = value;
                OnPropertyChanged("singleScanType");
            }
        }

        public bool gen2TagTypes
        {
            get { return _rfidModel.gen2TagTypes; }
            set
            {
                _rfidModel.gen2TagTypes = value;
                OnPropertyChanged("gen2TagTypes");
            }
        }

        public bool supportsATA
        {
            get { return _rfidModel.supportsATA; }
        }
        #endregion

        #region User
        public double scanTimeSeconds
        {
            get { return _rfidModel.scanTimeSeconds; }
            set
            {
                _rfidModel.scanTimeSeconds = value;
                OnPropertyChanged("scanTimeSeconds");
                // worstCaseOffTime is read back from the model after either the scan time or the
                // power changes; a setter for any other value that affects it must raise it too.
                OnPropertyChanged("worstCaseOffTime");
            }
        }

        public int powerLevel
        {
            get { return _rfidModel.powerLevel; }
            set
            {
                _rfidModel.powerLevel = value;
                OnPropertyChanged("powerLevel");
                OnPropertyChanged("worstCaseOffTime");
            }
        }

        public int minPowerLevelAllowed
        {
            // These bounds come from the module and are valid only after InitializeRfid; the
            // refresh of every binding there is what makes a page show them.
            get { return _rfidModel.minPowerLevelAllowed; }
        }

        public int maxPowerLevelAllowed
        {
            get { return _rfidModel.maxPowerLevelAllowed; }
        }

        public double worstCaseOffTime
        {
            get { return _rfidModel.worstCaseOffTime; }
        }

        public bool beepOffTime
        {
            get { return _rfidModel.beepOffTime; }
            set
            {
                _rfidModel.beepOffTime = value;
                OnPropertyChanged("beepOffTime");
            }
        }

        public bool beepOnGood
        {
            get { return _rfidModel.beepOnGood; }
            set
            {
                _rfidModel.beepOnGood = value;
                OnPropertyChanged("beepOnGood");
            }
        }

        public bool beepOnBad
        {
            get { return _rfidModel.beepOnBad; }
            set
            {
                _rfidModel.beepOnBad = value;
                OnPropertyChanged("beepOnBad");
            }
        }

        public int scanButton
        {
            get { return _rfidModel.scanButton; }
            set
            {
                _rfidModel.scanButton = value;
                OnPropertyChanged("scanButton");
            }
        }

        public int TagContentionSessionIndex
        {
            get { return _rfidModel.TagContentionSessionIndex; }
            set
            {
                _rfidModel.TagContentionSessionIndex = value;
                OnPropertyChanged("TagContentionSessionIndex");
            }
        }

        public int TagContentionTargetIndex
        {
            get { return _rfidModel.TagContentionTargetIndex; }
            set
            {
                _rfidModel.TagContentionTargetIndex = value;
                OnPropertyChanged("TagContentionTargetIndex");
            }
        }

        // Read by ScanThread; the model has no property for it.
        public bool DecodeRailcarData
        {
            // Goes straight to the shared settings rather than through the model, so no clamping
            // applies and the model is not told of the change.
            get { return Properties.Settings.Default.DecodeRailcarData; }
            set
            {
                Properties.Settings.Default.DecodeRailcarData = value;
                OnPropertyChanged("DecodeRailcarData");
            }
        }
        #endregion

        #region Data Format
        public int prefixIndex
        {
            get { return _rfidModel.prefixIndex; }
            set
            {
                _rfidModel.prefixIndex = value;
                OnPropertyChanged("prefixIndex");
            }
        }

        public int suffix1Index
        {
            get { return _rfidModel.suffix1Index; }
            set
            {
                _rfidModel.suffix1Index = value;
                OnPropertyChanged("suffix1Index");
            }
        }

        public int suffix2Index
        {
            get { return _rfidModel.suffix2Index; }
            set
            {
                _rfidModel.suffix2Index = value;
                OnPropertyChanged("suffix2Index");
            }
        }

        public bool useCopyPasteMethod
        {
            get { return _rfidModel.useCopyPasteMethod; }
            set
            {
                _rfidModel.useCopyPasteMethod = value;
                OnPropertyChanged("useCopyPasteMethod");
            }
        }

        public bool useVirtualKeyCodes
        {
            get { return _rfidModel.useVirtualKeyCodes; }
            set
            {
                _rfidModel.useVirtualKeyCodes = value;
                OnPropertyChanged("useVirtualKeyCodes");
            }
        }
        #endregion

        #region About
        /// <summary>
        /// These change only when the module is opened or its firmware changes, so they need no
        /// setters. They are refreshed then by the all-properties notification, and the firmware
        /// ones also by ModelFirmwareVersionChanged; UpdateFirmwareText has its own model event.
        /// </summary>
        public string moduleRegion { get { return _rfidModel.moduleRegion; } }
        public string moduleBoardVersion { get { return _rfidModel.moduleBoardVersion; } }
        public string moduleHardwareVersion { get { return _rfidModel.moduleHardwareVersion; } }
        public string moduleRfidModel { get { return _rfidModel.moduleRfidModel; } }
        public string moduleRfidSerial { get { return _rfidModel.moduleRfidSerial; } }
        public string moduleFirmwareVersion { get { return _rfidModel.moduleFirmwareVersion; } }
        public string moduleFirmwareDate { get { return _rfidModel.moduleFirmwareDate; } }
        public string moduleBootloaderVersion { get { return _rfidModel.moduleBootloaderVersion; } }
        public string newFirmwareVersion { get { return _rfidModel.newFirmwareVersion; } }
        public string UpdateFirmwareText { get { return _rfidModel.UpdateFirmwareText; } }

        /// <summary>
        /// The Update Firmware button is enabled while an update is needed and none has started.
        /// </summary>
        public bool updateFirmwareEnabled
        {
            // Short-circuits, so once an update has started the model is no longer asked. For
            // example, with an update needed this is true until ModelFirmwareUpdateStarted sets
            // the flag, and then it is false even though the version has not changed yet.
            get { return !_firmwareUpdateStarted && _rfidModel.IsFirmwareUpdateNeeded(); }
        }

        private void ModelFirmwareVersionChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("moduleFirmwareVersion");
            OnPropertyChanged("moduleFirmwareDate");
            OnPropertyChanged("moduleBootloaderVersion");
            // A new version reported by the model can end the need for an update, so the button
            // state is re-read together with the version details.
            OnPropertyChanged("updateFirmwareEnabled");
        }

        // The model raises this only when an update starts.
        private void ModelFirmwareUpdateStarted(object sender, EventArgs e)
        {
            _firmwareUpdateStarted = true;
            OnPropertyChanged("updateFirmwareEnabled");
        }
        #endregion

        #region DelegateCommands
        public ICommand TestScanCommand
        {
            // Created on first read and reused after that, so every binding gets the same command,
            // and RelayCommand always reports that it can execute.
            get { return _testScanCommand ?? (_testScanCommand = new RelayCommand(x => _rfidModel.Testscan())); }
        }
        public ICommand UpdateFirmwareCommand
        {
            // Execute calls UpdateFirmware whenever it is invoked, whatever updateFirmwareEnabled
            // says.
            get { return _updateFirmwareCommand ?? (_updateFirmwareCommand = new RelayCommand(x => _rfidModel.UpdateFirmware())); }
        }
        #endregion
    }
}
