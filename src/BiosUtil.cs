/*
 * Reads hardware identity strings through WMI: the BIOS serial number, the MAC address of an
 * IP-enabled network adapter, and the product name. GetModel takes the text before the first
 * hyphen of that product name. Each reader returns the first value from its query that passes
 * IsNullOrEmptyEx. It gives an empty string when the collection is null or nothing qualifies, so
 * callers see "" for an unknown value.
 */
using System;
using System.Management;

namespace DriverDownloader
{
    public static class BiosUtil
    {
        /// <summary>
        /// biosserialnumber
        /// </summary>
        /// <returns></returns>
        public static string GetSN()
        {
            using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("Select * From Win32_BIOS"))
            {
                ManagementObjectCollection collection = objectSearcher.Get();
                if (collection == null)
                {
                    return "";
                }
                foreach (ManagementBaseObject item in collection)
                {
                    // The try covers each instance on its own, so an instance whose property is
                    // null, which makes ToString throw, is skipped and the loop moves on to the
                    // next one.
                    try
                    {
                        string sn = item["SerialNumber"].ToString().Trim();
                        if (!sn.IsNullOrEmptyEx())
                        {
                            return sn;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return "";
        }

        public static string GetMacAddress()
        {
            using (ManagementClass adapterClass = new ManagementClass("Win32_NetworkAdapterConfiguration"))
            {
                ManagementObjectCollection collection = adapterClass.GetInstances();
                if (collection == null)
                {
                    return "";
                }
                foreach (ManagementBaseObject item in collection)
                {
                    try
                    {
                        // Convert.ToBoolean on a null property gives false, so adapters without
                        // IPEnabled are skipped too. The first enabled adapter with a non-empty
                        // MacAddress wins, in the order WMI enumerates them.
                        if (!Convert.ToBoolean(item["IPEnabled"]))
                        {
                            continue;
                        }

                        string macAddr = item["MacAddress"].ToString().Trim();
                        if (!macAddr.IsNullOrEmptyEx())
                        {
                            return macAddr;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return "";
        }

        public static string GetMachineType()
        {
            using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("Select * From Win32_ComputerSystemProduct"))
            {
                ManagementObjectCollection collection = objectSearcher.Get();
                if (collection == null)
                {
                    return "";
                }
                foreach (ManagementBaseObject item in collection)
                {
                    try
                    {
                        // Unlike GetSN, the untrimmed name is tested and trimming happens only on
                        // return.
                        string modelType = item["Name"].ToString();
                        if (!modelType.IsNullOrEmptyEx())
                        {
                            return modelType.Trim();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return "";
        }

        public static string GetModel()
        {
            string machineType = GetMachineType();
            if (!machineType.IsNullOrEmptyEx())
            {
                // Only the text before the first hyphen is kept. A name such as "AB12-W19" gives
                // "AB12", while a name without a hyphen, or an empty name, gives "". A name
                // starting with a hyphen also gives "", since Substring(0, 0) is empty.
                if (machineType.IndexOf("-") == -1)
                {
                    return "";
                }
                else
                {
                    return machineType.Substring(0, machineType.IndexOf("-"));
                }
            }
            return "";
        }
    }
}
