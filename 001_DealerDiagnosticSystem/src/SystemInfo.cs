/*
 * Keeps a per-machine registration record as a string dictionary in a file under the user data
 * path. Writing serializes the dictionary to indented XML, encrypts it with AES-256 using a
 * password and salt read from an embedded resource, then wraps the bytes with DPAPI for the
 * current user; reading undoes those steps in reverse order. InitializeSystemInfo writes a fresh
 * record seeded with the CPU id, C: volume serial, assembly creation time and version. Registered
 * compares the live identifiers with the stored ones, and every read first runs LegacyConvert to
 * move an older settings value into the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Reflection;

using static DealerDiagnosticSystem.Logging;

using Microsoft.Win32;
using System.Runtime.Serialization;

namespace DealerDiagnosticSystem
{
    internal class SystemInfo
    {
        public static void InitializeSystemInfo()
        {
            // Seeds every key that the getters below index; both time fields get the same current
            // time, and DealerNumber starts empty, so Registered returns false right after this
            // call.
            UpdateSystemInfo(new Dictionary<string, string>
                                 {
                                        {"CpuId",CpuId()},
                                        {"VolumeSerial",VolumeSerial()},
                                        {"SoftwareCreationDateTime",SoftwareCreationDateTime()},
                                        {"SoftwareRegistrationDateTime",DateTime.Now.ToString()}, {"SoftwareLastVerifiedDateTime",DateTime.Now.ToString()}, {"softwareStart5DayCountdownDateTime",""}, {"SoftwareRegistrationGUID",""}, {"SoftwareVersion",SoftwareVersion()}, {"VehicleReleaseLevel","0"}, {"DealerNumber",""}, {"DealerName",""}, {"DealerAddress1",""}, {"DealerAddress2",""}, {"DealerCity",""}, {"DealerState",""}, {"DealerCountry",""}, {"DealerZip",""}, {"DealerPhone",""}, {"DealerEmail",""}, {"CatTrackerName",""}, {"CatTrackerPassword",""},{"FeatureLockExpirationDateTime",""}}
                                                                        );
        }

        public static Boolean Registered()
        {
            Dictionary<String, String> storedSysInfo = StoredSysInfo();
            // Starts true and can only be cleared by the checks below.
            Boolean registered = true;

            Log.Debug("DealerNumber=" + storedSysInfo["DealerNumber"]);
            if (storedSysInfo["DealerNumber"].Equals(""))
                registered = false;

            Log.Debug("CpuId=" + CpuId());
            Log.Debug("VolumeSerial=" + VolumeSerial());
            // Because of &&, the check fails only when both identifiers differ: with a matching
            // CpuId and a changed VolumeSerial the first operand is false, so registered stays
            // true.
            if (!CpuId().Equals(storedSysInfo["CpuId"]) &&       !VolumeSerial().Equals(storedSysInfo["VolumeSerial"]))
                registered = false;

            return registered;
        }

        /// <summary>
        /// Returns true only when the file was written; a null serialization or any exception
        /// during encryption or writing yields false.
        /// </summary>
        public static Boolean UpdateSystemInfo(Dictionary<String, String> sysinfo)
        {
            String unencryptedPlainText = SerializeUnencrypted(sysinfo);
            if (unencryptedPlainText != null)
            {
                try
                {
                    // The key store is disposed as soon as both slots are read; the password slot
                    // is decoded as ASCII text.
                    BitLocker bl = BitLocker.Open(DealerDiagnosticSystem.Properties.Resources.img, BitLocker.OpenOption.None);
                    Encryptor enc = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256,
                                                  System.Text.Encoding.ASCII.GetString(
                                                      bl.ReadValue(BitLocker.Slot.EncryptionPassword)),
                                                  bl.ReadValue(BitLocker.Slot.EncryptionSalt));
                    bl.Dispose();

                    MemoryStream stream = new MemoryStream();
                    enc.Encrypt(unencryptedPlainText, stream);

                    Byte[] encryptedSysInfo = stream.ToArray();
                    // The DPAPI layer with CurrentUser scope means only the same Windows user
                    // account can unprotect the file.
                    encryptedSysInfo = ProtectedData.Protect(encryptedSysInfo, null, DataProtectionScope.CurrentUser);
                    // Replaces the whole file, so the dictionary passed in must be complete, not a
                    // partial update.
                    File.WriteAllBytes(SystemInfoPath, encryptedSysInfo);
                    
                    return true;
                }
                catch (Exception e)
                {
                    App.Log.DebugException("Error in UpdateSystemInfo trying to encrypt.", e);
                    return false;
                }
            }
            return false;
        }


        /// <summary>
        /// Writes the dictionary through an indented XmlTextWriter into a StringWriter; the flush
        /// before ToString makes sure all buffered XML is in the text.
        /// </summary>
        private static String SerializeUnencrypted(Dictionary<String, String> sysinfo)
        {
            DataContractSerializer dcs = new DataContractSerializer(sysinfo.GetType());
            String unencryptedPlainTextMessage = null;

            using (StringWriter textWriter = new StringWriter())
            {
                using (XmlTextWriter xmlWriter = new XmlTextWriter(textWriter))
                {
                    xmlWriter.Formatting = Formatting.Indented;
                    dcs.WriteObject(xmlWriter, sysinfo);
                    xmlWriter.Flush();
                    
                    unencryptedPlainTextMessage = textWriter.ToString();
                }
            }
            return unencryptedPlainTextMessage;
        }

        /// <summary>
        /// Every read and write uses this one fixed file name under the per-user data folder.
        /// </summary>
        public static String SystemInfoPath { get { return System.IO.Path.Combine(App.Instance.UserDataPath(), "si"); } }

        /// <summary>
        /// Writes the decrypted XML as plain bytes in the system default encoding; if StoredSysInfo
        /// returns null, serialization throws, the error is logged and nothing is written.
        /// </summary>
        public static void WriteToFile(String path)
        {
            try
            {
                string unencryptedPlainText = SerializeUnencrypted(StoredSysInfo());
                File.WriteAllBytes(path, Encoding.Default.GetBytes(unencryptedPlainText));
            }
            catch (Exception e)
            {
                App.Log.DebugException("Error in WriteToFile(" + path + ")", e);
            }
        }
        
        /// <summary>
        /// The old setting is base64 text of the AES ciphertext: it is only decoded and
        /// DPAPI-wrapped here, which gives the same layering StoredSysInfo expects.
        /// </summary>
        private static void LegacyConvert()
        {
            String oldstring = "";
            // Any error while reading the setting leaves the string empty, so the conversion is
            // skipped.
            try{ oldstring = DealerDiagnosticSystem.Properties.Settings.Default.SystemInfo; }catch{}
            if (oldstring.Length > 0)
            {
                try
                {
                    App.Log.Debug("Converting settings.sysinfo to new file.");
                    App.Log.Debug("Writing si.");
                    Byte[] protectedSysInfo = Convert.FromBase64String(oldstring);
                    protectedSysInfo = ProtectedData.Protect(protectedSysInfo, null, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(SystemInfoPath, protectedSysInfo);
                    // Clearing and saving the setting makes the conversion run once; if writing
                    // the file fails, the setting is kept and tried again on the next read.
                    DealerDiagnosticSystem.Properties.Settings.Default.SystemInfo = "";
                    DealerDiagnosticSystem.Properties.Settings.Default.Save();
                }
                catch (Exception e)
                {
                    App.Log.DebugException("Could not read settings and generate file.", e);
                }
            }
        }

        /// <summary>
        /// Returns null on any failure (missing file, DPAPI or AES error, bad XML) or when the
        /// unprotected bytes are empty; getters that index the result directly then throw.
        /// </summary>
        public static Dictionary<String, String> StoredSysInfo()
        {
            Dictionary<String, String> storedSysInfo = new Dictionary<string, string>();
            // Runs before every read so that a pending legacy value is in the file before it is
            // opened.
            LegacyConvert();
            try
            {
                byte[] unprotectedBytes = File.ReadAllBytes(SystemInfoPath);
                unprotectedBytes = ProtectedData.Unprotect(unprotectedBytes, null, DataProtectionScope.CurrentUser);
                if (unprotectedBytes.Length == 0)
                    return null;
                
                BitLocker bl = BitLocker.Open(DealerDiagnosticSystem.Properties.Resources.img, BitLocker.OpenOption.None);
                // Must use the same resource and slots as UpdateSystemInfo, or decryption fails
                // and null is returned.
                Encryptor enc = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, System.Text.Encoding.ASCII.GetString(bl.ReadValue(BitLocker.Slot.EncryptionPassword)), bl.ReadValue(BitLocker.Slot.EncryptionSalt));
                
                MemoryStream ms = new MemoryStream(unprotectedBytes);
                String unencryptedPlainText = enc.DecryptToString(ms);

                DataContractSerializer dcs = new DataContractSerializer(storedSysInfo.GetType());
                // The decrypted text is written back into a stream for the serializer; the
                // position is reset to 0 because ReadObject reads from the current position.
                MemoryStream t2 = new MemoryStream();
                StreamWriter sw = new StreamWriter(t2);
                sw.Write(unencryptedPlainText);
                sw.Flush();
                t2.Position = 0;
                storedSysInfo = (Dictionary<String, String>)dcs.ReadObject(t2);
            }
            catch (Exception e)
            {
                App.Log.DebugException("Could not get StoredSysInfo.", e);
                return null;
            }
            return storedSysInfo;
        }

        /// <summary>
        /// Returns the drive serial number.
        /// </summary>
        /// <returns>Drive serial number.</returns>
        private static string VolumeSerial()
        {
            try
            {                
                // Queries WMI for logical disk C:; any failure, including a missing C: drive, is
                // logged and yields an empty string.
                ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"c:\"");
                disk.Get();
                string serial = disk["VolumeSerialNumber"].ToString();
                disk.Dispose();
                return serial;
            }
            catch (Exception e)
            {
                Log.DebugException("Error in VolumeSerial.", e);
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns the id of the first processor.
        /// </summary>
        /// <returns>Processor id, or an empty string.</returns>
        private static string CpuId()
        {
            try
            {
                // Only the first processor instance is read; a missing processorID gives "", and
                // no instances at all also give "".
                ManagementClass mc = new ManagementClass("win32_processor");
                if (mc != null)
                {
                    ManagementObjectCollection moc = mc.GetInstances();
                    if (moc != null)
                        foreach (ManagementObject mo in moc)
                        {
                            string result_cpuid = null;
                            try
                            {
                                result_cpuid = mo.Properties["processorID"].Value.ToString();
                            }
                            catch { }

                            if (result_cpuid == null)
                                result_cpuid = "";

                            return result_cpuid;
                        }
                }
            }
            catch(Exception e) {
                Log.DebugException("Error in CpuId.", e);
            }
            return "";
        }

        private static string SoftwareCreationDateTime()
        {
            // File creation time of the running assembly, formatted with the current culture's
            // default pattern.
            return File.GetCreationTime(Assembly.GetExecutingAssembly().Location).ToString();
        }

        /// <summary>
        /// Like the two getters after it, this indexes the stored record directly with no null or
        /// missing-key handling.
        /// </summary>
        public static string SoftwareLastVerifiedDateTime()
        {
            return StoredSysInfo()["SoftwareLastVerifiedDateTime"];
        }

        public static string softwareStart5DayCountdownDateTime()
        {
            return StoredSysInfo()["softwareStart5DayCountdownDateTime"];
        }

        /// <summary>
        /// Returns the current time, not the stored registration time.
        /// </summary>
        private static string SoftwareRegistrationDateTime()
        {
            return DateTime.Now.ToString();
        }

        public static string SoftwareRegistrationGUID()
        {
            return StoredSysInfo()["SoftwareRegistrationGUID"];
        }

        /// <summary>
        /// Falls back to "0" for a missing, null or empty value; a missing key or null record is
        /// caught, the record is read again and, if present, "0" is written back so the key exists
        /// next time.
        /// </summary>
        public static string VehicleReleaseLevel()
        {
            IDictionary<String, String> storedSysInfo = StoredSysInfo();

            String returnValue = "0";
            try
            {
                returnValue = storedSysInfo["VehicleReleaseLevel"];
            }
            catch
            {
                Dictionary<String, String> newSysInfo = StoredSysInfo();
                if (newSysInfo == null)
                    return "0";
                newSysInfo["VehicleReleaseLevel"] = "0";
                UpdateSystemInfo(newSysInfo);
                return "0";
            }

            if (returnValue == null)
                  return "0";

            if (returnValue.Equals(""))
                return "0";

            // While the "engineering" lock is not locked, "3" is returned whatever is stored: a
            // stored "1" gives "3" when unlocked and "1" when locked.
            if (!FeatureLock.IsLocked("engineering"))
                return "3";
            
            return storedSysInfo["VehicleReleaseLevel"];
        }

        /// <summary>
        /// Returns the product version of this application.
        /// </summary>
        /// <returns>Product version.</returns>
        private static string SoftwareVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
        }

        /// <summary>
        /// Scans the machine uninstall entries. A "ObleVia CATT II" entry always replaces the
        /// result, and a "ObleVia Dealer Diagnostic System" entry counts only while it is still
        /// empty. Returns "" when neither is found or on error.
        /// </summary>
        public static string SoftwareVersionInstalled()
        {
            String retvalue = "";
            try
            {
                String path = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    // A missing Uninstall key leaves key null, so this throws, the error is logged
                    // and "" is returned.
                    String[] subKeys = key.GetSubKeyNames();
                    foreach (String s in subKeys)
                    {
                        using (RegistryKey sub = key.OpenSubKey(s))
                        {
                            if (sub.GetValue("DisplayName") != null)
                            {
                                if (sub.GetValue("DisplayName").ToString().Equals("ObleVia CATT II"))
                                {
                                    // A matching entry without DisplayVersion throws here, which
                                    // ends the whole scan and returns whatever was found before
                                    // it.
                                    retvalue = sub.GetValue("DisplayVersion").ToString();
                                }
                                if (retvalue.Equals("") && sub.GetValue("DisplayName").ToString().Equals("ObleVia Dealer Diagnostic System"))
                                {
                                    retvalue = sub.GetValue("DisplayVersion").ToString();
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Log.DebugException("Error in SoftwareVersionInstalled.", e);
            }
            return retvalue;
        }
    }
}
