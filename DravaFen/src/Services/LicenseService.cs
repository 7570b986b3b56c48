using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using DravaFen.Models;

namespace DravaFen.Services
{
    /// <summary>
    /// The licences of this machine and the one the program runs under. A licence counts as valid
    /// while it has not expired: one without an expiration always, one with an expiration until
    /// that time, and only while the system log shows that the clock has not already been past
    /// its day.
    /// </summary>
    public class LicenseService : ObservableObject
    {
        private readonly List<LicenseInfo> licenses;
        private LicenseInfo selectedLicense;

        /// <summary>
        /// Reads the licences that the licence runtime holds. The runtime is not part of this
        /// build, so no licence is found and the program starts without channels.
        /// </summary>
        public LicenseService() : this(Enumerable.Empty<LicenseInfo>())
        {
        }

        /// <summary>
        /// Takes the licences read from the licence runtime.
        /// </summary>
        public LicenseService(IEnumerable<LicenseInfo> licenses)
        {
            this.licenses = licenses.ToList();
        }

        public LicenseInfo SelectedLicense
        {
            get => selectedLicense;
            private set => Set(ref selectedLicense, value);
        }

        /// <summary>
        /// Worked out again on every read, so a licence that expires while the program runs drops
        /// out.
        /// </summary>
        public IEnumerable<LicenseInfo> ValidLicenses => licenses.Where(IsValid).ToList();

        public void SelectLicense(LicenseInfo license)
        {
            SelectedLicense = license;
        }

        private static bool IsValid(LicenseInfo license)
        {
            if (license == null) return false;
            if (license.Expiration == default) return true;

            return DateTime.Now <= license.Expiration && !ClockManipulationDetector.WasClockManipulated(license.Expiration);
        }
    }
}
