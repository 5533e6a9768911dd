// Stand-in for the signing library behind IEUSignCP: start-up, private keys and key media.
// A key file is the stand-in's own plain format, one "name=value" a line: the owner's
// certificate data (subject, issuer, serial, publicKey) and a DSTU 4145 private key (privateKey)
// masked with a key derived from the password and salt by PBKDF2 over GOST 34.311. A wrong
// password gives a private key that does not match publicKey, and is refused.
// Key media: one media type (index 0), a file-system medium whose devices are the sub-folders of
// KeyMedia in the working folder; a device's description is its folder name, and it holds one
// key file. No dialog is shown, whatever the UI mode.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.UA;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

namespace EUSignCP
{
    public partial class IEUSignCP
    {
        private const string MediaFolder = "KeyMedia";

        private static readonly ECDomainParameters Curve =
            Dstu4145NamedCurves.GetByOid(UAObjectIdentifiers.dstu4145le.Branch("2.6"));

        private static bool initialized;
        private static bool uiMode;
        private static bool offlineMode;
        private static ECPrivateKeyParameters privateKey;
        private static EU_CERT_INFO_EX ownCertificate;

        public static bool IsInitialized()
        {
            return initialized;
        }

        public static int Initialize()
        {
            initialized = true;
            return (int)EU_ERROR_CODE.NONE;
        }

        public static void Finalize()
        {
            ResetPrivateKey();
            initialized = false;
        }

        public static void SetUIMode(bool useUI)
        {
            uiMode = useUI;
        }

        public static int SetModeSettings(bool offline)
        {
            offlineMode = offline;
            return (int)EU_ERROR_CODE.NONE;
        }

        public static int ReadPrivateKeyFile(string file, string password, out EU_CERT_OWNER_INFO info)
        {
            info = new EU_CERT_OWNER_INFO();
            if (!initialized)
            {
                return (int)EU_ERROR_CODE.NOT_INITIALIZED;
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(file);
            }
            catch (Exception)
            {
                return (int)EU_ERROR_CODE.FILE_READ;
            }
            try
            {
                var key = lines.Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(v => v[0], v => v[1]);
                var publicKey = Curve.Curve.DecodePoint(Convert.FromBase64String(key["publicKey"]));
                var masked = Convert.FromBase64String(key["privateKey"]);
                var pbkdf2 = new Pkcs5S2ParametersGenerator(new Gost3411Digest());
                pbkdf2.Init(Encoding.UTF8.GetBytes(password ?? ""), Convert.FromBase64String(key["salt"]), 10000);
                var mask = ((KeyParameter)pbkdf2.GenerateDerivedMacParameters(masked.Length * 8)).GetKey();
                var d = new BigInteger(1, masked.Select((b, i) => (byte)(b ^ mask[i])).ToArray());
                // DSTU 4145 public keys are Q = -dG.
                if (!Curve.G.Multiply(d).Negate().Normalize().Equals(publicKey.Normalize()))
                {
                    return (int)EU_ERROR_CODE.BAD_PRIVATE_KEY;
                }
                privateKey = new ECPrivateKeyParameters(d, Curve);
                ownCertificate = new EU_CERT_INFO_EX
                {
                    issuer = key["issuer"],
                    serial = key["serial"],
                    publicKeyType = (int)EU_KEYS_TYPE.DSTU_AND_ECDH_WITH_GOSTS,
                    keyUsageType = (int)EU_KEY_USAGE_TYPE.DIGITAL_SIGNATURE
                };
                return (int)EU_ERROR_CODE.NONE;
            }
            catch (Exception)
            {
                return (int)EU_ERROR_CODE.BAD_PRIVATE_KEY;
            }
        }

        public static bool IsPrivateKeyReaded()
        {
            return privateKey != null;
        }

        public static void ResetPrivateKey()
        {
            privateKey = null;
        }

        /// <summary>
        /// The stand-in runs no operation in the background, so there is nothing to reset.
        /// </summary>
        public static void ResetOperation()
        {
        }

        public static int EnumOwnCertificates(int index, out EU_CERT_INFO_EX info)
        {
            info = ownCertificate;
            return privateKey != null && index == 0 ? (int)EU_ERROR_CODE.NONE : (int)EU_ERROR_CODE.CERT_NOT_FOUND;
        }

        private static string[] MediaDevices()
        {
            return Directory.Exists(MediaFolder)
                ? Directory.GetDirectories(MediaFolder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()
                : new string[0];
        }

        public static int EnumKeyMediaDevices(int typeIndex, int devIndex, out string devDescription)
        {
            var devices = MediaDevices();
            devDescription = typeIndex == 0 && devIndex >= 0 && devIndex < devices.Length ? devices[devIndex] : null;
            return devDescription != null ? (int)EU_ERROR_CODE.NONE : (int)EU_ERROR_CODE.KEY_MEDIA_NOT_FOUND;
        }

        public static int GetPrivatekeyMediaEx(string devDescription, out EU_KEY_MEDIA keyMedia)
        {
            keyMedia = new EU_KEY_MEDIA { devIndex = Array.IndexOf(MediaDevices(), devDescription) };
            return keyMedia.devIndex >= 0 ? (int)EU_ERROR_CODE.NONE : (int)EU_ERROR_CODE.KEY_MEDIA_NOT_FOUND;
        }

        /// <summary>
        /// The library's own choice of device: the first one.
        /// </summary>
        public static int GetPrivatekeyMedia(out EU_KEY_MEDIA keyMedia)
        {
            keyMedia = new EU_KEY_MEDIA();
            return MediaDevices().Length > 0 ? (int)EU_ERROR_CODE.NONE : (int)EU_ERROR_CODE.KEY_MEDIA_NOT_FOUND;
        }

        public static int ReadPrivateKey(EU_KEY_MEDIA keyMedia, out EU_CERT_OWNER_INFO info)
        {
            info = new EU_CERT_OWNER_INFO();
            var devices = MediaDevices();
            if (keyMedia.typeIndex != 0 || keyMedia.devIndex < 0 || keyMedia.devIndex >= devices.Length)
            {
                return (int)EU_ERROR_CODE.KEY_MEDIA_NOT_FOUND;
            }
            var keyFile = Directory.GetFiles(Path.Combine(MediaFolder, devices[keyMedia.devIndex])).FirstOrDefault();
            return keyFile == null ? (int)EU_ERROR_CODE.KEY_MEDIA_NOT_FOUND : ReadPrivateKeyFile(keyFile, keyMedia.password, out info);
        }
    }
}
