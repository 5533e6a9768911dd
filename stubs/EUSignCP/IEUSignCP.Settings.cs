// Stand-in for the signing library behind IEUSignCP: its settings. Each group is one line of the
// plain file EUSignCP.settings in the working folder (name and values split by tabs, flags as
// 1 or 0); a group never saved reads as READ_SETTINGS. The values are kept, not used: the
// stand-in makes no network call.
using System;
using System.IO;
using System.Linq;

namespace EUSignCP
{
    public partial class IEUSignCP
    {
        private const string SettingsFile = "EUSignCP.settings";

        private static int LoadSettings(string group, int count, out string[] values)
        {
            values = !File.Exists(SettingsFile) ? null : File.ReadAllLines(SettingsFile).Select(l => l.Split('\t'))
                .Where(v => v[0] == group).Select(v => v.Skip(1).ToArray()).FirstOrDefault();
            if (values == null)
            {
                values = new string[count];
                return (int)EU_ERROR_CODE.READ_SETTINGS;
            }
            return (int)EU_ERROR_CODE.NONE;
        }

        private static int SaveSettings(string group, params object[] values)
        {
            try
            {
                var lines = File.Exists(SettingsFile) ? File.ReadAllLines(SettingsFile).ToList() : new System.Collections.Generic.List<string>();
                lines.RemoveAll(l => l.Split('\t')[0] == group);
                lines.Add(group + "\t" + string.Join("\t", values.Select(v => v is bool ? ((bool)v ? "1" : "0") : Convert.ToString(v))));
                File.WriteAllLines(SettingsFile, lines);
                return (int)EU_ERROR_CODE.NONE;
            }
            catch (Exception)
            {
                return (int)EU_ERROR_CODE.SAVE_SETTINGS;
            }
        }

        public static int GetProxySettings(out bool useProxy, out bool anonymous, out string address, out string port,
            out string user, out string password, out bool savePassword)
        {
            string[] v;
            int result = LoadSettings("Proxy", 7, out v);
            useProxy = v[0] == "1"; anonymous = v[1] == "1"; address = v[2]; port = v[3];
            user = v[4]; password = v[5]; savePassword = v[6] == "1";
            return result;
        }

        public static int SetProxySettings(bool useProxy, bool anonymous, string address, string port,
            string user, string password, bool savePassword)
        {
            return SaveSettings("Proxy", useProxy, anonymous, address, port, user, password, savePassword);
        }

        public static int GetTSPSettings(out bool getStamps, out string address, out string port)
        {
            string[] v;
            int result = LoadSettings("TSP", 3, out v);
            getStamps = v[0] == "1"; address = v[1]; port = v[2];
            return result;
        }

        public static int SetTSPSettings(bool getStamps, string address, string port)
        {
            return SaveSettings("TSP", getStamps, address, port);
        }

        public static int GetOCSPSettings(out bool useOCSP, out bool beforeStore, out string address, out string port)
        {
            string[] v;
            int result = LoadSettings("OCSP", 4, out v);
            useOCSP = v[0] == "1"; beforeStore = v[1] == "1"; address = v[2]; port = v[3];
            return result;
        }

        public static int SetOCSPSettings(bool useOCSP, bool beforeStore, string address, string port)
        {
            return SaveSettings("OCSP", useOCSP, beforeStore, address, port);
        }

        public static int GetLDAPSettings(out bool useLDAP, out string address, out string port, out bool anonymous,
            out string user, out string password)
        {
            string[] v;
            int result = LoadSettings("LDAP", 6, out v);
            useLDAP = v[0] == "1"; address = v[1]; port = v[2]; anonymous = v[3] == "1"; user = v[4]; password = v[5];
            return result;
        }

        public static int SetLDAPSettings(bool useLDAP, string address, string port, bool anonymous,
            string user, string password)
        {
            return SaveSettings("LDAP", useLDAP, address, port, anonymous, user, password);
        }

        public static int GetCMPSettings(out bool useCMP, out string address, out string port, out string commonName)
        {
            string[] v;
            int result = LoadSettings("CMP", 4, out v);
            useCMP = v[0] == "1"; address = v[1]; port = v[2]; commonName = v[3];
            return result;
        }

        public static int SetCMPSettings(bool useCMP, string address, string port, string commonName)
        {
            return SaveSettings("CMP", useCMP, address, port, commonName);
        }

        public static int GetFileStoreSettings(out string path, out bool checkCRLs, out bool autoRefresh,
            out bool ownCertsOnly, out bool fullAndDeltaCRLs, out bool autoDownloadCRLs, out bool saveLoadedCerts,
            out int expireTime)
        {
            string[] v;
            int result = LoadSettings("FileStore", 8, out v);
            path = v[0]; checkCRLs = v[1] == "1"; autoRefresh = v[2] == "1"; ownCertsOnly = v[3] == "1";
            fullAndDeltaCRLs = v[4] == "1"; autoDownloadCRLs = v[5] == "1"; saveLoadedCerts = v[6] == "1";
            int.TryParse(v[7], out expireTime);
            return result;
        }

        public static int SetFileStoreSettings(string path, bool checkCRLs, bool autoRefresh, bool ownCertsOnly,
            bool fullAndDeltaCRLs, bool autoDownloadCRLs, bool saveLoadedCerts, int expireTime)
        {
            return SaveSettings("FileStore", path, checkCRLs, autoRefresh, ownCertsOnly, fullAndDeltaCRLs,
                autoDownloadCRLs, saveLoadedCerts, expireTime);
        }
    }
}
