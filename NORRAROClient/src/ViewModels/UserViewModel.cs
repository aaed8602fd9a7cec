/*
 * A view model that wraps a user record for binding, raising change notifications and running some
 * validators as fields are edited, and saving or loading that record as JSON. It also owns the
 * user's premium-service list. That list is filled on a background task: when online, the server's
 * signed message is fetched and stored machine-encrypted on disk; in both online and offline mode,
 * the stored file is then read back, checked, and used. Subscribers learn when that attempt ends
 * through PremiumStatusUpdated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using NORRARO.WebAPI.Contracts.DTO.Responses.Premium;
using NORRAROClient.Helpers;
using NORRAROClient.Validation;
using NORRAROClient.Vridge;
using SignedMessageEx = NORRARO.WebAPI.Contracts.DTO.Responses.SignedMessage;
using PremiumServiceType = NORRARO.Shared.Config.PremiumServiceType;

namespace NORRAROClient.ViewModels
{
    /// <summary>
    /// This class wraps <see cref="UserInfoDTO" />.
    /// </summary>
    [SuppressMessage("ReSharper", "ExplicitCallerInfoArgument")]
    public class UserViewModel : ViewModelBase
    {
        /// <summary>
        /// Name of the encrypted premium cache inside each per-user directory.
        /// </summary>
        public static readonly string PremiumFileName = "service.bin";

        #region user properties !! keep attribute with every property wrapper !!

        /// <summary>
        /// Only the wrapped DTO carries the user's data into the saved JSON; the wrapper properties
        /// below are JsonIgnore so that nothing is written twice.
        /// </summary>
        [JsonProperty]
        public UserInfoDTO User { get; set; }

        [JsonIgnore]
        public string Email {
            get => User.Email;
            set {
                // Leading and trailing spaces are removed before storing, so a null value throws
                // here instead of being stored.
                User.Email = value.Trim();
                RaisePropertyChanged(() => Email);
            }
        }

        [JsonIgnore]
        public string Nickname {
            get => User.DisplayName;
            set {
                User.DisplayName = value;
                RaisePropertyChanged(() => Nickname);
            }
        }

        /// <summary>
        /// Kept only in the view model and never copied to User; it is JsonIgnore, so it is left
        /// out of local saves.
        /// </summary>
        private string password;

        [JsonIgnore]
        public string Password {
            get => password;
            set {
                password = value;
                RaisePropertyChanged(() => Password);
            }
        }

        [JsonIgnore]
        public string Name {
            get => User.Name;
            set {
                User.Name = value;
                RaisePropertyChanged(() => Name);
            }
        }

        [JsonIgnore]
        public string LastName {
            get => User.LastName;
            set {
                User.LastName = value;
                RaisePropertyChanged(() => LastName);
            }
        }

        [JsonIgnore]
        public string Address {
            get => User.Address;
            set {
                User.Address = value;
                RaisePropertyChanged(() => Address);
            }
        }

        [JsonIgnore]
        public string Phone {
            get => User.Phone; 
            set {
                User.Phone = value;
                // The value is stored before the validator runs, so an invalid number is kept on
                // the DTO even when validation rejects it.
                PhoneValidator.Validate(User.Phone);
                RaisePropertyChanged(() => Phone);
            }
        }

        [JsonIgnore]
        public string AvatarURL {
            get => User.AvatarURL; 
            set {
                User.AvatarURL = value;
                RaisePropertyChanged(() => AvatarURL);
            }
        }

        [JsonIgnore]
        public RegionInfo Country {
            get {
                RegionInfo r = null;

                // Null and "00" both mean no country; other codes go to RegionInfo, which throws
                // ArgumentException for unknown codes, and that is mapped to null.
                if (User.CountryCode != null && User.CountryCode != "00")
                    try {
                        r = new RegionInfo(User.CountryCode);
                    }
                    catch (ArgumentException) {
                        // Possible if country code is not set
                        r = null;
                    }

                return r;
            }
            // Stores only the two-letter code, so reading Country returns a new RegionInfo built
            // from it.
            set => User.CountryCode = value.TwoLetterISORegionName;
        }

        [JsonIgnore]
        public DateTime BirthDate {
            get => User.DateOfBirth;
            set {
                User.DateOfBirth = value;

                BirthDateValidator.Validate(User.DateOfBirth);
                RaisePropertyChanged(() => BirthDate);
            }
        }

        [JsonIgnore]
        public DateTime BirthDateWithoutValidation {
            get => User.DateOfBirth;
            set {
                User.DateOfBirth = value;
                // Raises the BirthDate notification so controls bound to the validated property
                // still refresh after a silent update.
                RaisePropertyChanged(() => BirthDate);
            }
        }

        #endregion

        public event EventHandler PremiumStatusUpdated;

        [JsonIgnore]
        public bool ArePremiumServicesLoaded => arePremiumServicesLoaded;
        /// <summary>
        /// Set as soon as a load starts, not when it finishes, so repeated calls made while a load
        /// is running do nothing.
        /// </summary>
        [JsonIgnore] private bool arePremiumServicesLoaded = false;

        [JsonIgnore] private readonly List<PremiumServiceType> availablePremiumServices = new List<PremiumServiceType>();

        public UserViewModel(UserInfoDTO user)
        {
            User = user;
            // Starts the premium load on creation. Deserializing through LoadUserLocalData also
            // goes through this constructor, which Json.NET calls because no parameterless one
            // exists.
            LoadPremiumServicesAsync();
        }

        /// <summary>
        ///     Saves user specific data to file
        /// </summary>
        public void SaveUserLocally(string directoryPath, string fileName)
        {
            var filepath = Path.Combine(directoryPath, fileName);

            // Creates the directory if needed; File.WriteAllText then replaces any earlier save.
            Directory.CreateDirectory(directoryPath);

            var json = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings {
                PreserveReferencesHandling = PreserveReferencesHandling.All,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
            });

            File.WriteAllText(filepath, json);
        }
        
        /// <summary>
        ///     Loads user specific data from file
        /// </summary>
        public static UserViewModel LoadUserLocalData(string directoryPath, string fileName)
        {
            var filepath = Path.Combine(directoryPath, fileName);
            var json = File.ReadAllText(filepath);

            return JsonConvert.DeserializeObject<UserViewModel>(json);
        }

        /// <summary>
        /// Downloads or loads premium services in the background.
        /// </summary>
        internal void LoadPremiumServicesAsync(bool isReload = false)
        {
            // isReload bypasses the guard so a caller can force a fresh download and check.
            if (arePremiumServicesLoaded && !isReload)
                return;

            arePremiumServicesLoaded = true;

            Logger.Debug("Loading extended account info.");

            // Not awaited: callers return at once and must wait for PremiumStatusUpdated before
            // relying on IsPremiumServiceAvailable.
            Task.Run(() =>
                     {
                         // The email is used as a per-user directory name under the config
                         // directory; the cache file name is added later.
                         var filePath = Path.Combine(SettingsHelper.Instance.ConfigDirectory, Email);

                         if (!SettingsHelper.IsInOfflineMode)
                             try {
                                 // Blocks this worker thread on the request; any failure is
                                 // logged, and the code still goes on to try the local copy.
                                 var result = APIClientHelper.Instance.Client.Secure.GetMyPremiumServices(App.MachineId).Result;

                                 if (result.Type != SignedMessageEx.MessageType.SignedMessage)
                                     throw new InvalidOperationException("Unexpected data returned.");

                                 // Writes the encrypted copy to disk, so the filesystem read below
                                 // is the single path that fills the service list for both online
                                 // and offline modes.
                                 LoggedUserHelper.Instance.LoggedUser.UpdatePremiumDataFromServer(filePath, result);
                             }
                             catch (Exception ex) {
                                 Logger.Error("Could not load premium services from server.", ex);
                             }
                         else
                             Logger.Info("Offline mode - loading extended account data from local storage.");

                         try {
                             LoggedUserHelper.Instance.LoggedUser.LoadPremiumDataFromFilesystem(filePath);
                         }
                         catch (Exception ex) {
                             Logger.Error("Could not load premium services from local storage.", ex);

                             MessageBox.Show(
                                 "Could not load part of account data - some services may not be available. You can try relogging to see if it fixes the problem. If this problem persist - contact us (please attach files found in <CyvoVex directory>/Logs/)");
                         }
                         finally {
                             // Raised after success and after failure alike, on the worker thread,
                             // with null event args.
                             PremiumStatusUpdated?.Invoke(this, null);
                         }
                     });
        }
        
        public bool IsPremiumServiceAvailable(PremiumServiceType type) => availablePremiumServices.Contains(type);

        /// <summary>
        /// Serializes the whole signed message, signature included, so it can be checked again each
        /// time it is loaded. Encryption uses LocalMachine scope with fixed entropy, so the file
        /// can be read by accounts on this machine only.
        /// </summary>
        private void UpdatePremiumDataFromServer(string directoryPath, SignedMessageEx data)
        {
            var filePath = Path.Combine(directoryPath, PremiumFileName);
            var rawData = JsonConvert.SerializeObject(data);

            var encodedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(rawData), Consts.Entropy, DataProtectionScope.LocalMachine);

            Directory.CreateDirectory(directoryPath);
            File.WriteAllBytes(filePath, encodedData);
        }

        private bool LoadPremiumDataFromFilesystem(string directoryPath)
        {
            var filePath = Path.Combine(directoryPath, PremiumFileName);

            // A missing cache is not an error: nothing changes and false is returned.
            if (!File.Exists(filePath))
                return false;

            try {
                var encodedData = File.ReadAllBytes(filePath);
                var domainData = ProtectedData.Unprotect(encodedData, Consts.Entropy, DataProtectionScope.LocalMachine);

                var data = JsonConvert.DeserializeObject<SignedMessageEx>(Encoding.UTF8.GetString(domainData));

                // Each check deletes the cache before throwing, so the next online load fetches
                // new data instead of reusing a rejected file.
                if (!data.IsValid) {
                    File.Delete(filePath);
                    throw new System.Security.SecurityException("Signature not valid.");
                }

                var serviceSet = data.Extract<PremiumServiceSetDTO>();
                if (serviceSet.MachineId != App.MachineId) {
                    File.Delete(filePath);
                    throw new InvalidOperationException($"Hash {serviceSet.MachineId} != {App.MachineId}");
                }

                // Example: if revalidation is due at 10:00 UTC and the current time is 10:05 UTC,
                // the data counts as expired and is discarded.
                if (serviceSet.NeedsRevalidationAtUTC < DateTime.UtcNow) {
                    File.Delete(filePath);

                    throw new InvalidOperationException("Premium data has expired. Revalidation required.");
                }

                // The list is replaced only after every check passes, so a failed load leaves the
                // previous services in place.
                availablePremiumServices.Clear();
                foreach (var service in serviceSet.PremiumServices) {
                    availablePremiumServices.Add((PremiumServiceType) service.Type);
                    Logger.Debug("Found premium service: " + (PremiumServiceType) service.Type);
                }

                // Passes the still-encrypted bytes, not the decoded message.
                ExternalStatusTracker.SetServicesData(encodedData);
            }
            catch (Exception)
            {
                // Also covers decryption and parse failures, which have no delete of their own;
                // the exception is rethrown so the caller can log it and warn the user.
                File.Delete(filePath);
                throw;
            }

            return true;
        }
    }
}
