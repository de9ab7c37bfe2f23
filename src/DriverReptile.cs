/*
 * Builds the list of drivers to fetch from one parameter file. GetDriverInfos reads the JSON named
 * by the class attribute from the current type folder, fills in the BIOS SKU and language code,
 * and posts it to the HOTA address. For each returned component that is in the configured
 * components, it reads filelist.xml for size, SHA-256 and address, and falls back to the
 * component's reserve address. DriverReptileA overrides the per-component step to read one
 * Version.xml that lists several packages. An empty list means nothing to fetch; null means a stop
 * or a logged failure.
 */
using System.Collections.Generic;
using System.Xml;
using DriverDownloader.utils;
using System.Reflection;
using DriverDownloader.Config;

namespace DriverDownloader
{
	[DriverReptile("param.json", 2)]
	public class DriverReptile
	{
		public List<DriverInformation> GetDriverInfos()
		{
			// The attribute is read from the runtime type, so a subclass uses its own file name.
			gConfigName = GetType().GetCustomAttribute<DriverReptileAttribute>().gConfigName;

			string jsonText;
			string ioErrMsg;
			// A missing, unreadable or empty file is not an error: it gives an empty list and the
			// run goes on.
			if (!IOUtil.ReadContent(AppConfig.sgCFG.gCurTypeDirPath + "\\" + gConfigName, out jsonText, out ioErrMsg) || jsonText.IsNullOrEmptyEx())
			{
				LogUtil.Info($"skip downloading {gConfigName}: content is empty");
				return new List<DriverInformation>();
			}

			JsonObject json;
			if (!JsonObject.TryParseJson(jsonText, out json))
			{
				return null;
			}
			// Both keys must already exist; their values are replaced before posting.
			if (json == null || !json.ContainsKey("rules") || !json["rules"].ContainsKey("C_version") || !json["rules"].ContainsKey("Language"))
			{
				LogUtil.Error($"failed to load components in param json file");
				return null;
			}
			string sku = CountryCodeUtil.GetSkuNumberFromBios();
			if (sku == null)
			{
				LogUtil.Error($"failed to get SKU");
				return null;
			}
			json["rules"]["C_version"] = sku;
			json["rules"]["Language"] = CountryCodeUtil.GetLanguageCountryCode();
			jsonText = json.ToJson();

			JsonObject components;
			string errMsg;
			if (!GetComponents(jsonText, out components, out errMsg))
			{
				// A failed post during a stop returns null without an error log.
				if (TaskDownload.StopDownload())
				{
					return null;
				}

				LogUtil.Error($"failed to load components in {gConfigName}: {errMsg}");
				return null;
			}
			// A reply with status "1" comes back with components null, so it lands here as an
			// empty list.
			if (components == null || components.count == 0)
			{
				LogUtil.Info($"skip downloading {gConfigName}: components is empty");
				return new List<DriverInformation>();
			}

			return GetDriverInfos(components);
		}

		/// <summary>
		/// Posts up to three times and ends early on success or on a stop. Status "1" succeeds with
		/// no components, "0" requires a components array, and any other value is a rejection.
		/// </summary>
		internal static bool GetComponents(string postData, out JsonObject components, out string errMsg)
		{
			components = null;
			errMsg = "";

			HttpResult hr = HttpResult.Succeed();
			for (int i = 0; i < 3; ++i)
			{
				if (TaskDownload.StopDownload())
				{
					return false;
				}

				hr = HttpUtil.PostJsonSync(AppConfig.sgConfig.GetCompleteHotaUrl(), postData);
				if (hr.isSuccess)
				{
					break;
				}
			}
			if (!hr.isSuccess)
			{
				errMsg = hr.errMsg;
				return false;
			}

			JsonObject json;
			if (!JsonObject.TryParseJson(hr.data.StringFromUTF8Ex(), out json))
			{
				errMsg = "failed to read response of components";
				return false;
			}
			string status;
			if (!JsonObject.TryGetString(json, "status", out status))
			{
				errMsg = "failed to read status in response of components";
				return false;
			}
			if (status == "1")
			{
				return true;
			}
			else if (status != "0")
			{
				errMsg = "request of components is rejected";
				return false;
			}

			if (!JsonObject.TryGetArray(json, "components", out components))
			{
				errMsg = "failed to read components";
				return false;
			}

			return true;
		}

		/// <summary>
		/// One failing component drops the whole list; components missing from the configuration
		/// come back as null and are skipped.
		/// </summary>
		protected virtual List<DriverInformation> GetDriverInfos(JsonObject components)
		{
			List<DriverInformation> list = new List<DriverInformation>();

			foreach (JsonObject info in components)
			{
				if (TaskDownload.StopDownload())
				{
					return null;
				}

				DriverInformation di;
				string errMsg;
				if (!GetDriverInfo(info, out di, out errMsg))
				{
					LogUtil.Error($"failed to load driver: {errMsg}");
					return null;
				}
				if (di != null)
				{
					list.Add(di);
					LogUtil.Info($"succeed to load driver of {di.gAppName}");
				}
			}

			LogUtil.Info($"completed to load drivers in {gConfigName}");
			return list;
		}

		/// <summary>
		/// A filelist with any url element holds an absolute address and takes the
		/// GetDriverInfoNewA path. Otherwise update.zip under the base address is used. If that
		/// filelist lacks a usable update.zip entry, the reserve filelist is read instead and its
		/// zip address goes into gUrlBackup.
		/// </summary>
		bool GetDriverInfo(JsonObject component, out DriverInformation driverInfo, out string errMsg)
		{
			string url;
			XmlDocument doc;
			if (!ReadBaseInfo(component, out url, out doc, out driverInfo, out errMsg))
			{
				return false;
			}
			if (driverInfo == null)
			{
				return true;
			}

			if (doc.GetElementsByTagName("url").Count > 0)
			{
				return GetDriverInfoNewA(doc, driverInfo, out errMsg);
			}

			if (GetDriverInfoNotForA(doc, driverInfo, out errMsg))
			{
				driverInfo.gUrl = url.CombineEx("full/update.zip");
				return true;
			}

			string reserveUrl;
			if (!JsonObject.TryGetString(component, "reserveUrl", out reserveUrl) || reserveUrl.IsNullOrEmptyEx())
			{
				// 没有备用链接了
				return false;
			}

			// 备用链接
			reserveUrl = reserveUrl.ReplaceToHttpsEx().CombineEx(url.RequestActionEx());
			if (!XmlUtil.TryParseXmlFromUrl(reserveUrl.CombineEx("full/filelist.xml"), out doc, out errMsg))
			{
				return false;
			}
			if (!GetDriverInfoNotForA(doc, driverInfo, out errMsg))
			{
				return false;
			}
			driverInfo.gUrlBackup = reserveUrl.CombineEx("full/update.zip");

			return true;
		}

		/// <summary>
		/// Reads only the first remotefile node, or the first file node when there is no remotefile
		/// node. That node must name update.zip and carry a valid url, a non-empty sha256 and a
		/// positive size. This path does not set gCheckDigtitalSignature.
		/// </summary>
		bool GetDriverInfoNewA(XmlDocument doc, DriverInformation info, out string errMsg)
		{
			XmlNodeList nodeList = doc.GetElementsByTagName("remotefile");
			if (nodeList.Count == 0) 
			{ 
				nodeList=doc.GetElementsByTagName("file");
			}
			if (nodeList.Count == 0 || nodeList[0]==null)
			{
				errMsg = "failed to find remotefile or file node in filelist.xml";
				return false;
			}
			XmlNode node = nodeList[0];
			
			XmlElement sPathEle = node["spath"];
			if (sPathEle == null || sPathEle.InnerText != "update.zip")
			{
				errMsg = "failed to read spath in filelist.xml";
				return false;
			}

			XmlElement urlEle = node["url"];
			if (urlEle == null || !urlEle.InnerText.IsUrlEx())
			{
				errMsg = "failed to read url in filelist.xml";
				return false;
			}

			XmlElement sha256Ele = node["sha256"];
			if (sha256Ele == null || sha256Ele.InnerText.IsNullOrEmptyEx())
			{
				errMsg = "failed to read sha256 in filelist.xml";
				return false;
			}

			XmlElement sizeEle = node["size"];
			if (sizeEle == null || sizeEle.InnerText.ToIntEx() <= 0)
			{
				errMsg = "failed to read size in filelist.xml";
				return false;
			}

			errMsg = "";
			info.gUrl = urlEle.InnerText;
			info.gSha256 = sha256Ele.InnerText;
			info.gSize = sizeEle.InnerText.ToIntEx();
			return true;
		}

		/// <summary>
		/// The first node naming update.zip decides. A missing sha256 or size there ends the scan
		/// with that message, and finding no such node leaves the spath message. Success turns on
		/// the certificate check.
		/// </summary>
		internal static bool GetDriverInfoNotForA(XmlDocument doc, DriverInformation info, out string errMsg)
		{
			XmlNodeList nodeList = doc.GetElementsByTagName("remotefile");
			if (nodeList.Count == 0)
			{
				nodeList = doc.GetElementsByTagName("file");
			}

			errMsg = "failed to read spath in filelist.xml";
			foreach (XmlNode node in nodeList)
			{
				XmlElement sPathEle = node["spath"];
				if (sPathEle == null || sPathEle.InnerText != "update.zip")
				{
					continue;
				}
				
				XmlElement sha256Ele = node["sha256"];
				if (sha256Ele == null || sha256Ele.InnerText.IsNullOrEmptyEx())
				{
					errMsg = "failed to read sha256 in filelist.xml";
					break;
				}

				XmlElement sizeEle = node["size"];
				if (sizeEle == null || sizeEle.InnerText.ToIntEx() <= 0)
				{
					errMsg = "failed to read size in filelist.xml";
					break;
				}

				errMsg = "";
				info.gSha256 = sha256Ele.InnerText;
				info.gSize = sizeEle.InnerText.ToIntEx();
				info.gCheckDigtitalSignature = true;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true with driverInfo null for a component id not in the configuration, which
		/// callers treat as skip. If the https filelist cannot be read, the reserve address is
		/// tried, and on success it replaces url, so later addresses are built from it.
		/// </summary>
		bool ReadBaseInfo(JsonObject component, out string url, out XmlDocument doc, out DriverInformation driverInfo, out string errMsg)
		{
			url = "";
			doc = null;
			driverInfo = null;
			errMsg = "";

			int componentID;
			if (!JsonObject.TryGetInt(component, "componentID", out componentID))
			{
				errMsg = "failed to read componentID of the component";
				return false;
			}
			if (!AppConfig.sgCFG.gComponents.ContainsKey(componentID))
			{
				return true;
			}

			if (!JsonObject.TryGetString(component, "url", out url) || !url.IsUrlEx())
			{
				errMsg = "failed to read url of the component";
				return false;
			}
			url = url.ReplaceToHttpsEx();

			if (!XmlUtil.TryParseXmlFromUrl(url.CombineEx("full/filelist.xml"), out doc, out errMsg))
			{
				string reserveUrl;
				if (!JsonObject.TryGetString(component, "reserveUrl", out reserveUrl) || reserveUrl.IsNullOrEmptyEx())
				{
					return false;
				}

				reserveUrl = reserveUrl.ReplaceToHttpsEx().CombineEx(url.RequestActionEx());
				if (!XmlUtil.TryParseXmlFromUrl(reserveUrl.CombineEx("full/filelist.xml"), out doc, out errMsg))
				{
					return false;
				}
				url = reserveUrl;
			}

			ComponentInformation ci = AppConfig.sgCFG.gComponents[componentID];
			driverInfo = new DriverInformation()
			{
				gGroupID = ci.gGroupID,
				gComponentID = ci.gComponentID,
				gAppName = ci.gPackageName,
			};
			return true;
		}

		/// <summary>
		/// Set at each GetDriverInfos call and used in log lines.
		/// </summary>
		protected string gConfigName="";
	}

	[DriverReptileAttribute("paramOfA.json", 1)]
	public class DriverReptileA : DriverReptile
	{
		/// <summary>
		/// Only the first component's url is used; its full/Version.xml lists every package. Empty
		/// components never reach here because the base class returns first.
		/// </summary>
		protected override List<DriverInformation> GetDriverInfos(JsonObject components)
		{
			if (TaskDownload.StopDownload())
			{
				return null;
			}

			string url;
			if (!JsonObject.TryGetString(components[0], "url", out url) || !url.IsUrlEx())
			{
				LogUtil.Error($"failed to read url of the component");
				return null;
			}
			url = url.ReplaceToHttpsEx();

			XmlDocument doc;
			string errMsg;
			if (!XmlUtil.TryParseXmlFromUrl(url.CombineEx("full/Version.xml"), out doc, out errMsg))
			{
				LogUtil.Error($"failed to load Version.xml: {errMsg}");
				return null;
			}

			return GetDriverInfos(url, doc);
		}

		/// <summary>
		/// Each root child needs an id and a url; a child without them, or with an id that is not
		/// configured, is skipped. A bad url or an unreadable {package}_filelist.xml drops the
		/// whole list. The address comes from Version.xml, and sha256 and size come from the
		/// package filelist.
		/// </summary>
		List<DriverInformation> GetDriverInfos(string url, XmlDocument xml)
		{
			List<DriverInformation> list = new List<DriverInformation>();

			foreach (XmlElement node in xml.DocumentElement.ChildNodes)
			{
				if (TaskDownload.StopDownload())
				{
					return null;
				}

				XmlNodeList idList = node.GetElementsByTagName("id");
				XmlNodeList urlList = node.GetElementsByTagName("url");
				if (idList.Count == 0 || urlList.Count == 0)
				{
					continue;
				}

				int id = idList[0].InnerText.ToIntEx();
				if (!AppConfig.sgCFG.gComponents.ContainsKey(id))
				{
					continue;
				}
				ComponentInformation ci = AppConfig.sgCFG.gComponents[id];

				if (!urlList[0].InnerText.IsUrlEx())
				{
					LogUtil.Error($"failed to read url of the component in {ci.gPackageName}");
					return null;
				}

				string xmlUrl = url.CombineEx($"full/{ci.gPackageName}_filelist.xml");
				string sha256;
				int size;
				if (!ReadFileList(xmlUrl, out sha256, out size))
				{
					LogUtil.Error($"failed to read sha256 or size of the component in {ci.gPackageName}");
					return null;
				}

				if (TaskDownload.StopDownload())
				{
					return null;
				}

				DriverInformation di = new DriverInformation()
				{
					gGroupID = ci.gGroupID,
					gComponentID = ci.gComponentID,
					gAppName = ci.gPackageName,
					gSize = size,
					gUrl = urlList[0].InnerText.ReplaceToHttpsEx(),
					gSha256 = sha256,
				};
				list.Add(di);
				LogUtil.Info($"succeed to load driver of {di.gAppName}");
			}

			LogUtil.Info($"completed to load drivers in {gConfigName}");
			return list;
		}

		/// <summary>
		/// The first node naming update.zip must carry a non-empty sha256 and a positive size;
		/// otherwise this returns false with empty outputs.
		/// </summary>
		bool ReadFileList(string xmlUrl, out string sha256, out int size)
		{
			sha256 = "";
			size = 0;

			XmlDocument doc;
			string errMsg;
			if (!XmlUtil.TryParseXmlFromUrl(xmlUrl, out doc, out errMsg))
			{
				return false;
			}
			XmlNodeList nodeList = doc.GetElementsByTagName("remotefile");
			if (nodeList.Count == 0) 
			{ 
				nodeList=doc.GetElementsByTagName("file");
			}
			foreach (XmlNode node in nodeList)
			{
				XmlElement sPathEle = node["spath"];
				if (sPathEle == null || sPathEle.InnerText != "update.zip")
				{
					continue;
				}

				XmlElement sha256Ele = node["sha256"];
				if (sha256Ele == null)
				{
					break;
				}
				if (sha256Ele.InnerText.IsNullOrEmptyEx())
				{
					break;
				}

				XmlElement sizeEle = node["size"];
				if (sizeEle == null)
				{
					break;
				}
				if (sizeEle.InnerText.ToIntEx() <= 0)
				{
					break;
				}

				sha256 = sha256Ele.InnerText;
				size = sizeEle.InnerText.ToIntEx();
				return true;
			}
			return false;
		}
	}
}
