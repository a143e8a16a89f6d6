// Stand-in for the maker's licence library: the information of the loaded licence (ReactorLicenseInfo).
// The stand-in never loads a licence, so a new ReactorLicenseInfo describes "no licence": not loaded, no serial, no features.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Tabula.Licensing
{
    public class LicenseConfiguration
    {
        public bool trial;
        public bool trial_minutes;
        public int trial_days;
        public DateTime date_start;
        public DateTime date_expire;
        public List<string> features = new List<string>();
    }

    public class OrderData
    {
        public string customer_email;
    }

    public class DeviceData
    {
        public string LegacyHID;
    }

    public class ReactorLicenseInfo
    {
        public bool IsLicenseLoaded { get; private set; } = false;
        public string Serial { get; private set; }
        public string CustomerDescription { get; private set; }
        public LicenseConfiguration LicenseConfiguration { get; private set; } = new LicenseConfiguration();
        public OrderData OrderData { get; private set; } = new OrderData();
        public DeviceData DeviceData { get; private set; } = new DeviceData();

        public bool IsTrial() => IsLicenseLoaded && LicenseConfiguration.trial;

        public bool IsTrialMinutes() => IsTrial() && LicenseConfiguration.trial_minutes;

        public bool HasExpirationDate() => IsLicenseLoaded && LicenseConfiguration.date_expire != default;

        public bool HasExpirationDateExpired() => HasExpirationDate() && DateTime.Now > LicenseConfiguration.date_expire;

        public bool IsTrialExpired() => IsTrial() && HasExpirationDateExpired();

        // 0 is the first day of the trial
        public int getTrialDay() => IsTrial() ? (int)(DateTime.Now - LicenseConfiguration.date_start).TotalDays : 0;

        public int getTrialDays() => IsTrial() ? LicenseConfiguration.trial_days : 0;

        public int getRemainingTrialDays() => Math.Max(0, getTrialDays() - getTrialDay());

        // this machine's hardware id, to compare with the one the licence was issued for
        public string GetLegacyHID()
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
            return Convert.ToHexString(hash, 0, 8);
        }
    }
}
