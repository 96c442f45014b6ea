/*
 * Decides which named features are available by reading their states from a file encrypted with
 * Windows DPAPI for the current user. LoadFromFile decrypts the file, parses its XML into Features
 * and sets Enabled only when the whole file was read. CreateNew encrypts the given XML into a file
 * and reloads it through LoadFromFile. IsLocked checks a name against the lock held by
 * Tool.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace DealerDiagnosticSystem
{
    public class FeatureLock
    {
        public bool Enabled { get; private set; }
        public IDictionary<string, FeatureState> Features { get; private set; }

        private StringBuilder _sb = new StringBuilder();

        public FeatureLock()
        {
            Enabled = false;
            Features = new Dictionary<string, FeatureState>();
        }

        public static FeatureLock LoadFromFile(string filename)
        {
            FeatureLock featurelock = new FeatureLock();
            try
            {
                byte[] data = File.ReadAllBytes(filename);
                data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                foreach (XElement element in XElement.Parse(Encoding.Default.GetString(data)).Elements("feature").Select(element => element))
                {
                    XAttribute nameattr = element.Attribute("name");
                    XAttribute stateattr = element.Attribute("state");
                    // Each feature element needs both a name and a state attribute; an element
                    // missing either is logged and skipped.
                    if (nameattr == null || stateattr == null)
                    {
                        Logging.Log.Debug("Invalid feature discovered in feature lock.");
                        continue;
                    }

                    string name = nameattr.Value;
                    string state = stateattr.Value;

                    // Only a state of exactly "locked" locks the feature, and any other value
                    // unlocks it. A duplicate name makes Add throw, which the catch below
                    // swallows, so Enabled stays false.
                    featurelock.Features.Add(name, new FeatureState(name, state == "locked" ? LockState.Locked : LockState.Unlocked));
                }

                featurelock.Enabled = true;
            }
            catch (FileNotFoundException) {}
            catch (Exception) {}
            // On any failure, including a missing file, the lock is returned with Enabled false.
            // IsLocked treats that as every feature locked.
            return featurelock;
        }

        public static FeatureLock CreateNew(string featureData, string filename)
        {
            FeatureLock featurelock = new FeatureLock();
            byte[] encryptedData = ProtectedData.Protect(Encoding.Default.GetBytes(featureData), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(filename, encryptedData);

            return LoadFromFile(filename);
        }

        public static bool IsLocked(string featureName)
        {
            try
            {
                var featurelock = Tool.Instance.FeatureLock;
                // Reports locked unless the lock is enabled, holds an entry for the name and that
                // entry is Unlocked. Any exception also yields locked.
                return featurelock.Enabled ? !featurelock.Features.ContainsKey(featureName) || featurelock.Features[featureName].Locked != (FeatureLock.LockState.Unlocked) : true;
            }
            catch {}
            return true;
        }

        public class FeatureState
        {
            public LockState Locked;
            public string Name;

            public FeatureState()
            {
                Locked = LockState.Locked;
            }

            public FeatureState(string name, LockState lockState)
            {
                Locked = lockState;
                Name = name;
            }
        }

        public enum LockState
        {
            Locked = 0,
            Unlocked = 1
        }
    }
}
