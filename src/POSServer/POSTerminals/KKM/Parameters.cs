using System;
using System.IO;

namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// Параметры дополнительных команд
    /// </summary>
    class Parameters : IDisposable
    {
        /// <summary>
        /// Collects tag and value pairs in call order; Params returns a copy of everything written
        /// so far.
        /// </summary>
        private MemoryStream stream;
        /// <summary>
        /// Список параметров
        /// </summary>
        public byte[] Params{ get { return stream?.ToArray(); } }
        /// <summary>
        /// Конструктор
        /// </summary>
        public Parameters()
        {
            stream = new MemoryStream();
        }
        /// <summary>
        /// Очистка памяти
        /// </summary>
        public void Dispose()
        {
            stream?.Dispose();
        }
        /// <summary>
        /// Установка значения параметра
        /// </summary>
        /// <param name="param">Параметр</param>
        /// <param name="value">Значение</param>
        public void SetParameter(TAG param, object value)
        {
            // The value is written as text in code page 1251, and a null value throws here.
            stream.AddTagToBuffer(param, value.ToString(), 1251);
            // Each parameter is followed by an FS separator, so the packed buffer also ends with
            // one.
            stream.AddTypeDataToBuffer(TypeData.FS);
        }
    }
}
