/*
 * Turns collected device data into lists of uppercase tag strings. Each tag is a fixed prefix
 * followed by values normalized through chains of regex replacements that turn spaces and
 * punctuation into single underscores. CreateFullPayloadTags routes each query-result section, by
 * its key, to a private evaluator that reads rows as string dictionaries. The other public methods
 * build tags from payload fields, domain join state, HTTP content, port lists and server
 * certificates. Most methods catch any exception, log it through _logger and return the tags
 * gathered up to that point. CreateSystemUpdateTags also removes a tag from payload.Tags, so it
 * changes its input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.Converters;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Models.OsQuery;
using TelviVia.Agent.Core.Services.DeviceDomainInfo;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Services.Tag {
	/// <summary>
	/// Keeps no per-call state: every method builds and returns a fresh list, and only
	/// CreateSystemUpdateTags writes back into its argument.
	/// </summary>
	public class TagManager : ITagManager {
		#region Private Fields

		private readonly ILogger<TagManager> _logger;
		/// <summary>
		/// IsWindows on this service gates the system update, domain and security center tags, so
		/// other platforms get empty lists from those paths.
		/// </summary>
		private readonly IPlatformManager _platformManager;

		/// <summary>
		/// Captures the text after the first CN= in a distinguished name, up to the next comma; for
		/// a subject of CN=srv-01.local, O=Example the group is srv-01.local.
		/// </summary>
		private readonly Regex _serverCertificateSubjectRegex = new Regex("CN\\s*=\\s*([^,]+)");

		/// <summary>
		/// Captures the text after O= up to the next comma in the issuer name; it is applied with
		/// Match, so only the first occurrence is used.
		/// </summary>
		private readonly Regex _serverCertificateIssuerRegex = new Regex("O\\s*=\\s*([^,]+)");

		/// <summary>
		/// Finds the first KB followed by digits in an update title, with the digits in group 1;
		/// the match is case-sensitive, so a lowercase kb is not found.
		/// </summary>
		private readonly Regex _systemUpdatesKbRegex = new("KB(\\d+)");

		#endregion Private Fields

		#region Public Constructors

		public TagManager(ILogger<TagManager> logger, IPlatformManager platformManager) {
			_logger = logger;
			_platformManager = platformManager;
		}

		#endregion Public Constructors

		#region Public Methods

		/// <summary>
		/// Section keys must match exactly, and unknown keys are skipped. Each evaluator catches
		/// its own errors, and tags from different sections are appended in dictionary order with
		/// no de-duplication across sections.
		/// </summary>
		public List<string> CreateFullPayloadTags(FullPayload payload) {
			List<string> tags = new List<string>();

			foreach (KeyValuePair<string, OsQueryResult> entry in payload.QueryResults)
				switch (entry.Key) {
					case "SOFTWARES":
						tags.AddRange(EvaluateSoftware(entry.Value.Results));
						break;

					case "CERTIFICATE":
						tags.AddRange(EvaluateCertificate(entry.Value.Results));
						break;

					case "USB_DEVICE":
						tags.AddRange(EvaluateUsbDevices(entry.Value.Results));
						break;

					case "HARDWARE":
						tags.AddRange(EvaluateHardware(entry.Value.Results));
						break;

					case "IE_EXT":
						tags.AddRange(EvaluateBrowserExtensions(entry.Value.Results, "EBE"));
						break;

					case "CHROME_EXT":
						tags.AddRange(EvaluateBrowserExtensions(entry.Value.Results, "CBE"));
						break;

					case "FIREFOX_EXT":
						tags.AddRange(EvaluateBrowserExtensions(entry.Value.Results, "FBE"));
						break;

					case "WIFI":
						tags.AddRange(EvaluateWifi(entry.Value.Results));
						break;

					case "SYSTEM_UPDATES":
						tags.AddRange(EvaluateSystemUpdates(entry.Value.Results));
						break;

					case "ACTIVE_ADMIN_USERS":
						// Any row at all produces the single admin tag; the row contents are not
						// read.
						if (entry.Value.Results.Any())
							tags.Add("ISS_ACTIVE_ADMIN_USER");
						break;

					case "SECURITY_CENTER":
						tags.AddRange(EvaluateSecurityCenter(entry.Value.Results));
						break;

					case "BITLOCKER":
						tags.AddRange(EvaluateBitlocker(entry.Value.Results));
						break;

					case "OPEN_PORTS":
						tags.AddRange(EvaluateOpenPorts(entry.Value.Results));
						break;

					case "ESTABLISHED_CONNECTIONS":
						tags.AddRange(EvaluateDestinationPorts(entry.Value.Results));
						break;

					case "BLUETOOTH":
						tags.AddRange(EvaluateBluetooth(entry.Value.Results));
						break;
				}

			return tags;
		}
		/// <summary>
		/// Creates the server tag with the agent as prefix.
		/// </summary>
		public string CreateServerTag(string server) {
			// Trace for srv-01:443/api: uppercasing and slash replacement give SRV-01:443_API,
			// removing hyphens gives SRV01:443_API, and the punctuation pass gives SRV01_443_API.
			// After the prefix and the underscore collapse the result is ARU_SRV01_443_API.
			// Hyphens are dropped rather than turned into separators, so the parts of a hyphenated
			// name join.
			string serverTag = server.ToUpper().Replace('/', '_');
			serverTag = Regex.Replace(serverTag, "-", string.Empty);
			serverTag = Regex.Replace(serverTag, "[\\\\\\/\"(),':\\.]+", "_");

			//Agent Tag Prefix
			serverTag = "ARU_" + serverTag;

			// Collapsing and trimming after the prefix is added removes doubled underscores where
			// the prefix meets a leading underscore, such as one left by a leading slash.
			serverTag = Regex.Replace(serverTag, "_+", "_").Trim('_');
			return serverTag;
		}

		public List<string> CreateSystemUpdateTags(FullPayload payload, AvailableProcessorEnum availableProcessor) {
			List<string> tags = new List<string>();

			try {
				if (payload == null)
					return tags;

				if (!_platformManager.IsWindows())
					return tags;

				// Payloads that are not soluble only get system update tags for the Full,
				// SecurityCenter, Product and Recover processors; soluble payloads pass whatever
				// the processor.
				if (payload.TelreVo?.Type != "soluble" && availableProcessor != AvailableProcessorEnum.Full &&
					availableProcessor != AvailableProcessorEnum.SecurityCenter &&
					availableProcessor != AvailableProcessorEnum.Product &&
					availableProcessor != AvailableProcessorEnum.Recover)
					return tags;

				// A missing TelreVo or a null SystemUpdatesActive marks the state unknown, and the
				// enabled and disabled checks below then add nothing, so exactly one of the three
				// update-state tags is emitted.
				if (payload.TelreVo?.SystemUpdatesActive == null)
					if (payload.TelreVo?.SystemUpdatesActive == null)
						tags.Add("ISS_SYSTEM_UPDATES_UNKNOWN");

				if (payload.TelreVo?.SystemUpdatesActive == true)
					tags.Add("ISS_SYSTEM_UPDATES_ENABLED");
				else if (payload.TelreVo?.SystemUpdatesActive == false)
					tags.Add("ISS_SYSTEM_UPDATES_DISABLED");

				// SystemUpdated is independent of SystemUpdatesActive; a null value adds neither
				// of these two tags.
				if (payload.TelreVo?.SystemUpdated == true)
					tags.Add("ISS_WINDOWS_UPDATED");
				else if (payload.TelreVo?.SystemUpdated == false)
					tags.Add("ISS_WINDOWS_PENDING_UPDATES");

				//Update RDI parameter
				string existingTag = payload.Tags.FirstOrDefault(x => x.StartsWith("RDI"));
				// The first tag beginning with RDI is removed from payload.Tags. When a build
				// number is known, a rebuilt copy is put in the returned list instead. Example:
				// RDI_MICROSOFT_WINDOWS_10_0_19045 with build 19045.1234 keeps everything through
				// the last underscore and becomes RDI_MICROSOFT_WINDOWS_10_0_19045_1234. With no
				// build number the old tag is removed and nothing replaces it.
				if (existingTag != null) {
					payload.Tags.Remove(existingTag);

					if (!string.IsNullOrEmpty(payload.TelreVo?.SystemBuildNumber)) {
						string buildNumber = payload.TelreVo.SystemBuildNumber;
						buildNumber = Regex.Replace(buildNumber, "[^0-9a-zA-Z_]+", "_");
						string updatedTag = existingTag.Substring(0, existingTag.LastIndexOf('_') + 1) +
											buildNumber;
						tags.Add(updatedTag);
					}
				}

				// Driver updates are excluded from every pending-update tag, so when only driver
				// updates are pending no UIS or UIP tag is added.
				if (payload.PendingSystemUpdates != null && payload.PendingSystemUpdates.Count > 0) {
					List<PayloadPendingSystemUpdate> list = payload.PendingSystemUpdates.OfType<PayloadPendingSystemUpdate>()
																	.Where(x => !x.Driver).ToList();
					if (list.Count > 0) {
						// The list is already free of drivers, so the count equals its size; three
						// pending non-driver updates give UIS_AMOUNT_UPDATES_PENDING_3.
						tags.Add("UIS_AMOUNT_UPDATES_PENDING_" +
								list.Count(x => x.Driver == false));

						string highestSeverity = null;
						int? oldestDaysPending = null;
						foreach (PayloadPendingSystemUpdate update in list.Where(x => !x.Driver)) {
							if (!string.IsNullOrEmpty(update.KBArticleID))
								tags.Add("UIP_KB" + update.KBArticleID);

							// Keeps the largest DaysPending among the updates. Null values are
							// ignored, so if every value is null no oldest-pending tag is added.
							if (update.DaysPending != null && (oldestDaysPending == null || update.DaysPending > oldestDaysPending))
								oldestDaysPending = update.DaysPending;

							// Severity only rises, in the order LOW, MODERATE, IMPORTANT,
							// CRITICAL, so the result is the highest value seen whatever the
							// order; MODERATE, IMPORTANT, then LOW ends as IMPORTANT. Values are
							// compared case-sensitively, and any other value leaves the current
							// severity unchanged.
							switch (update.MsrcSeverity) {
								case "CRITICAL":
									highestSeverity = "CRITICAL";
									break;
								case "IMPORTANT":
									if (highestSeverity != "CRITICAL")
										highestSeverity = "IMPORTANT";
									break;
								case "MODERATE":
									if (highestSeverity != "CRITICAL" && highestSeverity != "IMPORTANT")
										highestSeverity = "MODERATE";
									break;
								case "LOW":
									if (highestSeverity != "CRITICAL" && highestSeverity != "IMPORTANT" &&
										highestSeverity != "MODERATE")
										highestSeverity = "LOW";
									break;
							}
						}
						if (oldestDaysPending != null)
							tags.Add("UIS_OLDEST_UPDATE_PENDING_" + oldestDaysPending);
						if (highestSeverity == null)
							tags.Add("UIS_SEVERITY_UPDATES_PENDING_UNKNOWN");
						else
							tags.Add("UIS_SEVERITY_UPDATES_PENDING_" + highestSeverity);
					}
				}

				var installedUpdateList = new List<Dictionary<string, string>>();
				// Installed updates are flattened into string dictionaries so they go through the
				// same title-based KB extraction as query rows, yielding IAI_KB tags.
				if (payload.InstalledSystemUpdates != null && payload.InstalledSystemUpdates.Count > 0) {
					foreach (PayloadInstalledSystemUpdate update in payload.InstalledSystemUpdates)
						installedUpdateList.Add(ClassToDictionaryConverter.Convert(update));

					tags.AddRange(EvaluateSystemUpdates(installedUpdateList));
				}
				// Sorting happens only on the success path; after an exception the tags gathered
				// so far are returned unsorted.
				tags.Sort();
			} catch (Exception e) {
				_logger.LogException(e);
			}

			return tags;
		}

		public List<string> CreateAccountInfoTags(FullPayload payload) {
			List<string> tags = new List<string>();

			try {
				// Only an account entry whose KeyName is exactly TAG and whose value is non-empty
				// yields a tag, with the value uppercased but otherwise unchanged. A null payload
				// throws inside the try and gives an empty list.
				if (payload.AccountInfo != null && payload.AccountInfo.KeyName != null && payload.AccountInfo.KeyName == "TAG" &&
					payload.AccountInfo.KeyValue != null && payload.AccountInfo.KeyValue != "")
					tags.Add("ART_" + payload.AccountInfo.KeyValue.ToUpper());

				tags.Sort();
			} catch (Exception e) {
				_logger.LogException(e);
			}

			return tags;
		}

		public List<string> CreateDeviceDomainInfoTags(DeviceState device, AvailableProcessorEnum availableProcessor, string payloadType) {
			List<string> tags = new List<string>();

			try {
				if (!_platformManager.IsWindows())
					return tags;

				if (device == null)
					return tags;

				// Payloads that are not soluble only get domain tags for the Full, Recover and
				// SessionChanged processors, a different set from the one used for system update
				// tags.
				if (payloadType != "soluble" && availableProcessor != AvailableProcessorEnum.Full &&
					availableProcessor != AvailableProcessorEnum.Recover &&
					availableProcessor != AvailableProcessorEnum.SessionChanged)
					return tags;

				if (device.AzureAdJoined) {
					tags.Add("DDI_JOINED_AZUREAD");
				}

				if (device.EnterpriseJoined) {
					tags.Add("DDI_JOINED_ENTERPRISE");
				}

				if (device.DomainJoined) {
					tags.Add("DDI_JOINED_DOMAIN");
				}

				// The state tag covers four join combinations. Any other combination, such as no
				// join, enterprise only, or all three flags set, adds no state tag, while the
				// individual joined tags above still appear.
				if (device.AzureAdJoined && !device.EnterpriseJoined && !device.DomainJoined) {
					tags.Add("DDI_STATE_AZUREADJOINED");
				} else if (!device.AzureAdJoined && !device.EnterpriseJoined && device.DomainJoined) {
					tags.Add("DDI_STATE_DOMAINJOINED");
				} else if (device.AzureAdJoined && !device.EnterpriseJoined && device.DomainJoined) {
					tags.Add("DDI_STATE_HYBRIDADJOINED");
				} else if (!device.AzureAdJoined && device.EnterpriseJoined && device.DomainJoined) {
					tags.Add("DDI_STATE_ONPREMISEDRSJOINED");
				}

				if (!string.IsNullOrEmpty(device.DomainName)) {
					string domainName = device.DomainName;
					// The name is uppercased, whitespace, colons and hyphens become underscores,
					// any other non-alphanumeric becomes an underscore, and runs are collapsed and
					// trimmed; Example Corp-EU becomes DDI_DOMAIN_NAME_EXAMPLE_CORP_EU.
					domainName = Regex.Replace(domainName.ToUpper(), "[\\s:-]+", "_");
					domainName = Regex.Replace(domainName, "[^0-9a-zA-Z_]+", "_");
					domainName = Regex.Replace(domainName, "_+", "_").Trim('_');
					tags.Add("DDI_DOMAIN_NAME_" + domainName);
				}

				if (!string.IsNullOrEmpty(device.TenantName)) {
					string tenantName = device.TenantName;
					// The tenant name goes through the same normalization as the domain name,
					// under its own prefix.
					tenantName = Regex.Replace(tenantName.ToUpper(), "[\\s:-]+", "_");
					tenantName = Regex.Replace(tenantName, "[^0-9a-zA-Z_]+", "_");
					tenantName = Regex.Replace(tenantName, "_+", "_").Trim('_');
					tags.Add("DDI_TENANT_NAME_" + tenantName);
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			return tags;
		}

		public List<string> CreateHttpContentTags(string content, JObject bannerSearch) {
			List<string> tags = new List<string>();

			try {
				if (string.IsNullOrEmpty(content))
					return tags;

				//Replace Newline Carriage
				//0x0A 	Line Feed 		\n
				//0x0D 	Carriage Return 	\r
				content = content.Replace("\n", string.Empty).Replace("\r", string.Empty);

				//Header search
				foreach (KeyValuePair<string, JToken> entry in bannerSearch) {
					// Each key of bannerSearch is searched for in the content, ignoring case under
					// the current culture, and a hit builds a tag from that key's value.
					if (content.Contains(entry.Key, StringComparison.CurrentCultureIgnoreCase)) {
						string tag = "EHI_" + entry.Value;

						//Check multiple underscores
						if (tag.Count(f => f == '_') > 1) {
							// The tag is split on underscores, and every cumulative prefix of two
							// or more segments is added once. A value of WEB_SERVER gives EHI_WEB
							// and EHI_WEB_SERVER, and duplicates are skipped across keys.
							string partialTag = null;

							foreach (string singleTag in tag.Split('_')) {
								if (!string.IsNullOrEmpty(partialTag)) {
									partialTag = partialTag + "_" + singleTag;

									if (!tags.Contains(partialTag))
										tags.Add(partialTag);
								} else
									partialTag = singleTag;
							}
						}
					}
				}

				tags.Sort();
			} catch (Exception e) {
				_logger.LogException(e);
			}

			return tags;
		}

		/// <summary>
		/// Keeps the ports in their given order and drops repeats without sorting; port 443 listed
		/// twice gives one DOP_TCP_443. There is no try block, so errors reach the caller.
		/// </summary>
		public List<string> CreateTcpOpenPortsTags(IList<ushort> ports) {
			List<string> destinationPortsTag = new List<string>();

			foreach (ushort port in ports) {
				string tag = "DOP_TCP_" + port;
				if (!destinationPortsTag.Contains(tag))
					destinationPortsTag.Add(tag);
			}

			return destinationPortsTag;
		}

		public List<string> CreateServerCertificateTags(X509Certificate2 certificate) {
			List<string> tags = new List<string>();
			try {
				// Example: a subject of CN=srv-01.local, O=Example yields SRV-01.LOCAL, then
				// SRV_01.LOCAL, then SRV_01_LOCAL, and finally the tag CNS_SRV_01_LOCAL. A null
				// certificate yields an empty list.
				if (certificate?.Subject != null) {
					Match match = _serverCertificateSubjectRegex.Match(certificate.Subject);
					if (match.Success) {
						string Common_Name = match.Groups[1].Value;
						Common_Name = Regex.Replace(Common_Name.ToUpper(), "[\\s:-]+", "_");
						Common_Name = Regex.Replace(Common_Name, "[^0-9a-zA-Z_]+", "_");
						Common_Name = Regex.Replace(Common_Name, "_+", "_").Trim('_');
						tags.Add("CNS_" + Common_Name);
					}
				}

				// The issuer organization goes through the same normalization, under the COI
				// prefix.
				if (certificate?.Issuer != null) {
					Match match = _serverCertificateIssuerRegex.Match(certificate.Issuer);
					if (match.Success) {
						string Organization = match.Groups[1].Value;
						Organization = Regex.Replace(Organization.ToUpper(), "[\\s:-]+", "_");
						Organization = Regex.Replace(Organization, "[^0-9a-zA-Z_]+", "_");
						Organization = Regex.Replace(Organization, "_+", "_").Trim('_');
						tags.Add("COI_" + Organization.Trim('_'));
					}
				}

				tags.Sort();
			} catch (Exception e) {
				_logger.LogException(e);
			}

			return tags;
		}

		#endregion Public Methods

		#region Private Methods

		/// <summary>
		/// Rows need a non-empty NAME and a VERSION key. The version text is used to strip itself
		/// from the name before both are normalized and joined, so a name that repeats its version
		/// does not carry it twice.
		/// </summary>
		private IEnumerable<string> EvaluateSoftware(IEnumerable<IDictionary<string, string>> queryResults) {
			List<string> tags = new List<string>();

			try {
				foreach (IDictionary<string, string> entry in queryResults) {
					if (entry.TryGetValue("NAME", out string softwareName) && softwareName != string.Empty &&
						entry.TryGetValue("VERSION", out string softwareVersion)) {
						softwareName = softwareName.Replace('/', '_');
						// Parentheses are removed before the version is stripped, so Test Software
						// (1.2) with version 1.2 becomes TEST SOFTWARE 1.2 and then TEST SOFTWARE.
						// The pattern [v|-]? also removes one v, | or - directly before the
						// version, and the escaped version matches its dots literally.
						softwareName = Regex.Replace(softwareName.ToUpper(), "[()]+", string.Empty);

						// Rows that carry both a non-empty UPDATE and a non-empty KBNUMBER add a
						// separate IAI tag with the uppercased KB value, besides the name tag
						// built below.
						if (entry.TryGetValue("UPDATE", out string update) && update != string.Empty &&
							entry.TryGetValue("KBNUMBER", out string kb) && kb != string.Empty) {
							string kbTag = "IAI_" + kb.ToUpper();
							if (!tags.Contains(kbTag))
								tags.Add(kbTag);
						}

						//Remove softwareVersion if exists
						softwareName = Regex.Replace(softwareName, "[v|-]?" + Regex.Escape(softwareVersion), string.Empty);
						softwareName = softwareName.Trim();

						//InstalledApp_MOZILLA_MAINTENANCESERVICE_68_0_1
						softwareName = Regex.Replace(softwareName, "[\\\\\\/\"()\\-,':]+", string.Empty);
						// Anything outside letters, digits, dots and underscores becomes an
						// underscore, so TEST SOFTWARE becomes TEST_SOFTWARE, while dots are kept.
						softwareName = Regex.Replace(softwareName, "[^0-9a-zA-Z._]+", "_");
						softwareName = softwareName.Trim('_');

						// Last part of Software test incl version (Last part): Test_Software_0 Test_Software v0
						string[] softwareNameParts = softwareName.Split('_');
						// When the last name segment occurs inside the version, it is treated as a
						// leftover version part and removed: TEST_SOFTWARE_2 with version 2.0
						// becomes TEST_SOFTWARE.
						if (softwareVersion.Contains(softwareNameParts.Last()))
							softwareName = softwareName.Replace(softwareNameParts.Last(), "").Trim('_');

						// The separators -, +, ~, whitespace and underscore become dots, and
						// parentheses, colons and semicolons are cleaned up. For example, 1.2-3
						// beta becomes 1.2.3.BETA, giving IAI_TEST_SOFTWARE_1.2.3.BETA.
						softwareVersion = Regex.Replace(softwareVersion.ToUpper(), "[-\\+~\\s_]+", ".").Trim();
						softwareVersion = Regex.Replace(softwareVersion, "[()]+", string.Empty);
						softwareVersion = softwareVersion.Replace(':', '.');
						softwareVersion = softwareVersion.Replace(';', '.');
						softwareVersion = Regex.Replace(softwareVersion, "\\.\\.+", ".");

						string tag = "IAI_" + softwareName + "_" + softwareVersion;
						tag = Regex.Replace(tag, "_+", "_").Trim('_');
						if (!tags.Contains(tag))
							tags.Add(tag);
					}
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			// The sort runs even after an exception, so partial results are still ordered.
			tags.Sort();
			return tags;
		}

		private IEnumerable<string> EvaluateCertificate(IEnumerable<IDictionary<string, string>> queryResults) {
			List<string> tags = new List<string>();

			try {
				foreach (IDictionary<string, string> entry in queryResults) {
					// Issuer example: Example CA, Inc. loses its commas, dots and the other listed
					// punctuation to become EXAMPLE CA INC, then EXAMPLE_CA_INC, giving
					// CAI_EXAMPLE_CA_INC.
					if (entry.TryGetValue("ISSUER", out string issuerName) && issuerName != string.Empty) {
						issuerName = Regex.Replace(issuerName.ToUpper(), "[\\\\\\/\"()\\-,'.]+", string.Empty);

						//Multiple spaces are replaced with a single _.
						issuerName = Regex.Replace(issuerName, "[^0-9a-zA-Z_]+", "_");

						string tag = "CAI_" + issuerName;
						tag = Regex.Replace(tag, "_+", "_").Trim('_');
						if (!tags.Contains(tag))
							tags.Add(tag);
					}
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			tags.Sort();
			return tags;
		}

		private IEnumerable<string> EvaluateUsbDevices(IEnumerable<IDictionary<string, string>> queryResults) {
			List<string> tags = new List<string>();

			try {
				foreach (IDictionary<string, string> entry in queryResults) {
					{
						// Both DEVICE_ID and HARDWARE_ID must be non-empty, though only
						// HARDWARE_ID is used to build the tag.
						if (entry.TryGetValue("DEVICE_ID", out string usbDeviceId) && usbDeviceId != string.Empty &&
							entry.TryGetValue("HARDWARE_ID", out string usbHardwareId) && usbHardwareId != string.Empty) {
							// The hardware id is split on underscores and must start with USBVID
							// and have non-empty second and third parts. USBVID_PID12_REV01 gives
							// product 12 and revision 01, the only parts that reach the tag. A row
							// with a STATUS key of any value is tagged UCD and other rows UBD.
							// Tags are not de-duplicated.
							string[] usbDeviceParts = usbHardwareId.Split('_');

							if (!(usbDeviceParts[0] != "USBVID") && usbDeviceParts.Length > 2 &&
								!(usbDeviceParts[1] == string.Empty) && !(usbDeviceParts[2] == string.Empty)) {
								string productId = usbDeviceParts[1].Replace("PID", string.Empty);
								string revisionId = usbDeviceParts[2].Replace("REV", string.Empty);

								// A usb storage device cannot be removed/disabled if its volume is mounted.
								// Therefore a buffer tag is used to allow usb devices to be expired.
								if (entry.TryGetValue("STATUS", out string status))
									tags.Add("UCD_" + productId + "_" + revisionId);
								else
									tags.Add("UBD_" + productId + "_" + revisionId);
							}
						}
					}
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			tags.Sort();
			return tags;
		}

		private IEnumerable<string> EvaluateHardware(IEnumerable<IDictionary<string, string>> queryResults) {
			List<string> tags = new List<string>();

			try {
				foreach (IDictionary<string, string> entry in queryResults) {
					// Rows need a non-empty OSVERSION and an OSNAME key, and each such row adds
					// one tag without de-duplication.
					if (entry.TryGetValue("OSVERSION", out string osVersion) && osVersion != string.Empty &&
						entry.TryGetValue("OSNAME", out string osName)) {
						osVersion = Regex.Replace(osVersion, "[(),]+", string.Empty);
						osVersion = Regex.Replace(osVersion, "[\\s.-]+", "_");

						string[] osVersionArray = osVersion.Split('_');

						// A major version of 10 with a third part of at least 22000 is relabelled
						// 11: 10.0.22631 becomes 10_0_22631 and then 11_0_22631. A non-numeric
						// third part leaves the version unchanged.
						if (osVersionArray.Length > 2 && osVersionArray[0].Equals("10") &&
							Int32.TryParse(osVersionArray[2], out int patch) && patch >= 22000) {
							osVersionArray[0] = "11";
							osVersion = string.Join('_', osVersionArray);
						}

						osName = Regex.Replace(osName, "[(),]+", string.Empty);
						osName = Regex.Replace(osName, "[\\s.-]+", "_");
						string[] osNameParts = osName.Split('_');

						// Only the first two name parts are kept, so Microsoft Windows 10 Pro with
						// that version gives RDI_MICROSOFT_WINDOWS_11_0_22631. Runs of underscores
						// are collapsed, but the tag is not trimmed. CreateSystemUpdateTags
						// replaces the part after the last underscore of an RDI tag.
						string osTag = "RDI_";
						if (osNameParts.Length >= 2)
							osTag = osTag + osNameParts[0] + "_" + osNameParts[1] + "_" + osVersion;
						else
							osTag = osTag + osNameParts[0] + "_" + osVersion;

						osTag = Regex.Replace(osTag.ToUpper(), "_+", "_");

						tags.Add(osTag);
					}
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			tags.Sort();
			return tags;
		}

		private IEnumerable<string> EvaluateWifi(IEnumerable<IDictionary<string, string>> queryResults) {
			List<string> tags = new List<string>();

			try {
				foreach (IDictionary<string, string> entry in queryResults) {
					// The SSID is uppercased, spaces become underscores, parentheses are dropped
					// and other characters are kept. Home Net (5G) gives WSA_HOME_NET_5G, plus
					// WCS_HOME_NET_5G when IS_CONNECTED parses to 1. The same SSID on two rows
					// appears twice.
					if (entry.TryGetValue("SSID", out string ssid) && ssid != string.Empty) {
						ssid = ssid.ToUpper().Replace(' ', '_').Replace("(", string.Empty).Replace(")", string.Empty);
						tags.Add("WSA_" + ssid.Trim('_'));

						if (entry.TryGetValue("IS_CONNECTED", out string connected) && Int32.TryParse(connected, out int connectedNetwork) &&
							connectedNetwork == 1)
							tags.Add("WCS_" + ssid.Trim('_'));
					}
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			tags.Sort();
			return tags;
		}

		private IEnumerable<string> EvaluateBrowserExtensions(IEnumerable<IDictionary<string, string>> queryResults, string tagPrefix) {
			List<string> tags = new List<string>();

			try {
				foreach (IDictionary<string, string> entry in queryResults) {
					if (entry.TryGetValue("NAME", out string extension) && extension != string.Empty &&
						entry.TryGetValue("VERSION", out string version)) {
						// Example: Ad Block & More with version 1.0-2 becomes AD_BLOCK_MORE and
						// 1.0.2, giving CBE_AD_BLOCK_MORE_1.0.2 for the CHROME_EXT section. Runs
						// of underscores are collapsed, but the tag is not trimmed.
						extension = Regex.Replace(extension.ToUpper(), "[(),]+", string.Empty);

						extension = Regex.Replace(extension, "[\\s\\.\\-&]+", "_");
						extension = Regex.Replace(extension, "[^0-9a-zA-Z._]+", "_");

						version = Regex.Replace(version.ToUpper(), "[-\\+~\\s_]+", ".").Trim();

						string tag = tagPrefix + "_" + extension + "_" + version;
						tag = Regex.Replace(tag, "_+", "_");
						if (!tags.Contains(tag))
							tags.Add(tag);
					}
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			tags.Sort();
			return tags;
		}

		private IEnumerable<string> EvaluateSecurityCenter(IEnumerable<IDictionary<string, string>> queryResults) {
			List<string> tags = new List<string>();

			try {
				// Off Windows the section yields nothing, even when rows are present.
				if (!_platformManager.IsWindows())
					return tags;

				// Per-category counters of enabled and up-to-date products feed the overall tags
				// added after the loop.
				int antivirusEnabled = 0;
				int antivirusUptodate = 0;
				int firewallEnabled = 0;
				int firewallUptodate = 0;

				foreach (IDictionary<string, string> entry in queryResults) {
					if (entry.TryGetValue("CATEGORY", out string category) && category != string.Empty &&
						entry.TryGetValue("PRODUCT", out string product) && product != string.Empty) {
						// Category matching ignores case, and rows of any other category are
						// skipped entirely. The product name gets the same cleanup as software
						// names.
						if (category.ToUpper().Equals("FIREWALL") || category.ToUpper().Equals("ANTIVIRUS")) {
							product = product.Replace('/', '_');
							product = Regex.Replace(product.ToUpper(), "[()]+", string.Empty);

							 product = Regex.Replace(product, "[\\\\\\/\"()\\-,':]+", string.Empty);
							 product = Regex.Replace(product, "[^0-9a-zA-Z._]+", "_");
							 product = product.Trim('_');

							string productTag = "";
							string enabledTag = "";
							string upToDateTag = "";

							// Firewall
							if (category.ToUpper() == "FIREWALL") {
								productTag = "ISS_FW_PRODUCT_" + product;
								// UPTODATE is only read when the product is enabled, so a disabled
								// but current product counts toward neither counter.
								if (entry.TryGetValue("ENABLED", out string enabled) && enabled.Equals("1")) {
									firewallEnabled++;
									enabledTag = "ISS_FW_ENABLED_" + product;
									if (entry.TryGetValue("UPTODATE", out string upToDate) && upToDate.Equals("1")) {
										firewallUptodate++;
										upToDateTag = "ISS_FW_UPDATE_" + product;
									}
								}
							}
							// Antivirus
							else if (category.ToUpper() == "ANTIVIRUS") {
								productTag = "ISS_AV_PRODUCT_" + product;
								if (entry.TryGetValue("ENABLED", out string enabled) && enabled.Equals("1")) {
									antivirusEnabled++;
									enabledTag = "ISS_AV_ENABLED_" + product;
									if (entry.TryGetValue("UPTODATE", out string upToDate) && upToDate.Equals("1")) {
										antivirusUptodate++;
										upToDateTag = "ISS_AV_UPDATE_" + product;
									}
								}
							}

							productTag = Regex.Replace(productTag, "_+", "_").Trim('_');
							if (!tags.Contains(productTag))
								tags.Add(productTag);
							if (enabledTag != string.Empty) {
								enabledTag = Regex.Replace(enabledTag, "_+", "_").Trim('_');
								if (!tags.Contains(enabledTag))
									tags.Add(enabledTag);
							}
							if (upToDateTag != string.Empty) {
								upToDateTag = Regex.Replace(upToDateTag, "_+", "_").Trim('_');
								if (!tags.Contains(upToDateTag))
									tags.Add(upToDateTag);
							}
						}
					}
				}

				// The overall update tag needs every enabled product of its category to be
				// current: two enabled firewalls with only one up to date give ISS_FW_ENABLED but
				// no ISS_FW_UPDATE. These tags follow the per-product ones, and the list is not
				// sorted.
				if (firewallEnabled > 0)
					tags.Add("ISS_FW_ENABLED");

				if (firewallEnabled > 0 && firewallEnabled == firewallUptodate)
					tags.Add("ISS_FW_UPDATE");

				if (antivirusEnabled > 0)
					tags.Add("ISS_AV_ENABLED");

				if (antivirusEnabled > 0 && antivirusEnabled == antivirusUptodate)
					tags.Add("ISS_AV_UPDATE");
			} catch (Exception e) {
				_logger.LogException(e);
			}

			return tags;
		}

		private IEnumerable<string> EvaluateBitlocker(IEnumerable<IDictionary<string, string>> queryResults) {
			List<string> tags = new List<string>();

			try {
				// An empty result returns no tags, so neither overall BitLocker tag is added when
				// there are no rows.
				if (!queryResults.Any())
					return tags;

				foreach (IDictionary<string, string> entry in queryResults) {
					// The single & evaluates all three lookups, so every out variable is assigned,
					// and a row is used only if all three keys exist. Drive C: with status 1 and
					// 100 percent encrypted gives ISS_BITLOCKER_DRIVE_C, and any other values give
					// NCS_BITLOCKER_DRIVE_C.
					if (entry.TryGetValue("PROTECTION_STATUS", out string protectionStatus) &
						entry.TryGetValue("PERCENTAGE_ENCRYPTED", out string percentageEncrypted) &
						entry.TryGetValue("DRIVE_LETTER", out string driveLetter)) {
						string tag = "_BITLOCKER_DRIVE_" + driveLetter.TrimEnd(':');
						if (protectionStatus == "1" && percentageEncrypted == "100")
							tags.Add("ISS" + tag);
						else
							tags.Add("NCS" + tag);
					}
				}

				// At this point tags holds only drive tags, so equal counts mean every row had all
				// three keys. For two rows with C protected and D not, the overall tag is
				// NCS_BITLOCKER. If any row was skipped, no overall tag is added.
				if (queryResults.Count() == tags.Count) {
					if (tags.Any(x => x.StartsWith("NCS")))
						tags.Add("NCS_BITLOCKER");
					else
						tags.Add("ISS_BITLOCKER");
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			tags.Sort();
			return tags;
		}

		/// <summary>
		/// Shared by the open-port and connection sections: portParameterName picks the port
		/// column, and the two prefixes choose the tag for TCP or UDP rows. Rows missing the port
		/// or PROTOCOL, or with any other protocol number, add nothing.
		/// </summary>
		private IEnumerable<string> EvaluatePorts(IEnumerable<IDictionary<string, string>> queryResults,
			string portParameterName, string tagPrefixTcp, string tagPrefixUdp) {
			List<string> tags = new List<string>();

			try {
				foreach (IDictionary<string, string> entry in queryResults) {
					bool portAvailable = entry.TryGetValue(portParameterName, out string portRow);
					bool protocolAvailable = entry.TryGetValue("PROTOCOL", out string protocolRow);

					if (portAvailable) {
						if (protocolAvailable) {
							string tag = null;
							// Int32.Parse throws on a non-numeric protocol, which ends the loop,
							// and the catch path then returns the tags gathered so far, sorted.
							if (Int32.Parse(protocolRow) == (int)NetProtocol.Tcp)
								tag = tagPrefixTcp + "_" + portRow;
							else if (Int32.Parse(protocolRow) == (int)NetProtocol.Udp)
								tag = tagPrefixUdp + "_" + portRow;

							if (!string.IsNullOrEmpty(tag) && !tags.Contains(tag))
								tags.Add(tag);
						}
					}
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			tags.Sort();
			return tags;
		}

		private IEnumerable<string> EvaluateOpenPorts(IEnumerable<IDictionary<string, string>> queryResults) {
			IEnumerable<IDictionary<string, string>> filteredResults = queryResults.Where(x => {
				if (x.TryGetValue("LOCAL_ADDRESS", out string localAddress))
					return !localAddress.Equals("0.0.0.0");

				return false;
			});

			return this.EvaluatePorts(filteredResults, "LOCAL_PORT", "DOP_TCP", "DOP_UDP");
		}

		/// <summary>
		/// Uses REMOTE_PORT, so connections are tagged by the remote end's port, under DDP prefixes
		/// instead of DOP.
		/// </summary>
		private IEnumerable<string> EvaluateDestinationPorts(IEnumerable<IDictionary<string, string>> queryResults) {
			return this.EvaluatePorts(queryResults, "REMOTE_PORT", "DDP_TCP", "DDP_UDP");
		}

		private IEnumerable<string> EvaluateBluetooth(IEnumerable<IDictionary<string, string>> queryResults) {
			List<string> tags = new List<string>();

			try {
				foreach (IDictionary<string, string> entry in queryResults) {
					// Keys are looked up as Name and IsConnected in mixed case, unlike the
					// uppercase keys of other sections. Boolean.Parse accepts True or False in any
					// case; any other value throws and ends the loop with the tags so far. For
					// example, My Headset with True gives BDC_MY_HEADSET. The list is not sorted.
					if (entry.TryGetValue("Name", out string name) && entry.TryGetValue("IsConnected", out string isConnected)) {
						string tag = Boolean.Parse(isConnected) ? "BDC" : "BDA";
						tag = tag + "_" + name.ToUpper();
						tag = Regex.Replace(tag, "[^0-9a-zA-Z_]+", "_").Trim('_');

						if (!tags.Contains(tag))
							tags.Add(tag);
					}
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			return tags;
		}

		private IEnumerable<string> EvaluateSystemUpdates(IEnumerable<IDictionary<string, string>> queryResults) {
			List<string> tags = new List<string>();
			try {
				foreach (IDictionary<string, string> entry in queryResults) {
					var comparer = StringComparer.OrdinalIgnoreCase;
					// Each row is copied into a case-insensitive dictionary, so TITLE matches
					// whatever casing the row uses, including dictionaries built from installed
					// update objects. Example: Security Update (KB5012345) gives IAI_KB5012345.
					// Only the first KB number in each title is used, and repeats are dropped.
					if (new Dictionary<string, string>(entry, comparer).TryGetValue("TITLE", out var title) && title != string.Empty) {
						var match = _systemUpdatesKbRegex.Match(title);
						if (match.Success && match.Groups.Count > 0) {
							var captureGroup = match.Groups[1];
							if (!string.IsNullOrEmpty(captureGroup.ToString())) {
								var tag = "IAI_KB" + captureGroup;
								if (!tags.Contains(tag))
									tags.Add(tag);
							}
						}
					}
				}
			} catch (Exception e) {
				_logger.LogException(e);
			}

			return tags;
		}

		#endregion Private Methods
	}
}
