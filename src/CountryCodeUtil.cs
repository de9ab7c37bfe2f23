/*
 * Works out the purchase region and the display language the program uses. The region comes from
 * the first OEM string reported by WMI's Win32_ComputerSystem and, failing that, from the Name
 * value under the current user's Geo registry key. It is computed once into gCountryCode when the
 * class is first touched. The application language is reduced to zh-CN, ru-RU or en-US, and it
 * picks the localized machine name and the instruction and agreement file names.
 * gLanguageCountryMap turns a region into a culture name, with zh-CN as the fallback.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace DriverDownloader
{
    internal class CountryCodeUtil
    {
        // 可见用户购买的国家集合
        public static HashSet<string> gCountrySet = new HashSet<string>
        {
            "CN", "JP", "PH", "MY", "ID", "TH", "AE", "ZA", "SA", "EG", "MX", "CO", "TR", "PL", "FR", "DE", "IT", "ES", "RU"
        };

        /// <summary>
        /// Set once by the static initializer, so a region change during the run is not seen here.
        /// It is null when neither the OEM string nor the registry gives a value.
        /// </summary>
        public static string gCountryCode { get; private set; } = GetCountry();

        // default value 
        public static Dictionary<string, string> gLanguageCountryMap
            = new Dictionary<string, string>
            {
                { "CN", "zh-CN" },
                { "JP", "ja-JP" },
                { "PH", "en-PH" },
                { "MY", "ms-MY" },
                { "ID", "id-ID" },
                { "TH", "th-TH" },
                { "AE", "ar-AE" },
                { "ZA", "en-ZA" },
                { "SA", "ar-SA" },
                { "EG", "ar-EG" },
                { "MX", "es-MX" },
                { "CO", "es-CO" },
                { "TR", "tr-TR" },
                { "PL", "pl-PL" },
                { "FR", "fr-FR" },
                { "DE", "de-DE" },
                { "IT", "it-IT" },
                { "ES", "es-ES" },
                { "RU", "ru-RU" },
            };

        /// <summary>
        /// Captured once at startup; the methods below call GetApplicationDisplayLanguage again
        /// instead of reading this property.
        /// </summary>
        public static string gLanguageCountryCode { get; private set; } = GetApplicationDisplayLanguage();

        public static string GetCountry()
        {
            string subKey = "Control Panel\\International\\Geo";

            // The OEM region wins; the registry is read only when that result is null, empty or
            // whitespace.
            string region = GetCountryFromBios();
            if (!string.IsNullOrWhiteSpace(region))
            {
                return region;
            }

            return GetCountryFromReg(subKey, "Name");
        }

        public static string GetCountryFromReg(string subKey, string key)
        {
            string region = null;

            // A missing key gives null. Otherwise the value is turned into text with ToString, and
            // the key is closed before returning.
            RegistryKey localKey = Registry.CurrentUser.OpenSubKey(subKey);

            if (localKey != null)
            {
                region = localKey.GetValue(key)?.ToString();
                localKey.Close();
            }
            return region;
        }

        public static string GetCountryFromBios()
        {
            using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("Select * From Win32_ComputerSystem"))
            {
                ManagementObjectCollection collection = objectSearcher.Get();
                if (collection == null)
                {
                    return null;
                }

                foreach (ManagementBaseObject item in collection)
                {
                    // The property list is searched by name first, so the indexer is read only
                    // when OEMStringArray exists. Only the first instance that has it is used,
                    // even when its array is empty.
                    foreach (PropertyData data in item.Properties)
                    {
                        if (data.Name.Equals("OEMStringArray"))
                        {
                            // The as cast yields null for a value that is not a string array,
                            // which is handled like an empty array.
                            string[] oemInfoArr = item["OEMStringArray"] as string[];
                            if (oemInfoArr == null || oemInfoArr.Length < 1)
                            {
                                return null;
                            }
                            string oem = oemInfoArr[0].Trim();
                            //OEM ex:[NK_CFG]HPK_CFG[-]CN[_]PTJ1[-]S10J[-]1.0
                            if (oem.Length < 20)
                            {
                                return null;
                            }
                            // Only the first OEM string is used. The region is its characters at
                            // indexes 18 and 19, and strings shorter than 20 characters give null.
                            return oem.Substring(18, 2);  // 返回从OEM中提取的地区编码
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// 根据用户购买国家查找对应的系统语言
        /// </summary>
        /// <returns></returns>
        public static string GetLanguageCountryCode()
        {
            string countryCode = GetCountry();
            // GetCountry runs again here, repeating the WMI query, instead of using gCountryCode.
            // The null test comes first because ContainsKey throws on a null key. For example "FR"
            // gives "fr-FR", while "US" or null gives "zh-CN".
            if (countryCode == null || !gLanguageCountryMap.ContainsKey(countryCode))
            {
                return "zh-CN";
            }
            return gLanguageCountryMap[countryCode];
        }

        public static string GetSkuNumberFromBios()
        {
            using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("Select * From Win32_ComputerSystem"))
            {
                ManagementObjectCollection collection = objectSearcher.Get();
                if (collection == null)
                {
                    return null;
                }

                foreach (ManagementBaseObject item in collection)
                {
                    foreach (PropertyData data in item.Properties)
                    {
                        if (data.Name.Equals("SystemSKUNumber"))
                        {
                            // Returns the first instance's SystemSKUNumber, or null when the
                            // property is absent or is not a string.
                            return item["SystemSKUNumber"] as string;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 获取系统语言
        /// </summary>
        /// <returns></returns>
        public static string GetSystemDisplayLanguage()
        {
            return CultureInfo.CurrentUICulture.ToString();
        }

        /// <summary>
        /// 获取应用支持语言
        /// </summary>
        /// <returns></returns>
        public static string GetApplicationDisplayLanguage()
        {
            string systemCode = GetSystemDisplayLanguage();

            // The comparison is exact, so every other culture, "en-GB" and "ja-JP" alike, becomes
            // "en-US".
            if (systemCode != "zh-CN" && systemCode != "ru-RU")
            {
                return "en-US";
            }

            return systemCode;
        }
        
        /// <summary>
        /// 获取对应语言的机器型号名
        /// </summary>
        /// <returns></returns>
        public static string GetTypeNameByLanguage(string typeName)
        {
            string lang = CountryCodeUtil.GetApplicationDisplayLanguage();
            var machineObj = AppConfig.sgConfig.GetMachineList();

            // The result of GetMachineList is indexed by type name and then by language. The
            // unchanged typeName comes back when the list, the type or the language entry is
            // missing.
            if (machineObj == null || !machineObj.ContainsKey(typeName) || !machineObj[typeName].ContainsKey(lang))
            {
                return typeName;
            }

            return machineObj[typeName][lang].ToString(); 
        }
        
        /// <summary>
        /// 对应语言的免责声明
        /// </summary>
        /// <returns></returns>
        public static string GetInstruction()
        {
            // With three possible languages the name is one of three, such as
            // "InstructionsForUse-ru-RU.pdf"; GetUserAgreement builds names like "Terms-en-US.htm"
            // the same way.
            return "InstructionsForUse-" + GetApplicationDisplayLanguage() + ".pdf";
        }
        
        /// <summary>
        /// 对应语言的使用者协议
        /// </summary>
        /// <returns></returns>
        public static string GetUserAgreement()
        {
            return "Terms-" + GetApplicationDisplayLanguage() + ".htm";
        }
    }
}
