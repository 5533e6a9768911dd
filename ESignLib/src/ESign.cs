using System;
using System.IO.Pipes;

namespace ESignLib
{
    public class ESign : IDisposable
    {
        /// <summary>
        /// Использовать графический интерфейс при вводе пароля
        /// </summary>
        public bool UseUImode = false;
        /// <summary>
        /// Использовать оффлайн режим
        /// </summary>
        public bool UseOfflineMode = false;
        /// <summary>
        /// Добавлять к подписи метку времени
        /// </summary>
        public bool UseTimeInSign = true;

        /// <summary>
        /// Сервер времени
        /// </summary>
        public string TimeServer = "acskidd.gov.ua";
        /// <summary>
        /// Порт сервера времени
        /// </summary>
        public string TimePort = "80";

        /// <summary>
        /// Выполнять подпись по хешу
        /// </summary>
        public bool UseHashSign = false;

        /// <summary>
        /// Выполнять подпись по произвольным данным
        /// </summary>
        public bool UseRawSign = false;

        /// <summary>
        /// Если файл подписи уже существует, выполнять переподпись.
        /// </summary>
        public bool ResignIfSigned = true;

        /// <summary>
        /// Код ошибки последнего выполненного метода. 
        /// Если ошибок не было, возвращает 0.
        /// </summary>
        private Int32 errorCode;
        
        /// <summary>
        /// Описание ошибки последнего выполненного метода. Если ошибок не было, возвращает string.Empty.
        /// </summary>
        private string errorStr = "";

        /// <summary>
        /// Static, so every ESign instance shares one worker connection; disposing any instance
        /// closes it for all of them.
        /// </summary>
        private static PipeClient client;

        /// <summary>
        /// Returns the code stored by the last Call or GetCertificatesPath, or -1 when that call
        /// threw before a reply was parsed.
        /// </summary>
        public int ErrorCode => errorCode;
        public string ErrorStr => errorStr;

        /// <summary>
        /// Sends one command to the worker and stores its error code and text. Reply fields are
        /// read by index: 1 is the success flag ("1" means success), 2 the error code, 3 the error
        /// text. Any exception, including a short reply, sets errorCode to -1 and returns false.
        /// </summary>
        private bool Call(string command, params string[] args)
        {
            try
            {
                var response = client.Send(command, args);
                var parts = PipeProtocol.Parse(response);
                errorCode = int.Parse(parts[2]);
                errorStr = parts[3];
                return parts[1] == "1";
            }
            catch (Exception ex)
            {
                errorCode = -1;
                errorStr = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Инициализировать библиотеку
        /// </summary>
        /// <param name="sertPath">Путь к папке, в которой лежат доверенные сертификаты</param>
        /// <returns></returns>        
        public bool InitLib(string sertPath)
        {
            // Creates the shared client lazily; the worker process itself is started later, by the
            // first Send.
            if (client == null)
            {
                client = new PipeClient();
            }
            // Flags travel as "1" or "0" and null strings as empty ones, because the pipe format
            // carries only strings.
            return Call("INIT", sertPath ?? "", UseUImode ? "1" : "0", UseOfflineMode ? "1" : "0", UseTimeInSign ? "1" : "0", TimeServer ?? "", TimePort ?? "");
        }

        /// <summary>
        /// Пересоздать пользовательские настройки по умолчанию
        /// </summary>
        /// <param name="recreate">true - пересоздать настройки даже из существующего *.prop файла. false - создать только, если нет *.prop файла</param>
        /// <returns></returns>
        public bool SetDefaultSettings(bool recreate)
        {
            return Call("SET_DEFAULT_SETTINGS", recreate ? "1" : "0");
        }

        /// <summary>
        /// Подписать файл
        /// </summary>
        /// <param name="filePath">Путь к файлу, подлежащему подписи</param>
        /// <param name="externalSign">true - выполнить подпись файла внешним методом, false - обычный метод</param>
        /// <returns></returns>
        public bool SignFile(string filePath, bool externalSign)
        {
            // UseHashSign and UseRawSign are read at call time, so changing them after InitLib
            // still affects later signing.
            return Call("SIGN_FILE", filePath ?? "", externalSign ? "1" : "0", UseHashSign ? "1" : "0", UseRawSign ? "1" : "0");
        }

        /// <summary>
        /// Подписать файл. Если подпись *.p7s уже есть, добавить новую подпись к файлу *.p7s.
        /// </summary>
        /// <param name="filePath">Путь к файлу, подлежащему подписи</param>
        /// <param name="externalSign">true - выполнить подпись файла внешним методом, false - обычный метод</param>
        /// <returns></returns>
        public bool AppendSignToFile(string filePath, bool externalSign)
        {
            // Sends one argument more than SIGN_FILE: ResignIfSigned.
            return Call("APPEND_SIGN", filePath ?? "", externalSign ? "1" : "0", UseHashSign ? "1" : "0", UseRawSign ? "1" : "0", ResignIfSigned ? "1" : "0");
        }

        /// <summary>
        /// Прочитать ключ из файла
        /// </summary>
        /// <param name="keyPath">Путь к закрытому ключу</param>
        /// <param name="pwd">Пароль к закрытому ключу</param>
        /// <returns></returns>
        public bool ReadPrivKeyFromFile(string keyPath, string pwd)
        {
            return Call("READ_KEY_FILE", keyPath ?? "", pwd ?? "");
        }

        /// <summary>
        /// Прочитать ключ с носителя
        /// </summary>
        /// <param name="pwd">Пароль к закрытому ключу</param>
        /// <param name="devDescr">Описание устройства со смарт-картой. По умолчанию - null</param>
        /// <param name="devType">Тип устройства со смарт-картой. По умолчанию - -1 (PKI_ANY)</param>
        /// <param name="devIdx">Индекс устройства со смарт-картой. По умолчанию - -1 (PKI_ANY)</param>
        /// <returns></returns>
        public bool ReadPrivKeyFromMedia(string pwd, string devDescr = null, int devType = -1, int devIdx = -1)
        {
            // The -1 defaults are sent as the text "-1".
            return Call("READ_KEY_MEDIA",
                pwd ?? "",
                devDescr ?? "",
                devType.ToString(),
                devIdx.ToString());
        }

        /// <summary>
        /// Очистить выбранный закрытый ключ
        /// </summary>
        /// <returns></returns>
        public bool ClearPrivKey()
        {
            return Call("CLEAR_KEY");
        }

        /// <summary>
        /// Задать параметры файлового хранилища
        /// <para>
        /// Необходимо использовать метод SetFileStoreSettings перед SignFile,
        /// если указано UseOfflineMode = true и сертификаты ЦСК и подчиненных
        /// ЦСК установлены пользователем.
        /// </para>
        /// </summary>
        /// <param name="path">Путь к папке, в которой находится файл сертификатов ЦСК (файл "cert.p7b") и подчиненных ЦСК (папка "crl")</param>
        /// <returns>Код ошибки. 0 - нет ошибок.</returns>
        public int SetFileStoreSettings(string path)
        {
            // The bool result is discarded; the caller gets the stored code, which is -1 if the
            // pipe call threw.
            Call("SET_FILE_STORE", path ?? "");
            return errorCode;
        }

        /// <summary>
        /// Определить папку с сертификатами
        /// </summary>
        /// <returns></returns>
        public bool GetCertificatesPath(out string path)
        {
            // Set first so path is empty on every failure path.
            path = "";
            try
            {
                // Creates the client on its own, so this method can be called before InitLib.
                if (client == null)
                {
                    client = new PipeClient();
                }
                var response = client.Send("GET_CERT_PATH");
                var parts = PipeProtocol.Parse(response);
                errorCode = int.Parse(parts[2]);
                errorStr = parts[3];
                // Reads field 4 before the success check, so a reply with only four fields throws
                // and is reported as -1.
                path = parts[4];
                return parts[1] == "1";
            }
            catch (Exception ex)
            {
                errorCode = -1;
                errorStr = ex.Message;
                return false;
            }
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }
    }
}
