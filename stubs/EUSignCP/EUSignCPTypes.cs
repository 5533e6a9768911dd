// Stand-in for the signing library behind IEUSignCP (no build of it can be had here): the error
// codes, types and memory helpers that the project's code names, with only the members it uses.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EUSignCP
{
    public enum EU_ERROR_CODE : int
    {
        NONE = 0,
        INVALID_PARAMETER = 1,
        MARSHALLING_ERROR = 2,
        NOT_INITIALIZED = 3,
        NOT_SUPPORTED = 4,
        READ_SETTINGS = 5,
        SAVE_SETTINGS = 6,
        FILE_READ = 7,
        FILE_WRITE = 8,
        KEY_MEDIA_NOT_FOUND = 9,
        BAD_PRIVATE_KEY = 10,
        PRIVATE_KEY_NOT_READ = 11,
        CERT_NOT_FOUND = 12,
        BAD_SIGNED_DATA = 13
    }

    public enum EU_KEY_USAGE_TYPE : int
    {
        DIGITAL_SIGNATURE = 0x0001
    }

    public enum EU_GENERIC_HASH_TYPE : int
    {
        GOST34311 = 1,
        SHA256 = 2
    }

    public class EUSignCPException : Exception
    {
        public EUSignCPException(int code) : base(IEUSignCP.GetErrorDesc(code))
        {
            HResult = code;
        }
    }

    public partial class IEUSignCP
    {
        private static readonly Dictionary<int, string> errorDescs = new Dictionary<int, string>
        {
            { (int)EU_ERROR_CODE.NONE, "Помилки відсутні" },
            { (int)EU_ERROR_CODE.INVALID_PARAMETER, "Невірний параметр" },
            { (int)EU_ERROR_CODE.MARSHALLING_ERROR, "Помилка передачі даних" },
            { (int)EU_ERROR_CODE.NOT_INITIALIZED, "Бібліотеку не ініціалізовано" },
            { (int)EU_ERROR_CODE.NOT_SUPPORTED, "Операція не підтримується" },
            { (int)EU_ERROR_CODE.READ_SETTINGS, "Помилка при зчитуванні параметрів" },
            { (int)EU_ERROR_CODE.SAVE_SETTINGS, "Помилка при збереженні параметрів" },
            { (int)EU_ERROR_CODE.FILE_READ, "Помилка при зчитуванні файлу" },
            { (int)EU_ERROR_CODE.FILE_WRITE, "Помилка при записі файлу" },
            { (int)EU_ERROR_CODE.KEY_MEDIA_NOT_FOUND, "Носій ключової інформації не знайдено" },
            { (int)EU_ERROR_CODE.BAD_PRIVATE_KEY, "Невірний пароль або ключ пошкоджений" },
            { (int)EU_ERROR_CODE.PRIVATE_KEY_NOT_READ, "Особистий ключ не зчитано" },
            { (int)EU_ERROR_CODE.CERT_NOT_FOUND, "Сертифікат не знайдено" },
            { (int)EU_ERROR_CODE.BAD_SIGNED_DATA, "Невірний формат підписаних даних" }
        };

        public static string GetErrorDesc(int code)
        {
            string desc;
            return errorDescs.TryGetValue(code, out desc) ? desc : "Невідома помилка (" + code + ")";
        }

        public struct EU_CERT_INFO_EX
        {
            public string issuer;
            public string serial;
            public int publicKeyType;
            public int keyUsageType;

            /// <summary>
            /// Reads a block laid out as issuer and serial (pointers to ANSI strings), then the
            /// public key type and the key usage (DWORDs).
            /// </summary>
            public EU_CERT_INFO_EX(IntPtr ptr)
            {
                IntPtr value;
                ptr = EUMarshal.ReadIntPtr(ptr, out value);
                issuer = Marshal.PtrToStringAnsi(value);
                ptr = EUMarshal.ReadIntPtr(ptr, out value);
                serial = Marshal.PtrToStringAnsi(value);
                ptr = EUMarshal.ReadDWORD(ptr, out publicKeyType);
                EUMarshal.ReadDWORD(ptr, out keyUsageType);
            }
        }

        /// <summary>
        /// The owner of a key that was read; the project's code reads none of its fields.
        /// </summary>
        public struct EU_CERT_OWNER_INFO
        {
        }

        public struct EU_KEY_MEDIA
        {
            public int typeIndex;
            public int devIndex;
            public string password;
        }

        public static void EUFreeMemory(IntPtr memory)
        {
            Marshal.FreeHGlobal(memory);
        }

        public static void EUCtxFreeMemory(IntPtr context, IntPtr memory)
        {
            Marshal.FreeHGlobal(memory);
        }

        public static void EUFreeReceiversCertificates(IntPtr certificates)
        {
            Marshal.FreeHGlobal(certificates);
        }

        public partial class EUMarshal
        {
            private IntPtr _intDataPtr;
            private IntPtr _intBinaryDataLengthPtr;
            private IntPtr _context;
            private int _dataLength;
            private bool _isLibraryDataPtr;
            private bool _disposed;

            public EUMarshal(int size)
            {
                _dataLength = size;
                _intDataPtr = Marshal.AllocHGlobal(size);
            }

            public IntPtr DataPtr
            {
                get { return _intDataPtr; }
            }

            public static IntPtr ReadDWORD(IntPtr ptr, out int value)
            {
                value = Marshal.ReadInt32(ptr);
                return new IntPtr(ptr.ToInt64() + DWORD_SIZE);
            }

            public static IntPtr ReadIntPtr(IntPtr ptr, out IntPtr value)
            {
                value = Marshal.ReadIntPtr(ptr);
                return new IntPtr(ptr.ToInt64() + PTR_SIZE);
            }

            private static IntPtr StringToHGlobalAnsi(string value)
            {
                return Marshal.StringToHGlobalAnsi(value);
            }

            public int GetIntData(bool freeData)
            {
                return GetDWORDData(freeData);
            }

            public void Dispose()
            {
                Dispose(true);
            }
        }
    }
}
