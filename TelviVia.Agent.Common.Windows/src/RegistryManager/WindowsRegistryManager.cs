/*
 * Writes the registry entries that register a custom URL protocol and allow it in the Edge and
 * Chrome URL allow-list policies, and switches the current user's Internet Settings between
 * manual, automatic and no proxy. Each public setter builds an array of key, name, type and value
 * entries and passes it to SetRegistryValues, which calls SetRegistryValue once per entry. That
 * helper reads the current value first, writes only when the value differs and deletes the value
 * when the entry's Value is null. The userName overloads resolve the account to its SID and work
 * in that user's hive under HKEY_USERS.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.PlatformManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;

namespace TelviVia.Agent.Common.Windows.RegistryManager
{
    public class WindowsRegistryManager : IWindowsRegistryManager
    {
        private readonly ILogger<WindowsRegistryManager> _logger;
        /// <summary>
        /// The URL scheme setter and the four proxy setters check IsWindows before touching the
        /// registry and log and swallow any exception; SetRegistryValues and the userName methods
        /// do neither.
        /// </summary>
        private readonly IPlatformManager _platformManager;

        public WindowsRegistryManager(ILogger<WindowsRegistryManager> logger, IPlatformManager platformManager)
        {
            _logger = logger;
            _platformManager = platformManager;
        }
        /// <summary>
        /// Registers the scheme under HKEY_CLASSES_ROOT so that opening such a link starts the UI
        /// executable, then adds the scheme to the browser allow-list policies. If a write fails,
        /// the error is only logged, and entries written before it stay in place.
        /// </summary>
        public void SetWindowsRegistryToWorkWithUrlScheme()
        {
            try
            {
                if (_platformManager.IsWindows())
                {
                    // Trim removes only leading and trailing colons, so the key is named after the
                    // scheme without its colon.
                    string protocolName = "onnac:".Trim(':'); //"onnac:" => "onnac"
                    string key = @"HKEY_CLASSES_ROOT\" + protocolName;

                    // The path is Program Files\TelviVia\<product name>\<UI
                    // name>\TelviVia.Agent.UI.exe, with both middle folder names taken from
                    // ProductHelper.
                    string commandLine = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    commandLine = Path.Combine(commandLine, "TelviVia");
                    commandLine = Path.Combine(commandLine, ProductHelper.GetProductName());
                    commandLine = Path.Combine(commandLine, ProductHelper.GetUiName());
                    commandLine = Path.Combine(commandLine, "TelviVia.Agent.UI.exe");
                    // The path is quoted so that spaces in Program Files don't split it, and
                    // Windows puts the launched URL in place of %1 when it runs this command.
                    commandLine = $"\"{commandLine}\"" + " \"%1\"";

                    // A null ValueName writes the key's default value. The "URL Protocol" value
                    // holds an empty string, which is written and not deleted, because only a null
                    // Value makes SetRegistryValue delete a value.
                    RegistryKeyNameValue[] registryKeyNameValues =
                    {
                        new RegistryKeyNameValue { KeyName = key , ValueName = null , ValueType = RegistryValueKind.String, Value = $"URL:{protocolName} Protocol"},
                        new RegistryKeyNameValue { KeyName = key , ValueName = "URL Protocol" , ValueType = RegistryValueKind.String, Value = string.Empty},
                        new RegistryKeyNameValue { KeyName = key + @"\DefaultIcon" , ValueName = null , ValueType= RegistryValueKind.String , Value = "TelviVia.Agent.UI.exe,1" },
                        new RegistryKeyNameValue { KeyName = key + @"\shell\open\command" , ValueName = null , ValueType= RegistryValueKind.String , Value = commandLine},
                    };
                    SetRegistryValues(registryKeyNameValues);

                    // These paths are relative to HKEY_LOCAL_MACHINE; the helper adds the root
                    // itself.
                    string[] browserKeys =
                    {
                        @"SOFTWARE\Policies\Microsoft\Edge\URLAllowlist" ,
                        @"SOFTWARE\Policies\Google\Chrome\URLAllowlist"
                    };
                    // The wildcard entry is added only when no value already in a policy key
                    // equals it, so repeated calls add no duplicates.
                    string value = "onnac:*";
                    AddUrlToBrowserUrlAllowListRegistries(browserKeys, value);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }
        /// <summary>
        /// Turns on automatic proxy detection and points AutoConfigURL at the given script in the
        /// current user's Internet Settings.
        /// </summary>
        public void SetRequiredRegistryToWorkWithAutomaticProxy(string scriptAddress)
        {
            try
            {
                if (_platformManager.IsWindows())
                {
                    string keyName = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                    RegistryKeyNameValue[] registryKeyNameValues =
                    {
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "AutoDetect" , ValueType = RegistryValueKind.DWord , Value = 1},  // 1 => use automatic discovery of other configuration type holded in this registry key 
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "AutoConfigURL" , ValueType= RegistryValueKind.String , Value = scriptAddress},
                    };

                    SetRegistryValues(registryKeyNameValues);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }
        /// <summary>
        /// AutoDetect stays 1 and AutoConfigURL is set to an empty string rather than removed,
        /// because SetRegistryValue deletes a value only when Value is null.
        /// </summary>
        public void CleanRequiredRegistryToWorkWithAutomaticProxy()
        {
            try
            {
                if (_platformManager.IsWindows())
                {
                    string keyName = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                    RegistryKeyNameValue[] registryKeyNameValues =
                    {
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "AutoDetect" , ValueType = RegistryValueKind.DWord , Value = 1},  // 1 => use automatic discovery of other configuration type holded in this registry key 
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "AutoConfigURL" , ValueType= RegistryValueKind.String , Value = string.Empty},
                    };

                    SetRegistryValues(registryKeyNameValues);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }
        /// <summary>
        /// Enables the proxy for the current user, with ProxyServer set to host:port and
        /// ProxyOverride set to the bypass list. A null exception list counts as empty.
        /// </summary>
        public void SetRequiredRegistryToWorkWithManualProxy(string proxyIpAddress, int port, List<string> proxyServerExceptAddresses = null,
            bool notUseProxyServerForLocalAddresses = false)
        {
            try
            {
                if (_platformManager.IsWindows())
                {

                    string keyName = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
                    // Example: exceptions "a" and "b" with local bypass give "a;b;<local>;", which
                    // is trimmed below to "a;b;<local>". An empty list with local bypass gives
                    // ";<local>;", then "<local>". An empty list without it gives an empty string.
                    var proxyOverride = string.Join(";", (proxyServerExceptAddresses ?? new List<string>()).ToArray());
                    if (notUseProxyServerForLocalAddresses)
                    {
                        proxyOverride += ";<local>;";
                    }

                    // The DWord 1 is passed as a boxed int, so it can equal the int the registry
                    // returns for a DWORD, and an unchanged value is not rewritten.
                    RegistryKeyNameValue[] registryKeyNameValues =
                    {
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "ProxyEnable" , ValueType = RegistryValueKind.DWord , Value = 1}, // 1 => use proxy server , 0 => not use proxy server,
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "ProxyOverride" , ValueType= RegistryValueKind.String , Value = proxyOverride.Trim(';')},    // for not use proxy server e.g. localhost,                           
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "ProxyServer" , ValueType= RegistryValueKind.String , Value = $"{proxyIpAddress}:{port}"},   // use this proxy server ,                           

                    };

                    SetRegistryValues(registryKeyNameValues);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }
        /// <summary>
        /// Sets ProxyEnable to 0 and empties ProxyOverride and ProxyServer; those two remain as
        /// empty strings and are not deleted.
        /// </summary>
        public void CleanRequiredRegistryToWorkWithManualProxy()
        {
            try
            {
                if (_platformManager.IsWindows())
                {

                    string keyName = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

                    RegistryKeyNameValue[] registryKeyNameValues =
                    {
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "ProxyEnable" , ValueType = RegistryValueKind.DWord , Value = 0}, // 1 => use proxy server , 0 => not use proxy server,
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "ProxyOverride" , ValueType= RegistryValueKind.String , Value = string.Empty},    // for not use proxy server e.g. localhost,                           
                        new RegistryKeyNameValue { KeyName = keyName , ValueName = "ProxyServer" , ValueType= RegistryValueKind.String , Value = string.Empty},   // use this proxy server ,                           

                    };

                    SetRegistryValues(registryKeyNameValues);
                }
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }
        /// <summary>
        /// Entries are applied in array order with no catch, so an exception stops the loop and
        /// leaves the earlier entries written; the public setters catch it and log it.
        /// </summary>
        public void SetRegistryValues(RegistryKeyNameValue[] registryKeyNameValues)
        {
            foreach (RegistryKeyNameValue keyValue in registryKeyNameValues)
            {
                SetRegistryValue(keyValue.KeyName, keyValue.ValueName, keyValue.Value, keyValue.ValueType);
            }
        }
        /// <summary>
        /// Same loop, but each entry goes to the user-hive overload, which ignores the entry's
        /// KeyName and ValueType.
        /// </summary>
        public void SetRegistryValues(RegistryKeyNameValue[] registryKeyNameValues, string userName)
        {
            foreach (RegistryKeyNameValue keyValue in registryKeyNameValues)
            {
                SetRegistryValue(keyValue.KeyName, keyValue.ValueName, keyValue.Value, keyValue.ValueType, userName);
            }
        }
        /// <summary>
        /// Registry.SetValue needs a full path that starts with a root name, and it creates the key
        /// when the key is missing. A null value deletes an existing value through RemoveRegistry,
        /// and nothing happens when the value is already absent.
        /// </summary>
        public void SetRegistryValue(string keyName, string valueName, object value, RegistryValueKind valueType)
        {
            // Reading first means an unchanged value causes no write and no log entry;
            // Registry.GetValue gives null both for a missing key and for a missing value.
            object currentValueObj = GetRegistryValue(keyName, valueName);

            if (value != null)
            {
                // object.Equals compares the boxed contents, so int 1 equals a stored DWORD 1 and
                // equal strings match, but the string "1" does not equal int 1, so it would be
                // written again.
                if (currentValueObj == null || !object.Equals(currentValueObj, value))
                {
                    _logger.LogInformation($"{keyName} windows registry updated");
                    _logger.LogDebug($"Registry KeyName:{keyName} ValueName:{valueName} Value:{value} ValueType:{valueType}");

                    Registry.SetValue(keyName, valueName, value, valueType);
                }
            }
            else
            {
                if (currentValueObj != null)
                {
                    RemoveRegistry(keyName, valueName);
                }
            }
        }
        /// <summary>
        /// Always writes to Software\Microsoft\Windows\CurrentVersion\Internet Settings under
        /// HKEY_USERS\&lt;sid&gt;; keyName and valueType only appear in the log.
        /// RegistryKey.SetValue without a kind takes it from the value's type, so an int is stored
        /// as a DWORD and a string as a string value.
        /// </summary>
        public void SetRegistryValue(string keyName, string valueName, object value, RegistryValueKind valueType, string userName)
        {
            // NTAccount.Translate throws IdentityNotMappedException when the name can't be
            // resolved; nothing catches it here, so it reaches the caller.
            var sid = new NTAccount(userName).Translate(typeof(SecurityIdentifier)).ToString();
            var regkey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
            // Opened writable; when the subkey path doesn't exist, it is created below.
            var targetKey = Registry.Users.OpenSubKey($@"{sid}\{regkey}", true);
            if (targetKey == null)
            {
                targetKey = Registry.Users.CreateSubKey($@"{sid}\{regkey}");
            }
            targetKey.SetValue(valueName, value);
            targetKey.Dispose();

            _logger.LogInformation($"Registry KeyName:{keyName} ValueName:{valueName} Value:{value} ValueType:{valueType} UserName:{userName}");
        }
        /// <summary>
        /// Reads from the same Internet Settings key under the user's SID. It returns null when the
        /// key is absent, and GetValue also returns null when the value name is absent.
        /// </summary>
        public object GetRegistryValue(string keyName, string valueName, string userName)
        {
            var sid = new NTAccount(userName).Translate(typeof(SecurityIdentifier)).ToString();
            using var targetKey = Registry.Users.OpenSubKey($@"{sid}\{@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"}", true);
            if (targetKey == null)
            {
                return null;
            }
            return targetKey.GetValue(valueName);
        }
        /// <summary>
        /// The policy keys are handled in order; an exception in one key stops the keys after it.
        /// </summary>
        private void AddUrlToBrowserUrlAllowListRegistries(IEnumerable<string> browserKeys, object value)
        {
            foreach (string browserKey in browserKeys)
            {
                AddUrlToBrowserUrlAllowListRegistries(browserKey, value);
            }
        }
        /// <summary>
        /// Looks for a value equal to value among the key's values and, when none matches, writes
        /// it under the next free numeric name. Example: names "1", "2" and "5" with no match give
        /// lastIndex 6, and a missing key, or one with no numeric names, gives "1". Non-numeric
        /// names and numbers below 1 never raise the index.
        /// </summary>
        private void AddUrlToBrowserUrlAllowListRegistries(string browserKey, object value)
        {
            // Opened read-only, only to list the value names. It is null when the policy key
            // doesn't exist yet; SetRegistryValue then creates the key.
            using var browserUrlAllowListRegistry = Registry.LocalMachine.OpenSubKey(browserKey);
            // Registry.LocalMachine.Name is "HKEY_LOCAL_MACHINE", which gives the full-path form
            // that Registry.GetValue and SetRegistryValue need.
            var browserKeyWithRoot = Registry.LocalMachine.Name + @"\" + browserKey;

            bool isValueNotWrittenYet = true;

            int lastIndex = 1; //varsayılan başlangıç index numarası

            if (browserUrlAllowListRegistry != null)
            {
                //akabinde url allow list içindeki değerlere bakılıyor.
                foreach (string valueName in browserUrlAllowListRegistry.GetValueNames())
                {
                    var valueInUrlAllowRegistry = Registry.GetValue(browserKeyWithRoot, valueName, null);
                    // A match breaks out before the index update below, so lastIndex doesn't
                    // matter when nothing will be written.
                    if (valueInUrlAllowRegistry != null && object.Equals(valueInUrlAllowRegistry, value))
                    {
                        /****************************************************************************
                                 eşleşen değer bulundu. 
                                 Registry'ye bu değeri yazmaya gerek yok
                        ****************************************************************************/
                        isValueNotWrittenYet = false;
                        break;
                    }

                    //yazılmamış ise en büyük index bulunuyor
                    if (int.TryParse(valueName, out int resultValueIndex) && resultValueIndex >= lastIndex)
                    {
                        /**************************************************
                             Numerik bir index numarası tespit edildi.                     
                         ************************************************/
                        /***************************************************
                             Değeri int'e çevrildi
                             Son index numarasına eş ise bir sonraki index 
                             numarasına geçeceğiz.
                         ****************************************************/
                        lastIndex = resultValueIndex + 1;
                    }
                }
            }

            if (isValueNotWrittenYet)
            {
                /****************************************************************************
                        Eşleşen değer bulunamadı. 
                        Registry'ye bu değeri yazacağız.
                ****************************************************************************/

                /**************************************************************************
                        Üstte çalışan kod içindeki döngüde son index numarası da 
                        aldık, onu 1 artırıp kaydediyoruz
                **************************************************************************/
                SetRegistryValue(browserKeyWithRoot, lastIndex.ToString(), value, RegistryValueKind.String);
            }
        }
        #region helper methods

        /// <summary>
        /// Reads by full path; with null as the default, a missing value and a missing key both
        /// give null.
        /// </summary>
        private static object GetRegistryValue(string keyName, string valueName)
        {
            return Registry.GetValue(keyName, valueName, null);
        }
        /// <summary>
        /// Example: a stored 1 or "3" gives true, while 0, a negative number, a non-numeric string
        /// or a missing value gives false.
        /// </summary>
        private static bool GetRegistryValueAsBool(string keyName, string valueName)
        {
            if (int.TryParse(GetRegistryValueAsString(keyName, valueName), out int result) && result > 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// A missing key or value gives an empty string instead of null; any other type is
        /// converted with ToString.
        /// </summary>
        private static string GetRegistryValueAsString(string keyName, string valueName)
        {
            object value = Registry.GetValue(keyName, valueName, null);
            if (value != null)
                return value.ToString();
            else
                return string.Empty;
        }
        /// <summary>
        /// Maps the root name at the start of keyName to its RegistryKey and strips that prefix to
        /// get the subkey path. A keyName with any other root is ignored without error. The subkey
        /// is opened writable because deleting a value needs write access.
        /// </summary>
        private static void RemoveRegistry(string keyName, string valueName)
        {
            RegistryKey rootKey;
            if (keyName.StartsWith("HKEY_CLASSES_ROOT"))
            {
                rootKey = Registry.ClassesRoot;
                keyName = keyName.Replace("HKEY_CLASSES_ROOT\\", "");
            }
            else if (keyName.StartsWith("HKEY_CURRENT_USER"))
            {
                rootKey = Registry.CurrentUser;
                keyName = keyName.Replace("HKEY_CURRENT_USER\\", "");
            }
            else if (keyName.StartsWith("HKEY_LOCAL_MACHINE"))
            {
                rootKey = Registry.LocalMachine;
                keyName = keyName.Replace("HKEY_LOCAL_MACHINE\\", "");
            }
            else if (keyName.StartsWith("HKEY_USERS"))
            {
                rootKey = Registry.Users;
                keyName = keyName.Replace("HKEY_USERS\\", "");
            }
            else if (keyName.StartsWith("HKEY_CURRENT_CONFIG"))
            {
                rootKey = Registry.CurrentConfig;
                keyName = keyName.Replace("HKEY_CURRENT_CONFIG\\", "");
            }
            else
            {
                return;
            }
            using var subKey = rootKey.OpenSubKey(keyName, true);
            subKey.DeleteValue(valueName);
        }

        #endregion
        /// <summary>
        /// One registry write request: a null ValueName targets the key's default value, and a null
        /// Value asks SetRegistryValue to delete the existing value instead of writing one.
        /// </summary>
        public struct RegistryKeyNameValue
        {
            /// <summary>
            /// A full path that starts with the root name, such as HKEY_CURRENT_USER\Software\...;
            /// the userName overloads ignore it.
            /// </summary>
            public string KeyName { get; set; }
            public string ValueName { get; set; }
            public RegistryValueKind ValueType { get; set; }
            public object Value { get; set; }
        }
    }
}
