// Stand-in for the signing library behind IEUSignCP: hashing, signing and signed data. A
// signature is DSTU 4145 with the loaded key over a GOST 34.311 hash (r and s, 32 bytes each).
// Signed data is the stand-in's own plain format, not CMS: a "SIGNED-DATA" line, one
// "SIGNER<tab>issuer<tab>serial<tab>base64 signature" line a signer, then "DATA<tab>base64 data"
// unless the signature is detached. As text it is the base64 of those bytes. No time stamp is
// added: the stand-in makes no network call. RSA is not supported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities;

namespace EUSignCP
{
    public partial class IEUSignCP
    {
        private class SignedData
        {
            public List<string[]> Signers = new List<string[]>();
            public byte[] Data;

            public byte[] ToBytes()
            {
                var lines = new[] { "SIGNED-DATA" }.Concat(Signers.Select(s => "SIGNER\t" + string.Join("\t", s)));
                if (Data != null)
                {
                    lines = lines.Concat(new[] { "DATA\t" + Convert.ToBase64String(Data) });
                }
                return Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n");
            }

            public static int Parse(byte[] bytes, out SignedData signed)
            {
                signed = new SignedData();
                var lines = Encoding.UTF8.GetString(bytes).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (lines.Length == 0 || lines[0] != "SIGNED-DATA")
                    {
                        return (int)EU_ERROR_CODE.BAD_SIGNED_DATA;
                    }
                    foreach (var fields in lines.Skip(1).Select(l => l.Split('\t')))
                    {
                        if (fields[0] == "SIGNER" && fields.Length == 4)
                            signed.Signers.Add(fields.Skip(1).ToArray());
                        else if (fields[0] == "DATA" && fields.Length == 2)
                            signed.Data = Convert.FromBase64String(fields[1]);
                        else
                            return (int)EU_ERROR_CODE.BAD_SIGNED_DATA;
                    }
                    return (int)EU_ERROR_CODE.NONE;
                }
                catch (FormatException)
                {
                    return (int)EU_ERROR_CODE.BAD_SIGNED_DATA;
                }
            }
        }

        private static int ReadFile(string fileName, out byte[] data)
        {
            try
            {
                data = File.ReadAllBytes(fileName);
                return (int)EU_ERROR_CODE.NONE;
            }
            catch (Exception)
            {
                data = null;
                return (int)EU_ERROR_CODE.FILE_READ;
            }
        }

        private static int WriteFile(string fileName, byte[] data)
        {
            try
            {
                File.WriteAllBytes(fileName, data);
                return (int)EU_ERROR_CODE.NONE;
            }
            catch (Exception)
            {
                return (int)EU_ERROR_CODE.FILE_WRITE;
            }
        }

        private static int FromText(string text, out byte[] data)
        {
            try
            {
                data = Convert.FromBase64String(text ?? "");
                return (int)EU_ERROR_CODE.NONE;
            }
            catch (FormatException)
            {
                data = null;
                return (int)EU_ERROR_CODE.INVALID_PARAMETER;
            }
        }

        private static int ReadSigned(string text, out SignedData signed)
        {
            byte[] bytes;
            signed = null;
            return FromText(text, out bytes) != (int)EU_ERROR_CODE.NONE
                ? (int)EU_ERROR_CODE.BAD_SIGNED_DATA : SignedData.Parse(bytes, out signed);
        }

        private static int ReadSignedFile(string fileName, out SignedData signed)
        {
            byte[] bytes;
            signed = null;
            int result = ReadFile(fileName, out bytes);
            return result != (int)EU_ERROR_CODE.NONE ? result : SignedData.Parse(bytes, out signed);
        }

        private static byte[] Hash(IDigest digest, byte[] data)
        {
            var hash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            return hash;
        }

        private static byte[] RawSign(byte[] hash)
        {
            var signer = new Dstu4145Signer();
            signer.Init(true, privateKey);
            var rs = signer.GenerateSignature(hash);
            int length = (Curve.N.BitLength + 7) / 8;
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(length, rs[0]), BigIntegers.AsUnsignedByteArray(length, rs[1]));
        }

        private static string[] SignerRecord(byte[] hash)
        {
            return new[] { ownCertificate.issuer, ownCertificate.serial, Convert.ToBase64String(RawSign(hash)) };
        }

        public static int CtxCreate(out IntPtr context)
        {
            context = Marshal.AllocHGlobal(EUMarshal.PTR_SIZE);
            return (int)EU_ERROR_CODE.NONE;
        }

        public static void CtxFree(IntPtr context)
        {
            Marshal.FreeHGlobal(context);
        }

        public static int CtxHashFile(IntPtr context, int hashAlgo, byte[] hashAlgoParameters, string fileName, out string hash)
        {
            byte[] data;
            hash = null;
            int result = ReadFile(fileName, out data);
            if (result == (int)EU_ERROR_CODE.NONE)
            {
                hash = Convert.ToBase64String(Hash(hashAlgo == (int)EU_GENERIC_HASH_TYPE.SHA256
                    ? (IDigest)new Sha256Digest() : new Gost3411Digest(), data));
            }
            return result;
        }

        public static int SignFile(string fileName, string signedFileName, bool externalSign)
        {
            byte[] data = null;
            int result = privateKey == null ? (int)EU_ERROR_CODE.PRIVATE_KEY_NOT_READ : ReadFile(fileName, out data);
            if (result != (int)EU_ERROR_CODE.NONE)
            {
                return result;
            }
            var signed = new SignedData { Data = externalSign ? null : data };
            signed.Signers.Add(SignerRecord(Hash(new Gost3411Digest(), data)));
            return WriteFile(signedFileName, signed.ToBytes());
        }

        public static int SignHash(string hash, out string sign)
        {
            byte[] hashBytes = null;
            sign = null;
            int result = privateKey == null ? (int)EU_ERROR_CODE.PRIVATE_KEY_NOT_READ : FromText(hash, out hashBytes);
            if (result == (int)EU_ERROR_CODE.NONE)
            {
                var signed = new SignedData();
                signed.Signers.Add(SignerRecord(hashBytes));
                sign = Convert.ToBase64String(signed.ToBytes());
            }
            return result;
        }

        public static int RawSignHash(string hash, out string sign)
        {
            byte[] hashBytes = null;
            sign = null;
            int result = privateKey == null ? (int)EU_ERROR_CODE.PRIVATE_KEY_NOT_READ : FromText(hash, out hashBytes);
            if (result == (int)EU_ERROR_CODE.NONE)
            {
                sign = Convert.ToBase64String(RawSign(hashBytes));
            }
            return result;
        }

        public static int RawSignFile(string fileName, string signFileName)
        {
            byte[] data = null;
            int result = privateKey == null ? (int)EU_ERROR_CODE.PRIVATE_KEY_NOT_READ : ReadFile(fileName, out data);
            return result != (int)EU_ERROR_CODE.NONE ? result : WriteFile(signFileName, RawSign(Hash(new Gost3411Digest(), data)));
        }

        public static int SignFileRSA(string fileName, string signedFileName, bool externalSign)
        {
            return (int)EU_ERROR_CODE.NOT_SUPPORTED;
        }

        public static int SignHashRSA(string hash, out string sign)
        {
            sign = null;
            return (int)EU_ERROR_CODE.NOT_SUPPORTED;
        }

        private static bool HasOwnSigner(SignedData signed)
        {
            return privateKey != null &&
                signed.Signers.Any(s => s[0] == ownCertificate.issuer && s[1] == ownCertificate.serial);
        }

        public static int IsAlreadySigned(string sign, out bool isAlreadySigned)
        {
            SignedData signed;
            int result = ReadSigned(sign, out signed);
            isAlreadySigned = result == (int)EU_ERROR_CODE.NONE && HasOwnSigner(signed);
            return result;
        }

        public static int IsFileAlreadySigned(string fileName, out bool isAlreadySigned)
        {
            SignedData signed;
            int result = ReadSignedFile(fileName, out signed);
            isAlreadySigned = result == (int)EU_ERROR_CODE.NONE && HasOwnSigner(signed);
            return result;
        }

        public static int GetSignsCount(string sign, out int count)
        {
            SignedData signed;
            int result = ReadSigned(sign, out signed);
            count = result == (int)EU_ERROR_CODE.NONE ? signed.Signers.Count : 0;
            return result;
        }

        public static int GetFileSignsCount(string fileName, out int count)
        {
            SignedData signed;
            int result = ReadSignedFile(fileName, out signed);
            count = result == (int)EU_ERROR_CODE.NONE ? signed.Signers.Count : 0;
            return result;
        }

        private static int SignerInfo(int result, int signIndex, SignedData signed, out EU_CERT_INFO_EX info)
        {
            info = new EU_CERT_INFO_EX();
            if (result != (int)EU_ERROR_CODE.NONE)
            {
                return result;
            }
            if (signIndex < 0 || signIndex >= signed.Signers.Count)
            {
                return (int)EU_ERROR_CODE.INVALID_PARAMETER;
            }
            info.issuer = signed.Signers[signIndex][0];
            info.serial = signed.Signers[signIndex][1];
            return result;
        }

        /// <summary>
        /// Only issuer and serial are filled in, from the signer's line, and every other field of
        /// info keeps its default value. certificate is left as passed in this stub, unlike the
        /// library, which also returns the signer's certificate.
        /// </summary>
        public static int GetSignerInfo(int signIndex, string sign, out EU_CERT_INFO_EX info, ref byte[] certificate)
        {
            SignedData signed;
            return SignerInfo(ReadSigned(sign, out signed), signIndex, signed, out info);
        }

        /// <summary>
        /// As in GetSignerInfo, only issuer and serial are filled in, and certificate is left
        /// unchanged in this stub.
        /// </summary>
        public static int GetFileSignerInfo(int signIndex, string fileName, out EU_CERT_INFO_EX info, ref byte[] certificate)
        {
            SignedData signed;
            return SignerInfo(ReadSignedFile(fileName, out signed), signIndex, signed, out info);
        }

        private static int RemoveSigner(int result, int signIndex, SignedData signed)
        {
            if (result != (int)EU_ERROR_CODE.NONE)
            {
                return result;
            }
            if (signIndex < 0 || signIndex >= signed.Signers.Count)
            {
                return (int)EU_ERROR_CODE.INVALID_PARAMETER;
            }
            signed.Signers.RemoveAt(signIndex);
            return result;
        }

        public static int RemoveSign(int signIndex, string sign, out string newSign)
        {
            SignedData signed;
            int result = RemoveSigner(ReadSigned(sign, out signed), signIndex, signed);
            newSign = result == (int)EU_ERROR_CODE.NONE ? Convert.ToBase64String(signed.ToBytes()) : null;
            return result;
        }

        public static int RemoveSignFile(int signIndex, string signedFileName, string newSignedFileName)
        {
            SignedData signed;
            int result = RemoveSigner(ReadSignedFile(signedFileName, out signed), signIndex, signed);
            return result != (int)EU_ERROR_CODE.NONE ? result : WriteFile(newSignedFileName, signed.ToBytes());
        }

        public static int AppendSignHash(string hash, string previousSign, ref string sign)
        {
            SignedData signed = null;
            byte[] hashBytes = null;
            int result = privateKey == null ? (int)EU_ERROR_CODE.PRIVATE_KEY_NOT_READ : ReadSigned(previousSign, out signed);
            if (result == (int)EU_ERROR_CODE.NONE)
            {
                result = FromText(hash, out hashBytes);
            }
            if (result == (int)EU_ERROR_CODE.NONE)
            {
                signed.Signers.Add(SignerRecord(hashBytes));
                sign = Convert.ToBase64String(signed.ToBytes());
            }
            return result;
        }

        /// <summary>
        /// Signs the data that the signed file holds, or else the data file's, and keeps the data
        /// in the output unless the signature is detached.
        /// </summary>
        public static int AppendSignFile(string fileName, string previousSignFileName, string signedFileName, bool externalSign)
        {
            SignedData signed = null;
            byte[] data = null;
            int result = privateKey == null ? (int)EU_ERROR_CODE.PRIVATE_KEY_NOT_READ : ReadSignedFile(previousSignFileName, out signed);
            if (result == (int)EU_ERROR_CODE.NONE)
            {
                data = signed.Data;
                result = data != null ? result : ReadFile(fileName, out data);
            }
            if (result != (int)EU_ERROR_CODE.NONE)
            {
                return result;
            }
            signed.Signers.Add(SignerRecord(Hash(new Gost3411Digest(), data)));
            signed.Data = externalSign ? null : data;
            return WriteFile(signedFileName, signed.ToBytes());
        }
    }
}
