/*
 * Edits, loads and saves the VRidge video stream settings: resolution, bitrate, frame rate,
 * encoder, codec, tracking source and SteamVR rendering options. Instances come only from
 * CreateAndLoad, which applies the Medium preset as a baseline, overlays any saved
 * Config/vridgeQuality.cfg, narrows the resolution lists to the last registered phone's decoder
 * limits, and writes the result straight back. The preset, resolution, bitrate and frame-rate
 * setters interlock, so any manual change flips the preset to Custom. The encoder radio properties
 * share one private selection that warns about unsupported hardware. SaveSettings serializes
 * ToEncoderSettings to the file and pushes the rendering values to SteamVR.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge;
using NORRARO.Vridge.Transmission.Packets.Payloads;
using NORRAROClient.Helpers;
using NORRAROClient.Vridge;
using NORRAROClient.Views.Vridge;

namespace NORRAROClient.ViewModels.ViewVM
{
    public class VridgeStreamSettingsVM : ViewModelBase
    {
        /// <summary>
        /// Preset values are given as width, height, bitrate in Mbps and a half-frame-rate flag, in
        /// the same order ToEncoderSettings uses; none of the presets use half frame rate.
        /// </summary>
        private static readonly EncoderSettings PresetLow = new EncoderSettings(1280, 720, 6, false);
        private static readonly EncoderSettings PresetMedium = new EncoderSettings(1664, 936, 10, false);
        private static readonly EncoderSettings PresetHigh = new EncoderSettings(1920, 1080, 13, false);
        private static readonly EncoderSettings PresetVeryHigh = new EncoderSettings(2560, 1440, 24, false);

        private const string RequirementsNotMet = "It seems that your PC does not meet requirements of this option. Video stream might not work.";
        /// <summary>
        /// Static, so the phone information is shared by every instance; when it has a value,
        /// CreateAndLoad narrows the resolution lists to its limits.
        /// </summary>
        private static PhoneRegInfo? lastPhoneRegInfo;

        public static PhoneRegInfo? LastPhoneRegInfo {
            get { return lastPhoneRegInfo; }
            set { lastPhoneRegInfo = value; }
        }
        
        private int renderscale;
        private int bitrateMbps;
        private int maxBitrateMbps;
        /// <summary>
        /// Not exposed for editing; it is only carried from the loaded file into the saved one.
        /// </summary>
        private bool useLegacyProfile;
        /// <summary>
        /// Both lists start with all six SelectableResolutions and are replaced by
        /// ApplyPhoneMaxValues when phone information exists.
        /// </summary>
        public List<Point> AvailableResolutions30 { get; set; }
        public List<Point> AvailableResolutions60 { get; set; }
        /// <summary>
        /// Binding to this list follows IsHalfFPS, whose setter raises a change notification for it.
        /// </summary>
        public List<Point> AvailableResolutions {
            get {
                if (!IsHalfFPS) return AvailableResolutions60; 
                else return AvailableResolutions30; 
            }
        }
        private string selectedPreset;

        private Point selectedResolution;
        private bool isHalfFPS;
        private TrackingSource trackingSource;
        /// <summary>
        /// Any write marks the preset as Custom, including writes made by presets and by loading;
        /// SelectedPreset restores its own name after applying its values.
        /// </summary>
        public int BitrateMbps {
            get { return bitrateMbps; }
            set {
                bitrateMbps = value;
                RaisePropertyChanged("BitrateMbps");
                selectedPreset = "Custom";
                RaisePropertyChanged(() => SelectedPreset);
            }
        }

        public int Renderscale {
            get { return renderscale; }
            set { renderscale = value; RaisePropertyChanged("Renderscale"); }
        }

        /// <summary>
        /// The four EncoderChecked properties act as a radio group over SelectedEncoder: writing
        /// false is ignored and writing true selects that encoder. NVENC, QS and Software also turn
        /// HEVC off, while the Media Foundation choice keeps it, since EnableHEVC itself switches
        /// to that encoder.
        /// </summary>
        public bool EncoderCheckedNVENC {
            get { return SelectedEncoder == EncoderType.NVENC; }
            set { if (value) { SelectedEncoder = EncoderType.NVENC; EnableHEVC = false; } }
        }

        public bool EncoderCheckedQS {
            get { return SelectedEncoder == EncoderType.QS; }
            set { if (value) { SelectedEncoder = EncoderType.QS; EnableHEVC = false; } }
        }

        public bool EncoderCheckedMF {
            get { return SelectedEncoder == EncoderType.AnyGpu; }
            set { if (value) { SelectedEncoder = EncoderType.AnyGpu; } }
        }

        public bool EncoderCheckedSoftware {
            get { return SelectedEncoder == EncoderType.Software; }
            set { if (value) { SelectedEncoder = EncoderType.Software; EnableHEVC = false; } }
        }

        private EncoderType selectedEncoder;
        private bool enableHEVC;

        /// <summary>
        /// At most one warning is shown per assignment, from the first branch that matches, and the
        /// value is stored whatever the warning. For example, picking QS on Windows 7 shows the
        /// message from the Win7 branch, not the QS branch. Elsewhere the field is set directly
        /// when no warning is wanted.
        /// </summary>
        private EncoderType SelectedEncoder {
            get { return selectedEncoder; }
            set {
                if (value == EncoderType.AnyGpu && HardwareReporter.IsNT6 && HardwareReporter.IsNvidia) {
                    MessageBox.Show(RequirementsNotMet);
                }
                else if (value != EncoderType.NVENC && HardwareReporter.IsWin7) {
                    MessageBox.Show(RequirementsNotMet);
                }
                else if (value == EncoderType.QS && !HardwareReporter.IsIntelHDWithQS) {
                    MessageBox.Show(RequirementsNotMet);
                }

                selectedEncoder = value;
                // Every assignment re-notifies all four radio properties, so the previously
                // checked one clears.
                RefreshEncoderSelection();
            }
        }

        /// <summary>
        /// Private; CreateAndLoad is the way in, and it fills in the preset, saved values and phone
        /// limits after this runs.
        /// </summary>
        private VridgeStreamSettingsVM() {
            // Requires View to be set and opened as a dialog, since WPF throws when DialogResult
            // is set on a window not shown with ShowDialog.
            SaveCmd = new RelayCommand(() => {
                SaveSettings();
                View.DialogResult = true;
                View.Close();
            });

            AvailableResolutions60 = new List<Point>();
            AvailableResolutions30 = new List<Point>();
            
            SelectableResolutions = new List<Point> {
                new Point(2560,1440),
                new Point(1920,1080),
                new Point(1664,936),
                new Point(1408,792),
                new Point(1280,720),
                new Point(1024,576)
            };

            // Both lists get the same points, including 2560 x 1440, which the phone-based lists
            // never contain.
            SelectableResolutions.ForEach((Point res) => {
                AvailableResolutions60.Add(res);
                AvailableResolutions30.Add(res);
            });

            // Default cap until a phone reports its own maximum.
            MaxBitrateMbps = 30;

            Presets = new List<string> {
                "Very High",
                "High",
                "Medium",
                "Low",
                "Custom"
            };
        }

        /// <summary>
        /// Order matters. The Medium preset sets the starting resolution, bitrate and frame rate,
        /// and the file, when present, overrides them. Phone limits then narrow the lists, and
        /// SaveSettings writes the merged result to disk and to SteamVR on every call.
        /// </summary>
        public static VridgeStreamSettingsVM CreateAndLoad() {
            var m = new VridgeStreamSettingsVM();
            // Applying Medium gives 1664 x 936 at 10 Mbps and full frame rate before anything is
            // loaded.
            m.SelectedPreset = m.Presets.Where(x => x == "Medium").FirstOrDefault();
            m.LoadPreferences();

            if (LastPhoneRegInfo != null) {
                m.ApplyPhoneMaxValues();
            }

            m.SaveSettings();
            return m;
        }

        /// <summary>
        /// Loads the settings, which also saves them. Then, unless the user asked to ignore auto
        /// adjustments, it forces 1280 x 720 and caps the bitrate at 10 Mbps before saving again;
        /// both changes mark the preset as Custom.
        /// </summary>
        public static void SilentlyAdjustTo720Phone() {
            var m = CreateAndLoad();

            if(m.IgnoreAutoAdjustments) {
                return;
            }

            // Compares with a 0.1 tolerance because Point holds doubles; for example, a saved 1920
            // x 1080 differs by 640 in X and is replaced.
            if (Math.Abs(m.SelectedResolution.X - 1280) > 0.1 || Math.Abs(m.SelectedResolution.Y - 720) > 0.1) {
                Logger.Info("Auto-adjusting to 720p phone.");
                m.SelectedResolution = new Point(1280, 720);
            }

            // Lower bitrates are kept; for example, 6 stays 6 while 13 becomes 10.
            if (m.BitrateMbps > 10) {
                m.BitrateMbps = 10;
            }

            m.SaveSettings();
        }

        /// <summary>
        /// SetPresetValues runs first because each value it sets marks the preset Custom, and
        /// storing the name afterwards keeps the chosen preset. Custom and unknown names change no
        /// values.
        /// </summary>
        public string SelectedPreset {
            get { return selectedPreset; }
            set {
                SetPresetValues(value);
                selectedPreset = value;
                RaisePropertyChanged("SelectedPreset");
            }
        }

        /// <summary>
        /// Any new resolution marks the preset Custom, even one equal to a preset's size.
        /// </summary>
        public Point SelectedResolution {
            get { return selectedResolution; }
            set {
                selectedResolution = value;
                RaisePropertyChanged("SelectedResolution");
                selectedPreset = "Custom";
                RaisePropertyChanged(() => SelectedPreset);
            }
        }

        /// <summary>
        /// Always true, so the IsHalfFPS setter keeps the value it is given.
        /// </summary>
        public bool Supports60FPS {
            get { return true; }
        }

        public TrackingSource TrackingSource {
            get { return trackingSource; }
            set {
                trackingSource = value;
                RaisePropertyChanged("TrackingSource");
            }
        }

        /// <summary>
        /// These auto-properties raise no notification; LoadPreferences raises one for
        /// IsAdvancedExpanded after writing it.
        /// </summary>
        public bool IsAdvancedExpanded {
            get; set;
        }

        public bool SteamvrSafeMode { 
            get; set; 
        }

        public bool SteamvrFakeSensorEnabled {
            get;set;
        }

        public int SteamvrDisplayMode { get; set; }

        /// <summary>
        /// Enabling HEVC on hardware that lacks support only warns and still proceeds. Enabling
        /// also switches the encoder to Media Foundation, which can bring up that encoder's own
        /// hardware warning. Disabling never warns.
        /// </summary>
        public bool EnableHEVC {
            get { return enableHEVC; }
            set {
                if(value && !HardwareReporter.IsNvidiaWithHEVC) {
                    MessageBox.Show("Config doesn't seem to be HEVC-capable but you may try anyway." +
                        "\n\n HEVC is currently working with Media Foundation and GTX 950+ NVIDIA cards on Windows 10.");
                }

                if(value && !EncoderCheckedMF) {
                    EncoderCheckedMF = true;
                }

                enableHEVC = value;
                RaisePropertyChanged("EnableHEVC");
            }
        }

        /// <summary>
        /// Switching the frame rate re-notifies AvailableResolutions, so the view swaps between the
        /// 60 and 30 FPS lists, and it marks the preset Custom.
        /// </summary>
        public bool IsHalfFPS {
            get { return isHalfFPS; }
            set {
                if (!Supports60FPS) value = true;
                isHalfFPS = value;
                RaisePropertyChanged("IsHalfFPS");
                RaisePropertyChanged(() => AvailableResolutions);
                selectedPreset = "Custom";
                RaisePropertyChanged(() => SelectedPreset);
            }
        }
        public int MaxBitrateMbps {
            get { return maxBitrateMbps; }
            set { maxBitrateMbps = value; RaisePropertyChanged(() => MaxBitrateMbps); }
        }
        /// <summary>
        /// Public field, so it raises no change notification; when true, SilentlyAdjustTo720Phone
        /// leaves the settings alone.
        /// </summary>
        public bool IgnoreAutoAdjustments;
        public string PhoneSupportsText { get; set; }
        public List<string> Presets { get; set; }
        public RelayCommand SaveCmd { get; private set; }
        public List<Point> SelectableResolutions { get; set; }
        public VridgeStreamSettings View { get; set; }

        /// <summary>
        /// The path is relative to the current working directory, and File.WriteAllText throws if
        /// the Config folder does not exist. The SteamVR call receives the resolution truncated to
        /// whole pixels.
        /// </summary>
        public void SaveSettings() {
            var json = JsonConvert.SerializeObject(ToEncoderSettings(), Formatting.Indented);
            File.WriteAllText("Config/vridgeQuality.cfg", json);

            SteamvrHelper.SetRenderingProperties((int)SelectedResolution.X, (int)SelectedResolution.Y, Renderscale, SteamvrFakeSensorEnabled, SteamvrDisplayMode);
        }

        /// <summary>
        /// VersionStamp 3 marks the current layout, so LoadPreferences reads PrefEncoder instead of
        /// migrating the older encoder flags. The codec is H.264 unless HEVC is enabled.
        /// </summary>
        public EncoderSettings ToEncoderSettings() {
            return new EncoderSettings((int)SelectedResolution.X, (int)SelectedResolution.Y, BitrateMbps, IsHalfFPS) {
                VersionStamp = 3,
                PrefEncoder = SelectedEncoder,
                PresetName = SelectedPreset,
                IsAdvancedExpanded = IsAdvancedExpanded,
                TrackingSource = TrackingSource,
                Renderscale = Renderscale,
                IgnoreAutoAdjustments = IgnoreAutoAdjustments,
                SteamvrWatchdog = SteamvrSafeMode,
                SteamvrFakeSensor = SteamvrFakeSensorEnabled,
                SteamvrDisplayMode = SteamvrDisplayMode,
                UseLegacyProfile = useLegacyProfile,
                Codec = (EnableHEVC ? EncoderCodec.HEVC : EncoderCodec.H264)
            };
        }

        /// <summary>
        /// Replaces both resolution lists with the standard sizes that fit within the phone's
        /// reported 60 and 30 FPS limits, sets the bitrate cap, and builds the text describing the
        /// phone. It does not change the selected resolution or bitrate.
        /// </summary>
        private void ApplyPhoneMaxValues() {
            if (LastPhoneRegInfo == null)
                return;

            var caps = LastPhoneRegInfo.Value.PhoneDecoderCapabilities;
            var res60 = new Point(caps.Width60, caps.Height60);
            var res30 = new Point(caps.Width30, caps.Height30);
            string phoneName = LastPhoneRegInfo.Value.PhoneName;

            // Converts bits per second to whole Mbps by dividing by 1024 twice; for example,
            // 20971520 gives 20, and 25000000 gives 23 because the fraction is dropped.
            MaxBitrateMbps = (caps.MaximumBitrate / 1024 / 1024);

            AvailableResolutions60 = new List<Point>();
            AvailableResolutions30 = new List<Point>();

            // A size is added only when both its dimensions fit, largest first, so First() later
            // returns the best fit. For example, a 1600 x 900 limit yields 1408 x 792, 1280 x 720
            // and 1024 x 576.
            if (res60.X >= 1920 && res60.Y >= 1080)
                AvailableResolutions60.Add(new Point(1920, 1080));
            if (res60.X >= 1664 && res60.Y >= 936)
                AvailableResolutions60.Add(new Point(1664, 936));
            if (res60.X >= 1408 && res60.Y >= 792)
                AvailableResolutions60.Add(new Point(1408, 792));
            if (res60.X >= 1280 && res60.Y >= 720)
                AvailableResolutions60.Add(new Point(1280, 720));
            if(res60.X >= 1024 && res60.Y >= 576)
                AvailableResolutions60.Add(new Point(1024, 576));

            if (res30.X >= 1920 && res30.Y >= 1080)
                AvailableResolutions30.Add(new Point(1920, 1080));
            if (res30.X >= 1664 && res30.Y >= 936)
                AvailableResolutions30.Add(new Point(1664, 936));
            if (res30.X >= 1408 && res30.Y >= 792)
                AvailableResolutions30.Add(new Point(1408, 792));
            if (res30.X >= 1280 && res30.Y >= 720)
                AvailableResolutions30.Add(new Point(1280, 720));
            if (res30.X >= 1024 && res30.Y >= 576)
                AvailableResolutions30.Add(new Point(1024, 576));

            // Only the 30 FPS list gets a fallback; an empty 60 FPS list stays empty.
            if (AvailableResolutions30.Count == 0) {
                Logger.Warning("No resolutions reported for 30 FPS. Falling back to 720p.");
                AvailableResolutions30.Add(new Point(1280, 720));
            }

            PhoneSupportsText = string.Format("Your phone ({0}) reports it can support smooth playback at up to:", phoneName);

            if (AvailableResolutions60.Count > 0) {
                var r = AvailableResolutions60.First();
                // PadRight(4) widens each number to four characters so the 60 and 30 FPS rows line
                // up; both rows show the same bitrate cap.
                PhoneSupportsText += string.Format(
                    "\r\n{0} x {1} @ 60 FPS, {2} Mbps",
                    r.X.ToString().PadRight(4),
                    r.Y.ToString().PadRight(4),
                    MaxBitrateMbps
                );
            }

            if (AvailableResolutions30.Count > 0) {
                var r = AvailableResolutions30.First();
                PhoneSupportsText += string.Format(
                    "\r\n{0} x {1} @ 30 FPS, {2} Mbps",
                    r.X.ToString().PadRight(4),
                    r.Y.ToString().PadRight(4),
                    MaxBitrateMbps
                );
            }

            if (AvailableResolutions60.Count == 0 && AvailableResolutions30.Count == 0) {
                PhoneSupportsText = "<unrecognized configuration>, using default: 1280 x 720";
            }
            else {
                PhoneSupportsText += "\r\nThis may not be accurate. You can try other settings.";
            }
        }

        /// <summary>
        /// The encoder choice is written to the field directly, bypassing the hardware warnings of
        /// SelectedEncoder. VersionStamp 0 picks an encoder from detected hardware, stamps below 3
        /// other than 0 translate the old AllowNVENC and ForceIntelQS flags, and 3 or above uses
        /// the saved PrefEncoder.
        /// </summary>
        private void LoadPreferences() {
            if (File.Exists("Config/vridgeQuality.cfg")) {
                var encSettings = JsonConvert.DeserializeObject<EncoderSettings>(File.ReadAllText("Config/vridgeQuality.cfg"));

                if (encSettings.VersionStamp == 0) {
                    SelectPreferredEncoder();
                }
                else if (encSettings.VersionStamp < 3) {
                    Logger.Debug("Migrating old encoder config to new structure.");
                    if (encSettings.AllowNVENC == true) {
                        this.selectedEncoder = EncoderType.NVENC;
                        Logger.Debug("Selecting NVENC");
                    }
                    else if (encSettings.ForceIntelQS == true) {
                        this.selectedEncoder = EncoderType.QS;
                        Logger.Debug("Selecting QS");
                    }
                    else { // NVENC == false, ForceIntelQS == false
                        this.selectedEncoder = EncoderType.AnyGpu;
                        Logger.Debug("Selecting AnyGPU");
                    }

                    // Only the loaded copy is updated; the file takes the new stamp when
                    // CreateAndLoad saves.
                    encSettings.VersionStamp = 3;
                }
                else {
                    this.selectedEncoder = encSettings.PrefEncoder;
                }

                Logger.Debug("Found saved quality settings: " + encSettings + ". Matching them to current phone.");
                // Each value is written only when it differs, because any write marks the preset
                // Custom; the saved preset name is restored directly afterwards.
                if (encSettings.BitrateMbps != BitrateMbps)
                    BitrateMbps = encSettings.BitrateMbps;
                if (encSettings.IsHalfFPS != IsHalfFPS)
                    IsHalfFPS = encSettings.IsHalfFPS;
                if (encSettings.Renderscale != Renderscale)
                    Renderscale = encSettings.Renderscale;

                // Compares with a tolerance because Point coordinates are doubles.
                if (Math.Abs(encSettings.Width - SelectedResolution.X) > 0.1 ||
                    Math.Abs(encSettings.Height - SelectedResolution.Y) > 0.1) {
                    SelectedResolution = new Point(encSettings.Width, encSettings.Height);
                }

                TrackingSource = encSettings.TrackingSource;
                // Written to the field because the property would apply that preset's values over
                // the ones just loaded.
                selectedPreset = encSettings.PresetName;
                this.IsAdvancedExpanded = encSettings.IsAdvancedExpanded;
                RaisePropertyChanged(() => IsAdvancedExpanded);
                this.IgnoreAutoAdjustments = encSettings.IgnoreAutoAdjustments;
                this.SteamvrSafeMode = encSettings.SteamvrWatchdog;
                this.SteamvrFakeSensorEnabled = encSettings.SteamvrFakeSensor;
                this.SteamvrDisplayMode = encSettings.SteamvrDisplayMode;
                this.useLegacyProfile = encSettings.UseLegacyProfile;
                // Set through the field to skip the setter's hardware warning and its switch to
                // the Media Foundation encoder.
                this.enableHEVC = encSettings.Codec == EncoderCodec.HEVC;
                RaisePropertyChanged(() => EnableHEVC);
            }
            else {
                SelectPreferredEncoder();
                // With no saved file the fake sensor starts enabled and the Medium preset values
                // remain.
                SteamvrFakeSensorEnabled = true;
            }
            RefreshEncoderSelection();
        }

        private void RefreshEncoderSelection() {
            RaisePropertyChanged(() => EncoderCheckedMF);
            RaisePropertyChanged(() => EncoderCheckedQS);
            RaisePropertyChanged(() => EncoderCheckedNVENC);
            RaisePropertyChanged(() => EncoderCheckedSoftware);
        }

        /// <summary>
        /// Prefers NVENC, then Quick Sync, then a Media Foundation encoder on AMD or NVIDIA, and
        /// falls back to software. The field is set directly, so no warning appears, and HEVC is
        /// turned off.
        /// </summary>
        private void SelectPreferredEncoder() {
            if (HardwareReporter.IsNvidiaWithNVENC) {
                selectedEncoder = EncoderType.NVENC;
            }
            else if (HardwareReporter.IsIntelHDWithQS) {
                selectedEncoder = EncoderType.QS;
            }
            else if (HardwareReporter.HasAMDMFT || HardwareReporter.HasNVIDIAMFT) {
                selectedEncoder = EncoderType.AnyGpu;
            }
            else {
                selectedEncoder = EncoderType.Software;
            }

            EnableHEVC = false;
            Logger.Debug("Default encoder selected: " + selectedEncoder);
        }

        /// <summary>
        /// Names are matched exactly. Each preset sets the bitrate, the resolution and full frame
        /// rate, and each of those writes marks the preset Custom until SelectedPreset stores the
        /// name.
        /// </summary>
        private void SetPresetValues(string value) {
            if (value == "Custom") 
                return;

            if (value == "Very High") {
                BitrateMbps = PresetVeryHigh.BitrateMbps;
                SelectedResolution = new Point(PresetVeryHigh.Width, PresetVeryHigh.Height);
                IsHalfFPS = PresetVeryHigh.IsHalfFPS;
            }
            if (value == "High") {
                BitrateMbps = PresetHigh.BitrateMbps;
                SelectedResolution = new Point(PresetHigh.Width, PresetHigh.Height);
                IsHalfFPS = PresetHigh.IsHalfFPS;
            }
            if (value == "Medium") {
                BitrateMbps = PresetMedium.BitrateMbps;
                SelectedResolution = new Point(PresetMedium.Width, PresetMedium.Height);
                IsHalfFPS = PresetMedium.IsHalfFPS;
            }
            if (value == "Low") {
                BitrateMbps = PresetLow.BitrateMbps;
                SelectedResolution = new Point(PresetLow.Width, PresetLow.Height);
                IsHalfFPS = PresetLow.IsHalfFPS;
            }
        }
    }
}
