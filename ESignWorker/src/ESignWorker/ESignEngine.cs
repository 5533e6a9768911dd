/*
 * Drives the EUSignCP library through a fixed sequence: InitLib configures and starts it,
 * ReadPrivKeyFromFile or ReadPrivKeyFromMedia loads the signer's key, and then SignFile or
 * AppendSignToFile produces or extends a signature, either as a file next to the input or, in hash
 * mode, as a string held in memory. Every public method reports through the shared errorCode and
 * errorStr fields and returns a bool, so callers read ErrorCode and ErrorStr after a false result.
 * Hash mode links the two signing calls through the hashSign field: SignFile stores a signature
 * there and AppendSignToFile adds signers to it. File-store and default network settings are
 * written only where the library reports READ_SETTINGS, meaning nothing is stored yet, unless a
 * recreate is asked for.
 */
using System;
using EUSignCP;
using System.IO;

namespace ESignWorker
{
    public class ESignEngine
    {
        /// <summary>
        /// Filled as an out parameter by ReadPrivateKeyFile or ReadPrivateKey when a key is read,
        /// and set back to a default struct by ClearPrivKey.
        /// </summary>
        public IEUSignCP.EU_CERT_OWNER_INFO CertOwnerInfo;
        /// <summary>
        /// This field and the offline, time-stamp and time-server fields below are applied only
        /// inside InitLib, and only when the library was not yet initialized. Changing them later
        /// has no effect through this class.
        /// </summary>
        public bool UseUImode = false;
        public bool UseOfflineMode = false;
        public bool UseTimeInSign = true;
        public string TimeServer = "acskidd.gov.ua";
        public string TimePort = "80";
        /// <summary>
        /// Holds the text of the last outcome. Success paths put a success message here too, so it
        /// is not only an error text.
        /// </summary>
        private string errorStr = "";
        /// <summary>
        /// Some early returns set only errorStr, so in those cases this field keeps whatever value
        /// an earlier call left in it.
        /// </summary>
        private int errorCode;
        /// <summary>
        /// When true, the file is hashed and the signature is kept in hashSign instead of being
        /// written to disk.
        /// </summary>
        public bool UseHashSign = false;
        /// <summary>
        /// Raw signatures are produced by SignFile only. AppendSignToFile rejects this mode at
        /// once.
        /// </summary>
        public bool UseRawSign = false;
        // The signature that the hash path keeps in memory, for the next hash-mode append.
        private string hashSign = "";
        /// <summary>
        /// When the user's own key has already signed the data, true removes that signature and
        /// signs again, while false makes AppendSignToFile fail.
        /// </summary>
        public bool ResignIfSigned = true;
        public int ErrorCode
        {
            get { return errorCode; }
        }
        public string ErrorStr
        {
            get { return errorStr; }
        }

        /// <summary>
        /// Starts the library only if it is not yet initialized. A second call returns true without
        /// applying sertPath or any of the mode fields. The result is true when initialization and,
        /// if a path is given, the file-store update both succeed.
        /// </summary>
        public bool InitLib(string sertPath)
        {
            try
            {
                if (!IEUSignCP.IsInitialized())
                {
                    IEUSignCP.SetUIMode(UseUImode);
                    errorCode = IEUSignCP.Initialize();

                    if (errorCode != (int)EU_ERROR_CODE.NONE)
                    {
                        errorStr = IEUSignCP.GetErrorDesc(errorCode);
                        return false;
                    }

                    IEUSignCP.SetUIMode(UseUImode);
                    IEUSignCP.SetModeSettings(UseOfflineMode);

                    // Writes empty, disabled proxy, TSP, OCSP, LDAP and CMP settings only where
                    // none are stored. Its result is ignored, and the next line then overwrites
                    // the TSP values from the public fields.
                    SetDefaultSettings(false);
                    // отримання мітки часу
                    IEUSignCP.SetTSPSettings(UseTimeInSign, TimeServer, TimePort);

                    // An empty or null sertPath keeps the certificate store path the library
                    // already has.
                    if (!String.IsNullOrEmpty(sertPath))
                    {
                        errorCode = SetFileStoreSettings(sertPath);
                        if (errorCode != (int)EU_ERROR_CODE.NONE)
                        {
                            errorStr = IEUSignCP.GetErrorDesc(errorCode);
                        }
                        return errorCode == (int)EU_ERROR_CODE.NONE;
                    }
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // -1 is not a library code. It marks a managed exception whose message goes into
                // errorStr, after which the library is finalized on a best-effort basis.
                errorCode = -1;
                errorStr = ex.Message;
                try
                {
                    IEUSignCP.Finalize();
                }
                catch
                {
                }
                return false;
            }
        }
        /// <summary>
        /// Works through proxy, TSP, OCSP, LDAP and CMP in order. Each stage reads its settings
        /// and, on READ_SETTINGS or when recreate is true, writes disabled, empty values. A stage
        /// runs only if the previous one ended with NONE, so the first failing read or write skips
        /// all later stages, and false is returned.
        /// </summary>
        public bool SetDefaultSettings(bool recreate)
        {
            string path;

            // On recreate the store path is also reset to an empty string, but only if the current
            // path can be read or defaulted. The result of that reset is not checked.
            if (recreate && GetCertificatesPath(out path))
            {
                SetFileStoreSettings("");
            }

            // These out values are discarded. Only the returned codes steer the method.
            bool check, useFileCache, saveLoadedCerts, certsOnly;
            string proxyAddress, proxyPort, proxyUser, proxyPassword, commonName;
            bool proxyAnon;
            int result;
            
            result = IEUSignCP.GetProxySettings(out check, out proxyAnon, 
                out proxyAddress, out proxyPort, out proxyUser, out proxyPassword, out saveLoadedCerts);
           
            // For example, if the proxy read returns NONE and recreate is false, nothing is
            // written and the method moves on to TSP.
            if (result == (int)EU_ERROR_CODE.READ_SETTINGS || recreate)
            {
                result = IEUSignCP.SetProxySettings(false, false, "", "", "", "", false);
            }
            if ( result == (int)EU_ERROR_CODE.NONE )
            {
                result = IEUSignCP.GetTSPSettings(out check, out proxyAddress, out proxyPort);

                if (result == (int)EU_ERROR_CODE.READ_SETTINGS || recreate)
                {
                    result = IEUSignCP.SetTSPSettings(false, "", "");
                }
            }
            if ( result == (int)EU_ERROR_CODE.NONE )
            {
                result = IEUSignCP.GetOCSPSettings(out check, out useFileCache, out proxyAddress, out proxyPort);

                if (result == (int)EU_ERROR_CODE.READ_SETTINGS || recreate)
                {
                    result = IEUSignCP.SetOCSPSettings(false, false, "", "");
                }
            }
            if ( result == (int)EU_ERROR_CODE.NONE )
            {
                result = IEUSignCP.GetLDAPSettings(out check, out proxyAddress, out proxyPort, out certsOnly,
                    out proxyUser, out proxyPassword);

                if (result == (int)EU_ERROR_CODE.READ_SETTINGS || recreate)
                {
                    result = IEUSignCP.SetLDAPSettings(false, "", "", false, "", "");
                }
            }
            if ( result == (int)EU_ERROR_CODE.NONE )
            {
                result = IEUSignCP.GetCMPSettings(out check, out proxyAddress, out proxyPort, out commonName);

                if (result == (int)EU_ERROR_CODE.READ_SETTINGS || recreate)
                {
                    result = IEUSignCP.SetCMPSettings(false, "", "", "");
                }
            }

            return result == (int)EU_ERROR_CODE.NONE;
        }
        /// <summary>
        /// Needs a key already read and a non-empty path, in that order of checks. Neither failure
        /// sets errorCode.
        /// </summary>
        public bool SignFile(string filePath, bool externalSign)
        {
            if (!IEUSignCP.IsPrivateKeyReaded())
            {
                errorStr = "Особистий ключ не зчитано";
                return false;
            }
            if (String.IsNullOrEmpty(filePath))
            {
                errorStr = "Файл для підпису не обрано";
                return false;
            }

            string inFile, outFile;
            // Fixed to DSTU-4145 here. It picks both the hash algorithm in HashFile and which
            // signing call the switches below make.
            int certType = (int)IEUSignCP.EU_KEYS_TYPE.DSTU_AND_ECDH_WITH_GOSTS;

            {
                inFile = filePath;

                // Hash mode: the file is hashed with GOST 34.311 and the hash is signed, normally
                // or raw. No output file is written.
                if (UseHashSign)
                {
                    string hash = "", sign = "";

                    errorCode = HashFile(inFile, certType, ref hash);
                    if (errorCode != (int)EU_ERROR_CODE.NONE)
                    {
                        errorStr = IEUSignCP.GetErrorDesc(errorCode);
                        return false;
                    }
                    if (UseRawSign)
                    {
                        errorCode = IEUSignCP.RawSignHash(hash, out sign);
                    }
                    else
                        switch (certType)
                        {
                            case (int)IEUSignCP.EU_KEYS_TYPE.DSTU_AND_ECDH_WITH_GOSTS:
                                {
                                    errorCode = IEUSignCP.SignHash(hash, out sign);
                                    break;
                                }
                            case (int)IEUSignCP.EU_KEYS_TYPE.RSA_WITH_SHA:
                                {
                                    errorCode = IEUSignCP.SignHashRSA(hash, out sign);
                                    break;
                                }
                            default:
                                {
                                    errorCode = (int)EU_ERROR_CODE.NOT_SUPPORTED;
                                    break;
                                }
                        }

                    if (errorCode != (int)EU_ERROR_CODE.NONE)
                    {
                        errorStr = IEUSignCP.GetErrorDesc(errorCode);
                        return false;
                    }

                    // Replaces any earlier in-memory signature. A later AppendSignToFile in hash
                    // mode adds signers to this value.
                    hashSign = sign;
                }
                else
                {
                    if (UseRawSign)
                    {
                        // For example, "doc.pdf" is signed into "doc.pdf.raw.sig".
                        outFile = inFile + ".raw.sig";
                        errorCode = IEUSignCP.RawSignFile(inFile, outFile);
                        if (errorCode != (int)EU_ERROR_CODE.NONE)
                        {
                            errorStr = IEUSignCP.GetErrorDesc(errorCode);
                            return false;
                        }
                    }
                    else
                    {
                        // For example, "doc.pdf" is signed into "doc.pdf.p7s". The externalSign
                        // flag is passed to the library unchanged.
                        outFile = inFile + ".p7s";
                        switch (certType)
                        {
                            case (int)IEUSignCP.EU_KEYS_TYPE.DSTU_AND_ECDH_WITH_GOSTS:
                                {
                                    errorCode = IEUSignCP.SignFile(inFile, outFile, externalSign);
                                    break;
                                }
                            case (int)IEUSignCP.EU_KEYS_TYPE.RSA_WITH_SHA:
                                {
                                    errorCode = IEUSignCP.SignFileRSA(inFile, outFile, externalSign);
                                    break;
                                }
                            default:
                                {
                                    errorCode = (int)EU_ERROR_CODE.NOT_SUPPORTED;
                                    break;
                                }
                        }

                        if (errorCode != (int)EU_ERROR_CODE.NONE)
                        {
                            errorStr = IEUSignCP.GetErrorDesc(errorCode);
                            return false;
                        }
                    }
                }

            }

            // Success clears the code and leaves a success message in errorStr.
            errorCode = (int)EU_ERROR_CODE.NONE;
            errorStr = "Файл успішно підписано";
            return true;
        }

        #region AppendSignToFile

        /// <summary>
        /// Adds the current user's signature to an existing signature, or creates one if none
        /// exists. Hash mode works on hashSign in memory, and file mode works on a ".p7s" container
        /// beside the data. A signature by the same user is replaced only when ResignIfSigned is
        /// true.
        /// </summary>
        public bool AppendSignToFile(string filePath, bool externalSign)
        {
            if (!IEUSignCP.IsPrivateKeyReaded())
            {
                errorStr = "Особистий ключ не зчитано";
                return false;
            }
            if (UseRawSign)
            {
                errorStr = "Додавання підпису до простого підпису не підтримується";
                return false;
            }
            if (String.IsNullOrEmpty(filePath))
            {
                errorStr = "Файл для підпису не обрано";
                return false;
            }

            string inFile, outFile;
            int certType = (int)IEUSignCP.EU_KEYS_TYPE.DSTU_AND_ECDH_WITH_GOSTS;

            if (certType != (int)IEUSignCP.EU_KEYS_TYPE.DSTU_AND_ECDH_WITH_GOSTS)
            {
                errorStr = "Додавання підпису можливо лише для підпису за алгоритмом ДСТУ-4145";
                return false;
            }

            inFile = filePath;

            bool alreadySigned;

            if (UseHashSign)
            {
                // Hash mode starts from the signature kept by an earlier SignFile or
                // AppendSignToFile call, so SignFile with UseHashSign must run first.
                string hash = "", sign = "", addSign = hashSign;

                if (addSign == "")
                {
                    errorStr = "Підпис відсутній";
                    return false;
                }

                // Asks whether the signature already holds a signer matching the key that was
                // read.
                errorCode = IEUSignCP.IsAlreadySigned(addSign, out alreadySigned);
                if (errorCode != (int)EU_ERROR_CODE.NONE)
                {
                    errorStr = IEUSignCP.GetErrorDesc(errorCode);
                    return false;
                }

                if (alreadySigned)
                {
                    if (!ResignIfSigned)
                    {
                        errorStr = "Файл вже підписан користувачем. Перепідписати? - ні";
                        return false;
                    }

                    int ownSignIndex;

                    // Finds which signer slot belongs to the user's own certificate, so that
                    // exactly that signer can be removed before the new one is appended.
                    errorCode = GetOwnSignIndex(addSign, certType, out ownSignIndex);
                    if (errorCode != (int)EU_ERROR_CODE.NONE)
                    {
                        errorStr = IEUSignCP.GetErrorDesc(errorCode);
                        return false;
                    }

                    string removeSign;

                    errorCode = IEUSignCP.RemoveSign(ownSignIndex, addSign, out removeSign);
                    if (errorCode != (int)EU_ERROR_CODE.NONE)
                    {
                        errorStr = IEUSignCP.GetErrorDesc(errorCode);
                        return false;
                    }

                    addSign = removeSign;
                }

                // The file is hashed again and appended as a new signer to addSign, which at this
                // point has the user's old signature already removed if there was one.
                errorCode = HashFile(inFile, certType, ref hash);
                if (errorCode != (int)EU_ERROR_CODE.NONE)
                {
                    errorStr = IEUSignCP.GetErrorDesc(errorCode);
                    return false;
                }

                errorCode = IEUSignCP.AppendSignHash(hash, addSign, ref sign);
                if (errorCode != (int)EU_ERROR_CODE.NONE)
                {
                    errorStr = IEUSignCP.GetErrorDesc(errorCode);
                    return false;
                }
                // The combined signature becomes the new in-memory signature for any further
                // appends.
                hashSign = sign;
            }
            else
            {
                alreadySigned = false;
                bool isContainer = false;
                // Only a ".p7s" input can be an existing container. Any other file is signed as
                // data, into its own ".p7s".
                string ext = Path.GetExtension(inFile).ToLower();
                if (ext == ".p7s")
                {
                    if (File.Exists(inFile))
                    {
                        // A ".p7s" file that the library rejects with BAD_SIGNED_DATA is not a
                        // failure. It stays non-container and is signed as data, so "x.p7s" would
                        // produce "x.p7s.p7s". Any other error aborts.
                        errorCode = IEUSignCP.IsFileAlreadySigned(inFile, out alreadySigned);
                        isContainer = errorCode == (int)EU_ERROR_CODE.NONE;
                        if (errorCode != (int)EU_ERROR_CODE.NONE)
                        {
                            errorStr = IEUSignCP.GetErrorDesc(errorCode);
                            if (errorCode != (int)EU_ERROR_CODE.BAD_SIGNED_DATA)
                            {
                                return false;
                            }
                        }
                    }
                }

                string origFile = inFile;
                if (isContainer)
                {
                    // A signed container, whoever signed it, is added to: the four-character
                    // ".p7s" is removed from the name to get the data file. For example,
                    // "doc.pdf.p7s" becomes "doc.pdf", and the output goes back to "doc.pdf.p7s".
                    inFile = origFile.Substring(0, origFile.Length - 4);
                }

                // For a plain data file, "doc.pdf" gives "doc.pdf.p7s". For a container, outFile
                // equals the original ".p7s" path again.
                outFile = inFile + ".p7s";

                // A random non-negative number makes a fresh temp name for each call, for example
                // "doc.pdf.p7s12345.tmp".
                string tmpFile = outFile + new Random().Next().ToString() + ".tmp";

                // alreadySigned can be true only in the container case, because only
                // IsFileAlreadySigned sets it.
                if (alreadySigned)
                {
                    if (!ResignIfSigned)
                    {
                        errorStr = "Файл вже підписан користувачем. Перепідписати? - ні";
                        return false;
                    }

                    int ownSignIndex;

                    // Locates the user's own signer in the existing container, matched by issuer
                    // and serial.
                    errorCode = GetFileOwnSignIndex(outFile, certType, out ownSignIndex);
                    if (errorCode != (int)EU_ERROR_CODE.NONE)
                    {
                        errorStr = IEUSignCP.GetErrorDesc(errorCode);
                        return false;
                    }

                    // Writes a copy of the container without the user's old signature into
                    // tmpFile. outFile stays untouched until the append below succeeds.
                    errorCode = IEUSignCP.RemoveSignFile(ownSignIndex, outFile, tmpFile);
                    if (errorCode != (int)EU_ERROR_CODE.NONE)
                    {
                        errorStr = IEUSignCP.GetErrorDesc(errorCode);
                        return false;
                    }
                }

                if (alreadySigned || File.Exists(outFile))
                {
                    // When the file is already signed, the append reads the stripped temp file and
                    // writes straight over outFile. An existing outFile that the user has not
                    // signed is added to into the temp file, which then replaces outFile.
                    errorCode = IEUSignCP.AppendSignFile(inFile, alreadySigned ? tmpFile : outFile,
                        alreadySigned ? outFile : tmpFile, externalSign);
                }
                else
                {
                    // No container exists yet, so a fresh signature is written to tmpFile and
                    // moved into place afterwards.
                    errorCode = IEUSignCP.SignFile(inFile, tmpFile, externalSign);
                }

                if (errorCode != (int)EU_ERROR_CODE.NONE)
                {
                    // In the already-signed case tmpFile holds the stripped container, and it is
                    // removed before returning the error.
                    if (alreadySigned)
                    {
                        File.Delete(tmpFile);
                    }

                    errorStr = IEUSignCP.GetErrorDesc(errorCode);
                    return false;
                }

                // When already signed, tmpFile was only the input and is now deleted. Otherwise
                // tmpFile is the new result. outFile is deleted first because the two-argument
                // File.Move fails when the destination exists, and File.Delete does not throw for
                // a missing file.
                if (alreadySigned)
                {
                    File.Delete(tmpFile);
                }
                else
                {
                    File.Delete(outFile);
                    File.Move(tmpFile, outFile);
                }
            }

            errorCode = (int)EU_ERROR_CODE.NONE;
            errorStr = "Файл успішно підписано";
            return true;
        }

        #endregion

        #region GetOwnSignIndex
        /// <summary>
        /// Returns index to sign of own user own certificate
        /// </summary>
        /// <param name="sign">binary data of sign</param>
        /// <param name="publicKeyType">public key type of own certificate (DSTU-4145 or RSA)</param>
        /// <returns> sign index
        /// EU_ERROR_CODE.NONE in case of success,
        /// EU_ERROR_CODE.INVALID_PARAMETER if own certificate not readed
        /// EU_ERROR_CODE.CERT_NOT_FOUND if sign not contains own certificates
        /// another EU_ERROR_CODE error code otherwise
        /// </returns>
        private int GetOwnSignIndex(string sign, int publicKeyType, out int signIndex)
        {
            // Reads the user's signing certificate first, then walks the signers from index 0 and
            // returns the first whose issuer and serial both match. Serial numbers are unique only
            // within one issuer, so both are compared.
            int count;
            IEUSignCP.EU_CERT_INFO_EX info, certInfo;
            byte[] pubKey = null;

            // -1 is left in signIndex on every path that does not find a match.
            signIndex = -1;
            // The helper writes its own message into errorStr. AppendSignToFile then replaces that
            // message with the description of INVALID_PARAMETER.
            if (!GetOwnSignCertificate(publicKeyType, out certInfo, true))
            {
                return (int)EU_ERROR_CODE.INVALID_PARAMETER;
            }

            // Unlike GetFileOwnSignIndex, this method also writes each library result into the
            // shared errorCode field.
            errorCode = IEUSignCP.GetSignsCount(sign, out count);
            if (errorCode != (int)EU_ERROR_CODE.NONE)
            {
                return errorCode;
            }
            for (int i = 0; i < count; i++)
            {
                errorCode = IEUSignCP.GetSignerInfo(i, sign, out info, ref pubKey);
                if (errorCode != (int)EU_ERROR_CODE.NONE)
                {
                    return errorCode;
                }
                if (info.issuer == certInfo.issuer && info.serial == certInfo.serial)
                {
                    signIndex = i;
                    return (int)EU_ERROR_CODE.NONE;
                }
            }

            return (int)EU_ERROR_CODE.CERT_NOT_FOUND;
        }

        // Знаходить особистий сертифікат за параметром шифрування
        private bool GetOwnSignCertificate(int publicKeyType, out IEUSignCP.EU_CERT_INFO_EX info, bool showError)
        {
            // Enumerates the user's certificates from index 0 until one has the requested key type
            // and the DIGITAL_SIGNATURE usage bit set. The loop ends only on such a match or on an
            // error, and CERT_NOT_FOUND means the list ran out.
            int index = 0;
            do
            {
                errorCode = IEUSignCP.EnumOwnCertificates(index, out info);
                if (errorCode != (int)EU_ERROR_CODE.NONE)
                {
                    if (errorCode == (int)EU_ERROR_CODE.CERT_NOT_FOUND)
                    {
                        if (showError)
                        {
                            errorStr = "Власний сертифікат підпису з відкритим ключем " +
                                ((publicKeyType == (int)IEUSignCP.EU_KEYS_TYPE.DSTU_AND_ECDH_WITH_GOSTS) ? "ДСТУ-4145" : "RSA") +
                                " не знайдено";
                        }
                    }
                    else if (showError)
                    {
                        errorStr = IEUSignCP.GetErrorDesc(errorCode);
                    }
                    return false;
                }

                // The mask test accepts certificates that have other usage bits too. For example,
                // a key usage holding signature and key agreement passes as long as every
                // DIGITAL_SIGNATURE bit is set.
                if (info.publicKeyType == publicKeyType &&
                    (info.keyUsageType & (int)EU_KEY_USAGE_TYPE.DIGITAL_SIGNATURE) ==
                    (int)EU_KEY_USAGE_TYPE.DIGITAL_SIGNATURE)
                {
                    return true;
                }
                index++;
            } while (true);
        }

        // hash

        private int HashFile(string fileName,
            int certKeyType, ref string hash)
        {
            // No extra algorithm parameters are passed to the hash call.
            byte[] hashAlgoParameters = null;

            IntPtr context = IntPtr.Zero;


            // DSTU-4145 keys get GOST 34.311. Any other key type, such as RSA, gets SHA-256.
            int hashAlgo = (certKeyType == (int)IEUSignCP.EU_KEYS_TYPE.DSTU_AND_ECDH_WITH_GOSTS) ?
                (int)EU_GENERIC_HASH_TYPE.GOST34311 : (int)EU_GENERIC_HASH_TYPE.SHA256;

            // A fresh library context is created for each hash and freed on both the error path
            // and the success path.
            errorCode = IEUSignCP.CtxCreate(out context);
            if (errorCode != (int)EU_ERROR_CODE.NONE)
            {
                return errorCode;
            }

            errorCode = IEUSignCP.CtxHashFile(context, hashAlgo,
                hashAlgoParameters, fileName, out hash);
            if (errorCode != (int)EU_ERROR_CODE.NONE)
            {
                IEUSignCP.CtxFree(context);
                return errorCode;
            }

            IEUSignCP.CtxFree(context);

            return (int)EU_ERROR_CODE.NONE;
        }

        /// <summary>
        /// Returns index to file sign of own user own certificate
        /// </summary>
        /// <param name="fileName">name of file to examine</param>
        /// <param name="publicKeyType">public key type of own certificate (DSTU-4145 or RSA)</param>
        /// <returns> file sign index
        /// EU_ERROR_CODE.NONE in case of success,
        /// EU_ERROR_CODE.INVALID_PARAMETER if own certificate not readed
        /// EU_ERROR_CODE.CERT_NOT_FOUND if file signs not contains own certificates
        /// another EU_ERROR_CODE error code otherwise
        /// </returns>
        private int GetFileOwnSignIndex(string fileName, int publicKeyType,
            out int signIndex)
        {
            // Same search as GetOwnSignIndex, but it reads the signers of a signed file and keeps
            // library results in a local variable instead of errorCode.
            int count;
            IEUSignCP.EU_CERT_INFO_EX info, certInfo;
            byte[] pubKey = null;

            signIndex = -1;
            if (!GetOwnSignCertificate(publicKeyType, out certInfo, true))
            {
                return (int)EU_ERROR_CODE.INVALID_PARAMETER;
            }

            int result = IEUSignCP.GetFileSignsCount(fileName, out count);
            if (result != (int)EU_ERROR_CODE.NONE)
            {
                return result;
            }
            for (int i = 0; i < count; i++)
            {
                result = IEUSignCP.GetFileSignerInfo(i, fileName, out info, ref pubKey);
                if (result != (int)EU_ERROR_CODE.NONE)
                {
                    return result;
                }
                if (info.issuer == certInfo.issuer && info.serial == certInfo.serial)
                {
                    signIndex = i;
                    return (int)EU_ERROR_CODE.NONE;
                }
            }

            return (int)EU_ERROR_CODE.CERT_NOT_FOUND;
        }
        #endregion

        #region ReadPrivKeyFromFile

        /// <summary>
        /// Returns true at once if any key is already loaded, so loading a different key requires
        /// ClearPrivKey first. An empty path or password fails without touching errorCode.
        /// </summary>
        public bool ReadPrivKeyFromFile(string keyPath, string pwd)
        {
            try
            {
                if (IEUSignCP.IsPrivateKeyReaded())
                {
                    errorCode = (int)EU_ERROR_CODE.NONE;
                    errorStr = "Особистий ключ вже зчитано";
                    return true;
                }

                if (string.IsNullOrEmpty(keyPath))
                {
                    errorStr = "Не вказано файл з особистим ключем";
                    return false;
                }

                if (string.IsNullOrEmpty(pwd))
                {
                    errorStr = "Не вказано пароль до файлу з особистим ключем";
                    return false;
                }
                // On success the owner details of the key's certificate land in CertOwnerInfo.
                errorCode = IEUSignCP.ReadPrivateKeyFile(keyPath, pwd, out CertOwnerInfo);
                if (errorCode != (int)EU_ERROR_CODE.NONE)
                {
                    errorStr = IEUSignCP.GetErrorDesc(errorCode);
                    return false;
                }
                errorCode = (int)EU_ERROR_CODE.NONE;
                return true;
            }
            catch (System.Exception e)
            {
                errorCode = -1;
                errorStr = e.Message;
                return false;
            }
        }
        /// <summary>
        /// Chooses the key media in one of three ways. A non-empty devDescr is used directly.
        /// Otherwise, when devType and devIdx are both zero or more, for example 0 and 1, the
        /// device description is looked up first. If neither applies, the library's default media
        /// lookup is used. Unlike the file variant, pwd is not checked for emptiness.
        /// </summary>
        public bool ReadPrivKeyFromMedia(string pwd, string devDescr = null, int devType = -1, int devIdx = -1)
        {
            try
            {
                if (IEUSignCP.IsPrivateKeyReaded())
                {
                    errorCode = (int)EU_ERROR_CODE.NONE;
                    errorStr = "Особистий ключ вже зчитано";
                    return true;
                }
                IEUSignCP.EU_KEY_MEDIA keyMedia;
                if (!string.IsNullOrEmpty(devDescr))
                {
                    errorCode = IEUSignCP.GetPrivatekeyMediaEx(devDescr, out keyMedia);
                }
                else if (devType >= 0 && devIdx >= 0)
                {
                    errorCode = IEUSignCP.EnumKeyMediaDevices(devType, devIdx, out devDescr);
                    if (errorCode != (int)EU_ERROR_CODE.NONE)
                    {
                        errorStr = IEUSignCP.GetErrorDesc(errorCode);
                        return false;
                    }
                    errorCode = IEUSignCP.GetPrivatekeyMediaEx(devDescr, out keyMedia);
                }
                else
                {
                    errorCode = IEUSignCP.GetPrivatekeyMedia(out keyMedia);
                }
                if (errorCode != (int)EU_ERROR_CODE.NONE)
                {
                    errorStr = IEUSignCP.GetErrorDesc(errorCode);
                    return false;
                }
                // The password is set only after the media struct has been obtained, because each
                // lookup replaces keyMedia as a whole.
                keyMedia.password = pwd;

                errorCode = IEUSignCP.ReadPrivateKey(keyMedia, out CertOwnerInfo);
                if (errorCode != (int)EU_ERROR_CODE.NONE)
                {
                    errorStr = IEUSignCP.GetErrorDesc(errorCode);
                    return false;
                }
                errorCode = (int)EU_ERROR_CODE.NONE;
                return true;
            }
            catch (System.Exception e)
            {
                errorCode = -1;
                errorStr = e.Message;
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Clear last readed private key.
        /// Закриття особистого ключа
        /// </summary>
        /// <returns>
        /// false - if this method can't clear readed key
        /// </returns>
        public bool ClearPrivKey()
        {
            // Resets the owner info and then asks the library to drop the current operation and
            // the loaded key. The ReadPrivKey methods return early while a key is loaded, so this
            // is what lets another key be read.
            try
            {
                CertOwnerInfo = new IEUSignCP.EU_CERT_OWNER_INFO();

                IEUSignCP.ResetOperation();
                IEUSignCP.ResetPrivateKey();

                errorStr = "Особистий ключ зтерто з пам'яті";
                errorCode = (int)EU_ERROR_CODE.NONE;
                return true;
            }
            catch (System.Exception e)
            {
                errorCode = -1;
                errorStr = e.Message;
                return false;
            }

        }
        #region FileStore

        /// <summary>
        /// Set store path for certificates and CRLs
        /// </summary>
        /// <param name="_path">directory to store path</param>
        public int SetFileStoreSettings(string _path)
        {
            // Returns a raw library code and never sets errorStr. If no store settings exist yet,
            // defaults are written with _path: no CRL check, auto-refresh on, all certificates, no
            // full and delta CRLs, no auto-download, loaded certificates saved, and a period of
            // 3600. If settings exist with a different path, only the path is rewritten and the
            // stored flags are kept. For example, a stored "A" and a request for "B" give a second
            // write with "B".
            string pathLocal;
            bool checkCRL, autoRefresh, ownCertsOnly, fullAndDeltaCRLs,
                autoDownloadCRLs, saveLoadedCerts;

            int period;
            int result = IEUSignCP.GetFileStoreSettings(out pathLocal, out checkCRL, out autoRefresh, out ownCertsOnly,
                out fullAndDeltaCRLs, out autoDownloadCRLs, out saveLoadedCerts, out period);

            if (result == (int)EU_ERROR_CODE.READ_SETTINGS)
            {
                pathLocal = _path;
                result = IEUSignCP.SetFileStoreSettings(pathLocal, false, true, false, /*fullDeltaCRL*/false, /*autoDownload*/false, true, 3600);
            }
            // In the READ_SETTINGS case pathLocal was just set to _path, so this second write is
            // skipped.
            if (result == (int)EU_ERROR_CODE.NONE && pathLocal != _path)
            {
                result = IEUSignCP.SetFileStoreSettings(_path, checkCRL, autoRefresh, ownCertsOnly,
                    fullAndDeltaCRLs, autoDownloadCRLs, saveLoadedCerts, period);
            }
            return result;
        }

        /// <summary>
        /// Returns path to certificates store
        /// </summary>
        /// <param name="path">default certificates path configured in library config file</param>
        /// <returns>
        /// true if success
        /// false if error occurred (error description modified)
        /// </returns>
        public bool GetCertificatesPath(out string path)
        {
            // Reports the configured store path. If nothing is stored yet, the same defaults as
            // SetFileStoreSettings are written with whatever path was returned, and that counts as
            // success.
            bool checkCRL, autoRefresh, ownCertsOnly, fullAndDeltaCRLs,
            autoDownloadCRLs, saveLoadedCerts;
            int period;

            int result = IEUSignCP.GetFileStoreSettings(out path, out checkCRL, out autoRefresh, out ownCertsOnly,
                out fullAndDeltaCRLs, out autoDownloadCRLs, out saveLoadedCerts,
                out period);
            if (result == (int)EU_ERROR_CODE.NONE)
            {
                errorStr = String.Empty;
                return true;
            }
            if (result == (int)EU_ERROR_CODE.READ_SETTINGS)
            {
                // After READ_SETTINGS the out path may be null, and an empty string is written in
                // its place.
                if (path == null)
                {
                    path = "";
                }
                result = IEUSignCP.SetFileStoreSettings(path, false, true, false, /*fullDeltaCRL*/false, /*autoDownload*/false, true, 3600);
                if (result == (int)EU_ERROR_CODE.NONE)
                {
                    errorStr = String.Empty;
                    return true;
                }
            }
            errorStr = IEUSignCP.GetErrorDesc(result);
            return false;
        }

        #endregion
    }
}
