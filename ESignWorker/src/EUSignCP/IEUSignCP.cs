using System;
using System.Runtime.InteropServices;

namespace EUSignCP
{
    public partial class IEUSignCP
    {
        #region "Public types"

        /// <summary>
        /// An enumeration that defines the languages supported library
        /// </summary>
        public enum EU_LANG : int
        {
            /// <summary>
            /// Set default language bases on system locale
            /// </summary>
            DEFAULT = 0,

            /// <summary>
            /// Ukrainian
            /// </summary>
            UA = 1,

            /// <summary>
            /// Russian
            /// </summary>
            RU = 2,

            /// <summary>
            /// English
            /// </summary>
            EN = 3
        }

        /// <summary>
        /// An enumeration that defines a types of encoding of strings
        /// </summary>
        private enum EU_STRING_ENCODING : int
        {
            /// <summary>
            /// Windows 1251 encoding
            /// </summary>
            CP1251 = 1251,
            /// <summary>
            /// Utf-8 encoding
            /// </summary>
            UTF8 = 65001
        }

        /// <summary>
        /// A structure containing the information about system time
        /// </summary>
        public struct SYSTEMTIME
        {
            /// <summary>
            /// The year. The valid values for this member are 1601 through 30827. 
            /// </summary>
            public Int16 wYear;
            /// <summary>
            /// The month. 
            /// January = 1, February = 2
            /// </summary>
            public Int16 wMonth;
            /// <summary>
            /// The day of the week.
            /// Monday = 1, Tuesday = 2
            /// </summary>
            public Int16 wDayOfWeek;
            /// <summary>
            /// The day of the month. The valid values for this member are 1 through 31. 
            /// </summary>
            public Int16 wDay;
            /// <summary>
            /// The hour. The valid values for this member are 0 through 23.
            /// </summary>
            public Int16 wHour;
            /// <summary>
            /// The minute. The valid values for this member are 0 through 59. 
            /// </summary>
            public Int16 wMinute;
            /// <summary>
            /// The second. The valid values for this member are 0 through 59.
            /// </summary>
            public Int16 wSecond;
            /// <summary>
            /// The millisecond. The valid values for this member are 0 through 999. 
            /// </summary>
            public Int16 wMilliseconds;
        }

        /// <summary>
        /// An enumeration that defines supported key length for DSTU 4145
        /// standart in software key medias
        /// </summary>
        public enum EU_DS_UA_KEY_LENGTH : int
        {
            EC_191 = 1,
            EC_257 = 2,
            EC_307 = 3,
            FILE = 4
        }

        /// <summary>
        /// An enumeration that defines supported key length for RSA
        /// standart in software key medias
        /// </summary>
        public enum EU_DS_RSA_KEY_LENGTH : int
        {
            /// <summary>
            /// RSA-1024
            /// </summary>
            RSA_1024 = 1,
            /// <summary>
            /// RSA-2048
            /// </summary>
            RSA_2048 = 2,
            /// <summary>
            /// RSA-3072
            /// </summary>
            RSA_3072 = 3,
            /// <summary>
            /// RSA-4096
            /// </summary>
            RSA_4096 = 4,
            /// <summary>
            /// Read key length from file
            /// </summary>
            FILE = 5
        }

        /// <summary>
        /// An enumeration that defines supported key length for KEP with DSTU 4145
        /// standart
        /// </summary>
        public enum EU_KEP_UA_KEY_LENGTH : int
        {
            EC_257 = 1,
            EC_431 = 2,
            EC_571 = 3,
            FILE = 4
        }

        /// <summary>
        /// An enumeration that defines supported key media types 
        /// </summary>
        public enum EU_KEY_MEDIA_SOURCE_TYPE : int
        {
            /// <summary>
            /// First load file as source key media. If it is empty or
            /// not available load data from ini-file 
            /// </summary>
            OPERATOR = 1,
            /// <summary>
            /// Allways load data from ini-file as source for key media  
            /// </summary>
            FIXED = 2
        }

        /// <summary>
        /// An enumeration that defines supported key types 
        /// </summary>
        public enum EU_KEYS_TYPE : int
        {
            /// <summary>
            /// Undifferenced private key
            /// </summary>
            NONE = 0,
            /// <summary>
            /// Private key with DSTU 4145 standart
            /// </summary>
            DSTU_AND_ECDH_WITH_GOSTS = 1,
            /// <summary>
            /// Private key with RSA standart
            /// </summary>
            RSA_WITH_SHA = 2
        }

        /// <summary>
        /// An enumeration that defines section part types 
        /// contained in EU file header 
        /// </summary>
        public enum EU_HEADER_PART_TYPE : int
        {
            /// <summary>
            /// Signed data section
            /// </summary>
            SIGNED = 1,
            /// <summary>
            /// Encrypted data section
            /// </summary>
            ENCRYPTED = 2,
            /// <summary>
            /// Stamped data section
            /// </summary>
            STAMPED = 3,
            /// <summary>
            /// Certificates data section
            /// </summary>
            CERTCRYPT = 4
        }

        /// <summary>
        /// An enumeration that defines supported encryption algorithms 
        /// of content-encryption-key
        /// </summary>
        public enum EU_CONTENT_ENC_ALGO_TYPE : int
        {
            /// <summary>
            /// TripleDES-CBC
            /// </summary>
            TDES_CBC = 4,
            /// <summary>
            /// Aes-128-CBC
            /// </summary>
            AES_128_CBC = 5,
            /// <summary>
            /// Aes-192-CBC
            /// </summary>
            AES_192_CBC = 6,
            /// <summary>
            /// Aes-256-CBC
            /// </summary>
            AES_256_CBC = 7
        }

        /// <summary>
        /// An enumeration that defines supported subject types 
        /// </summary>
        public enum EU_SUBJECT_TYPE : int
        {
            /// <summary>
            /// Certificate has no subject type bit
            /// </summary>
            UNDIFFERENCED = 0,
            /// <summary>
            /// Certificate subject is certificate authority
            /// </summary>
            CA = 1,
            /// <summary>
            /// Certificate subject is trusted server
            /// </summary>
            CA_SERVER = 2,
            /// <summary>
            /// Certificate subject is registration authority administrator
            /// </summary>
            RA_ADMINISTRATOR = 3,
            /// <summary>
            /// Certificate subject is user of key
            /// </summary>
            END_USER = 4
        }

        /// <summary>
        /// An enumeration that defines subject sub types of 
        /// EU_SUBJECT_TYPE.CA_SERVER subject 
        /// </summary>
        public enum EU_SUBJECT_SUB_TYPE : int
        {
            /// <summary>
            /// Undifferenced type of trust server
            /// </summary>
            CA_SERVER_UNDIFFERENCED = 0,
            /// <summary>
            /// Trust server is CMP protocol server
            /// </summary>
            CA_SERVER_CMP = 1,
            /// <summary>
            /// Trust server is TSP protocol server
            /// </summary>
            CA_SERVER_TSP = 2,
            /// <summary>
            /// Trust server is OCSP protocol server
            /// </summary>
            CA_SERVER_OCSP = 3
        }

        /// <summary>
        /// An enumeration that defines supported id types of personal identifier user 
        /// from ID card or passport
        /// </summary>
        public enum EU_DEV_CTX_IDCARD_DATA_ID : int
        {
            /// <summary>
            /// Data group 1 (read only)
            /// </summary>
            DG1 = 1,
            /// <summary>
            /// Data group 2, see v1.5.2 docs (read only)
            /// </summary>
            DG2 = 2,
            /// <summary>
            /// Data group 3, see v1.5.2 docs, (read only)
            /// </summary>
            DG3 = 3,
            /// <summary>
            /// Data group 4 (read only)
            /// </summary>
            DG4 = 4,
            /// <summary>
            /// Data group 5 (read only)
            /// </summary>
            DG5 = 5,
            /// <summary>
            /// Data group 6 (read only)
            /// </summary>
            DG6 = 6,
            /// <summary>
            /// Data group 7 (read only)
            /// </summary>
            DG7 = 7,
            /// <summary>
            /// Data group 8 (read only)
            /// </summary>
            DG8 = 8,
            /// <summary>
            /// Data group 9 (read only)
            /// </summary>
            DG9 = 9,
            /// <summary>
            /// Data group 10 (read only)
            /// </summary>
            DG10 = 10,
            /// <summary>
            /// Data group 11 (read only)
            /// </summary>
            DG11 = 11,
            /// <summary>
            /// Data group 12 (read only)
            /// </summary>
            DG12 = 12,
            /// <summary>
            /// Data group 13 (read only)
            /// </summary>
            DG13 = 13,
            /// <summary>
            /// Data group 14 (read only)
            /// </summary>
            DG14 = 14,
            /// <summary>
            /// Data group 15 (read only)
            /// </summary>
            DG15 = 15,
            /// <summary>
            /// Data group 16, see v1.5.2 docs (read only)
            /// </summary>
            DG16 = 16,
            /// <summary>
            /// Security object (read only)
            /// </summary>
            SOD = 29,
            /// <summary>
            /// Data element mapping information
            /// </summary>
            COM = 30,
            /// <summary>
            /// Reading security settings for data groups
            /// </summary>
            DG32 = 32,
            /// <summary>
            /// Default security settings for read operations
            /// </summary>
            DG33 = 33,
            /// <summary>
            /// Peculiarities of reader device hardware
            /// </summary>
            DG34 = 34,
            /// <summary>
            /// Reader firmware version
            /// </summary>
            DG35 = 35,
            /// <summary>
            /// Access control state notifier
            /// </summary>
            DG36 = 36,
            /// <summary>
            /// Reader debug messages
            /// </summary>
            DG37 = 37,
            /// <summary>
            /// Control element state
            /// </summary>
            DG38 = 38
        }

        /// <summary>
        /// An enumeration that defines supported id types of personal PIN-code 
        /// of user from ID card or passport
        /// </summary>
        public enum EU_DEV_CTX_IDCARD_PASSWORD_VERSION : int
        {
            /// <summary>
            /// ICAO version
            /// </summary>
            VERSION_1 = 1,
            /// <summary>
            /// Extended version
            /// </summary>
            VERSION_2 = 2
        }

        /// <summary>
        /// A structure containing the information about user
        /// corresponding to certificate
        /// </summary>
        public struct EU_USER_INFO
        {
            /// <summary>
            /// User information structure version
            /// </summary>
            public int version;

            /// <summary>
            /// The common name of the user
            /// </summary>
            public string commonName;
            /// <summary>
            /// The locality of the user
            /// </summary>
            public string locality;
            /// <summary>
            /// The state of the user
            /// </summary>
            public string state;
            /// <summary>
            /// The organization of the user
            /// </summary>
            public string organization;
            /// <summary>
            /// The organizational unit of the user
            /// </summary>
            public string orgUnit;
            /// <summary>
            /// The title of the user
            /// </summary>
            public string title;
            /// <summary>
            /// The address of the user
            /// </summary>
            public string street;
            /// <summary>
            /// The phone number of the user
            /// </summary>
            public string phone;
            /// <summary>
            /// The lastname of the user
            /// </summary>
            public string surname;
            /// <summary>
            /// The name and the middle name of the user
            /// </summary>
            public string givenname;
            /// <summary>
            /// The e-mail of the user
            /// </summary>
            public string email;
            /// <summary>
            /// The DNS  of the user
            /// </summary>
            public string dns;
            /// <summary>
            /// The EDRPOU code of the user
            /// </summary>
            public string edrpouCode;
            /// <summary>
            /// The DRFO code of the user
            /// </summary>
            public string drfoCode;
            /// <summary>
            /// The NBU code of the user
            /// </summary>
            public string nbuCode;
            /// <summary>
            /// The SPFM code of the user
            /// </summary>
            public string spfmCode;
            /// <summary>
            /// The O code of the user
            /// </summary>
            public string oCode;
            /// <summary>
            /// The OU code of the user
            /// </summary>
            public string ouCode;
            /// <summary>
            /// The USER code of the user
            /// </summary>
            public string userCode;
            /// <summary>
            /// The UPN of the user
            /// </summary>
            public string upn;
            /// <summary>
            /// The unigue Zaznachuvac number of the user
            /// </summary>
            public string unzr;
            /// <summary>
            /// The country code of the user
            /// </summary>
            public string country;
        }
        #endregion

        #region "Public data values"

        /// <summary>
        /// An auxiliary class for marshalling structures and memory
        /// </summary>
        public partial class EUMarshal : IDisposable
        {
            /// <summary>
            /// The size of the pointer. Depends of the type of processors architecture
            /// 4 bytes for 32 bit platforms and 8 bytes for 64 bit platforms
            /// </summary>
            public static int PTR_SIZE = Marshal.SizeOf(typeof(System.IntPtr));
            /// <summary>
            /// The integer value size
            /// </summary>
            public static int INT_SIZE = 4;
            /// <summary>
            /// The boolen value size
            /// </summary>
            public static int BOOL_SIZE = 4;
            /// <summary>
            /// The unicode char size
            /// </summary>
            public static int WCHAR_SIZE = 4;
            /// <summary>
            /// The integer value size
            /// </summary>
            public static int DWORD_SIZE = 4;
            /// <summary>
            /// The integer value size
            /// </summary>
            public static int DWORDLONG_SIZE = 8;

            /// <summary>
            /// Get and free DWORD value from marshalled memory.
            /// Throws exception on error.
            /// </summary>
            /// <param name="freeData">true - free marshalled memory, otherwise - false</param>
            /// <returns>DWORD value</returns>
            public int GetDWORDData(bool freeData)
            {
                // A null data pointer means the marshaller was never set up or has already been
                // freed, so it is reported as a bad parameter, not as a marshalling failure.
                if (_intDataPtr == IntPtr.Zero) throw new EUSignCPException((int)EU_ERROR_CODE.INVALID_PARAMETER); 

                try
                {
                    // Only four bytes are read here, so the value must have been written as a
                    // DWORD, not as a pointer-sized slot.
                    int result = 0;
                    ReadDWORD(_intDataPtr, out result);
                    // The read is made before any freeing, so the returned value stays valid after
                    // the memory is released.
                    if (freeData) FreeData();
                    return result;
                }
                catch (Exception)
                {
                    // Any fault while reading is rethrown as one marshalling error code, so
                    // callers never see the runtime exception itself.
                    throw new EUSignCPException((int)EU_ERROR_CODE.MARSHALLING_ERROR);
                }
            }

            /// <summary>
            /// Get DWORD value from marshalled memory and free memory.
            /// Throws exception on error.
            /// </summary>
            /// <returns>DWORD value</returns>
            public int GetDWORDData()
            {
                return GetDWORDData(true);
            }

            /// <summary>
            /// Get and free Boolean value from marshalled memory.
            /// </summary>
            /// <param name="freeData">true - free marshalled memory, otherwise - false</param>
            /// <returns>boolean value</returns>
            public bool GetBoolData(bool freeData)
            {
                // Any non-zero integer counts as true, which follows the C convention of a
                // four-byte BOOL.
                return GetIntData(freeData) != 0;
            }

            /// <summary>
            /// Get Boolean value from marshalled memory and free memory.
            /// </summary>
            /// <returns>boolean value</returns>
            public bool GetBoolData()
            {
                return GetBoolData(true);
            }

            /// <summary>
            /// Get and free pointer data from marshalled memory.
            /// Throws exception on error.
            /// </summary>
            /// <param name="freeData">true - free marshalled memory, otherwise - false</param>
            /// <returns>pointer value</returns>
            public IntPtr GetPointerData(bool freeData)
            {
                // Same guard as GetDWORDData: a freed or uninitialised marshaller is rejected
                // before memory is read.
                if (_intDataPtr == IntPtr.Zero) throw new EUSignCPException((int)EU_ERROR_CODE.INVALID_PARAMETER); 

                try
                {
                    // The slot holds a pointer written by the library, so it is read at the
                    // platform pointer width.
                    IntPtr result = Marshal.ReadIntPtr(_intDataPtr);
                    // With freeData set, a library-owned pointer is released through FreeData, so
                    // the returned pointer must not be used after this call.
                    if (freeData) FreeData();
                    return result;
                }
                catch (Exception)
                {
                    throw new EUSignCPException((int)EU_ERROR_CODE.MARSHALLING_ERROR);
                }
            }

            /// <summary>
            /// Get pointer data from marshalled memory and free memory.
            /// Throws exception on error.
            /// </summary>
            /// <returns>pointer value</returns>
            public IntPtr  GetPointerData()
            {
                return GetPointerData(true);
            }

            /// <summary>
            /// Get array of struct EU_CERT_INFO_EX and free marshalled memory.
            /// </summary>
            /// <param name="freeData">try - free memory, otherwise - false</param>
            /// <returns>array structs EU_CERT_INFO_EX</returns>
            public EU_CERT_INFO_EX[] GetCertsInfoEx(bool freeData)
            {
                // The outer slot must have been allocated as an out parameter before the library
                // call filled it.
                if (_intDataPtr == IntPtr.Zero) throw new EUSignCPException((int)EU_ERROR_CODE.INVALID_PARAMETER);

                EU_CERT_INFO_EX[] result;
                IntPtr                ptr = IntPtr.Zero;
                try
                {
                    IntPtr  tmpPtr;
                    int  len = 0;

                    // The out slot holds a pointer to a library block that starts with a DWORD
                    // count, followed by a pointer to an array of per-certificate pointers.
                    ptr = Marshal.ReadIntPtr(_intDataPtr);

                    tmpPtr = ptr;
                    // ReadDWORD returns the address just past the count, so tmpPtr now points at
                    // the array pointer field.
                    tmpPtr = ReadDWORD(tmpPtr, out len);
                    // A count of zero gives an empty array, and the loop below does not run.
                    result = new EU_CERT_INFO_EX[len];

                    tmpPtr = Marshal.ReadIntPtr(tmpPtr);
                    IntPtr  tmpPtr2;
                    for (int i = 0; i < len; i++)
                    {
                        // Each entry is itself a pointer to one certificate info block, which the
                        // EU_CERT_INFO_EX constructor copies out.
                        tmpPtr2 = Marshal.ReadIntPtr(tmpPtr);
                        result[i] = new EU_CERT_INFO_EX(tmpPtr2);
                        // Moves forward by one pointer width. For example, on a 64-bit process
                        // entry 2 is at base + 16, and on a 32-bit process at base + 8.
                        tmpPtr = new System.IntPtr((tmpPtr.ToInt64() + EUMarshal.PTR_SIZE));
                    }

                    // The library block must be freed with its own certificate-list free call,
                    // and the slot cleared, before FreeData releases the out slot.
                    if (freeData)
                    {
                        IEUSignCP.EUFreeReceiversCertificates(ptr);
                        Marshal.WriteIntPtr(_intDataPtr, IntPtr.Zero);
                        FreeData();
                    }
                    return result;

                }
                catch (Exception) 
                {
                    // On failure the library block is still released so it is not leaked. A
                    // failure during that release is swallowed so the marshalling error below is
                    // still the one thrown.
                    try
                    {
                        if (ptr != IntPtr.Zero) IEUSignCP.EUFreeReceiversCertificates(ptr);
                    }
                    catch (Exception){}
                    throw new EUSignCPException((int)EU_ERROR_CODE.MARSHALLING_ERROR);
                }
            }

            /// <summary>
            /// Get array of struct EU_CERT_INFO_EX and free marshalled memory.
            /// </summary>
            /// <returns>array structs EU_CERT_INFO_EX</returns>
            public EU_CERT_INFO_EX[] GetCertsInfoEx()
            {
                return GetCertsInfoEx(true);
            }

            /// <summary>
            /// Free allocated memory. This method is called by Dispose()
            /// </summary>
            public void FreeData()
            {
                // This must be safe to call more than once: each pointer is set to zero after it
                // is freed, so a second call does nothing.
                try
                {
                    // Only out parameters hold library-allocated memory inside the slot, and that
                    // memory has to go back to the library, not to the managed heap.
                    if (_isLibraryDataPtr && _intDataPtr != IntPtr.Zero)
                    {
                        IntPtr ptr = Marshal.ReadIntPtr(_intDataPtr);
                        if (ptr != IntPtr.Zero)
                        {
                            // Memory allocated under a context has to be released through that
                            // same context. Otherwise the global library free is used.
                            if (_context != IntPtr.Zero) IEUSignCP.EUCtxFreeMemory(_context, ptr);
                            else IEUSignCP.EUFreeMemory(ptr);
                        }
                        // The slot is cleared so a later FreeData call cannot hand the same
                        // library pointer back twice.
                        Marshal.WriteIntPtr(_intDataPtr, IntPtr.Zero);
                    }

                    if (_intDataPtr != IntPtr.Zero)
                    {
                        // The slot itself was allocated with AllocHGlobal or StringToHGlobal, so
                        // FreeHGlobal is the matching release.
                        Marshal.FreeHGlobal(_intDataPtr);
                        _intDataPtr = IntPtr.Zero;
                    }
                    if (_intBinaryDataLengthPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(_intBinaryDataLengthPtr);
                        _intBinaryDataLengthPtr = IntPtr.Zero;
                    }
                }
                catch (Exception)
                {
                    // If a free call fails, the pointers are still forgotten so a later call does
                    // not retry with them. Any memory still behind them is left as it is.
                    _intDataPtr = IntPtr.Zero;
                    _intBinaryDataLengthPtr = IntPtr.Zero;
                }
            }

            /// <summary>
            /// Free all allocated data (memory). Implementation of IDisposable
            /// </summary>
            /// <param name="disposing">are unmanaged resources disposed or not</param>
            protected virtual void Dispose(bool disposing)
            {
                // The _disposed flag makes repeated Dispose calls harmless.
                if (_disposed) return;

                FreeData();

                _disposed = true;
            }

            /// <summary>
            /// Allocate memory for string
            /// </summary>
            /// <param name="aString">string to marshal</param>
            /// <param name="isANSI">type of string encoding - ANSI (utf-8) or UNICODE(utf-16)</param>
            private void InitWithString(string aString, bool isANSI)
            {
                // String data belongs to this class, not to the library, so FreeData must not pass
                // it to the library free call.
                _isLibraryDataPtr = false;
                _context = IntPtr.Zero;
                _intBinaryDataLengthPtr = IntPtr.Zero;

                if (isANSI)
                {
                    // In the ANSI branch the length is the character count, not the encoded byte
                    // count, and it leaves out the terminating zero.
                    _dataLength = aString.Length;
                    _intDataPtr = StringToHGlobalAnsi(aString);
                }
                else
                {
                    // UTF-16 uses two bytes per char. For example, "abc" gives 6, without the
                    // two-byte terminator.
                    _dataLength = aString.Length * 2;
                    _intDataPtr = Marshal.StringToHGlobalUni(aString);
                }
                // A zero pointer after allocation is treated as a marshalling failure, so no
                // half-initialised instance is returned.
                if (_intDataPtr == IntPtr.Zero) throw new EUSignCPException((int)EU_ERROR_CODE.MARSHALLING_ERROR); 
            }

            /// <summary>
            /// Allocate memory for outgoing parameters
            /// </summary>
            /// <param name="isBinaryDataPtr">does method need data length pointer</param>
            /// <param name="context">user CTX</param>
            private void InitOutParameter(bool isBinaryDataPtr, IntPtr context)
            {
                // Marks the slot as filled by the library, so FreeData will release what it points
                // to through the library.
                _isLibraryDataPtr = true;
                _context = context;
                _intBinaryDataLengthPtr = IntPtr.Zero;

                // The out slot is exactly one pointer wide: 4 bytes on 32-bit and 8 bytes on
                // 64-bit.
                _dataLength = EUMarshal.PTR_SIZE;
                _intDataPtr = Marshal.AllocHGlobal(_dataLength);

                if (_intDataPtr == IntPtr.Zero) throw new EUSignCPException((int)EU_ERROR_CODE.MARSHALLING_ERROR);
                // The slot is set to zero before the call, so FreeData can tell whether the
                // library ever wrote a pointer into it.
                Marshal.WriteIntPtr(_intDataPtr, IntPtr.Zero);

                // Binary outputs also need a separate DWORD for the data length, which the library
                // fills in.
                if (isBinaryDataPtr)
                {
                    _intBinaryDataLengthPtr = Marshal.AllocHGlobal(EUMarshal.DWORD_SIZE);
                    if (_intBinaryDataLengthPtr == IntPtr.Zero) throw new EUSignCPException((int)EU_ERROR_CODE.MARSHALLING_ERROR);
                }
            }

        }

        /// <summary>
        /// An auxiliary class for marshalling two dimensions array of bytes
        /// containing array of bytes and array of bytes length
        /// </summary>
        private class EUMarshalArrayOfBytesArrays : IDisposable
        {
            /// <summary>
            /// Parameters for dispose method
            /// </summary>
            private bool _disposed;
 
            /// <summary>
            /// Arrays count pointer as DWORD integer
            /// </summary>
            private EUMarshal _countPtr;
            /// <summary>
            /// Array of byte arrays
            /// </summary>
            private EUMarshal _arraysPtr;
            /// <summary>
            /// Array of integer array sizes (DWORD integer)
            /// </summary>
            private EUMarshal _sizesPtr;
            /// <summary>
            /// A callback method reference to the library method to free allocated memory
            /// </summary>
            public delegate void FreeArrayOfBytesArrays(int count, IntPtr arrays, IntPtr arraysSizes);
            /// <summary>
            /// Callback method variable
            /// </summary>
            private FreeArrayOfBytesArrays _free;

            /// <summary>
            /// Pointer to count array of bytes arrays
            /// </summary>
            public IntPtr CountPtr
            {
                // Each of these pointers is the address the library writes into, not the data
                // itself.
                get { return _countPtr.DataPtr; }
            }

            /// <summary>
            /// Pointer to array of bytes data
            /// </summary>
            public IntPtr ArraysPtr
            {
                get { return _arraysPtr.DataPtr; }
            }

            /// <summary>
            /// Pointer to array of bytes data lengthes
            /// </summary>
            public IntPtr ArraysLengthesPtr
            {
                get { return _sizesPtr.DataPtr; }
            }

            /// <summary>
            /// Class constructor
            /// </summary>
            /// <param name="free">a reference to the callback library method to free allocated memory</param>
            public EUMarshalArrayOfBytesArrays(FreeArrayOfBytesArrays free)
            {
                // Holds the number of arrays that the library writes back.
                _countPtr = new EUMarshal(Marshal.SizeOf(typeof(int)));
                _arraysPtr = new EUMarshal(Marshal.SizeOf(typeof(IntPtr)));
                // Both pointer slots start as zero, so freeing after a failed call passes null
                // pointers, not leftover values in memory.
                Marshal.WriteIntPtr(_arraysPtr.DataPtr, IntPtr.Zero);
                _sizesPtr = new EUMarshal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(_sizesPtr.DataPtr, IntPtr.Zero);

                // The library's own free routine for this data is kept, because these arrays are
                // library-allocated and must be released by it.
                _free = free;
            }

            /// <summary>
            /// Dispose method implementation
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Finalizer. Frees all allocated data (memory)
            /// </summary>
            ~EUMarshalArrayOfBytesArrays()
            {
                // Runs only when Dispose was never called. It still calls the library free through
                // FreeData.
                Dispose(false);
            }

            /// <summary>
            /// Free all allocated data (memory). Implementation of IDisposable
            /// </summary>
            /// <param name="disposing">are unmanaged resources disposed or not</param>
            protected virtual void Dispose(bool disposing)
            {
                if (_disposed) return;

                // FreeData runs before the disposing branch, because it needs the three
                // marshallers still alive to read count and pointers.
                FreeData();

                if (disposing)
                {
                    // FreeData has already disposed these and set them to null, so these checks
                    // usually find nothing left to do.
                    if (_countPtr != null) _countPtr.Dispose();
                    if (_arraysPtr != null) _arraysPtr.Dispose();
                    if (_sizesPtr != null) _sizesPtr.Dispose();
                }
                _disposed = true;
            }

            /// <summary>
            /// Get marshalled data, return array of bytes array. Free allocated memory
            /// after marshalling if freeData parameter is true.
            /// Throws exception on error.
            /// </summary>
            /// <param name="freeData">true - free marshalled data, otherwise - false</param>
            /// <returns>array of bytes arrays</returns>
            public byte[][] GetBinaryDataArrays(bool freeData)
            {
                byte[][]    result;

                // The reads use false so the slots survive, because FreeData needs the same values
                // again to free the library memory.
                int count = _countPtr.GetDWORDData(false);
                IntPtr arrays = _arraysPtr.GetPointerData(false);
                IntPtr sizes = _sizesPtr.GetPointerData(false);

                // If count were negative, this allocation would throw outside the try block, so it
                // would not be turned into a marshalling error.
                result = new byte[count][];
                try
                {
                    IntPtr tmpPtr;
                    int   size;
                    byte[] tmpData;
                    for (int i = 0; i < count; i++)
                    {
                        // The two arrays are read in step. Entry i of the sizes array gives the
                        // byte length of the buffer at entry i of the pointer array.
                        arrays = EUMarshal.ReadIntPtr(arrays, out tmpPtr);
                        sizes = EUMarshal.ReadDWORD(sizes, out size);

                        tmpData = new byte[size];
                        // The bytes are copied into managed arrays, so the results stay valid
                        // after the library memory is freed.
                        Marshal.Copy(tmpPtr, tmpData, 0, size);
                        result[i] = tmpData;
                    }
                }
                catch (Exception) 
                {
                    throw new EUSignCPException((int)EU_ERROR_CODE.MARSHALLING_ERROR);
                }

                // Freeing happens only after every buffer has been copied.
                if (freeData) FreeData();
                return result;
            }

            /// <summary>
            /// Free all marshalled data
            /// </summary>
            public void FreeData()
            {
                // The library free gets the count and both array pointers. Each Get call here also
                // frees its own slot.
                if (_countPtr != null && _arraysPtr != null && _sizesPtr != null)
                {
                    try
                    {
                        // Errors from the library free are ignored, so the marshallers below are
                        // always disposed and set to null.
                        _free(_countPtr.GetDWORDData(), _arraysPtr.GetPointerData(), _sizesPtr.GetPointerData());
                    }
                    catch (Exception) { }
                }
                if (_countPtr != null)
                {
                    _countPtr.Dispose();
                    _countPtr = null;
                }
                if (_arraysPtr != null)
                {
                    _arraysPtr.Dispose();
                    _arraysPtr = null;
                }
                if (_sizesPtr != null)
                {
                    _sizesPtr.Dispose();
                    _sizesPtr = null;
                }
            }
        }

        #endregion
    }
}
