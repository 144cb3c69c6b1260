using System.IO;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// Transport base: Read returns 0 and ExecuteCommand an empty array until a subclass overrides
    /// them.
    /// </summary>
    abstract class BaseClient
    {
        /// <summary>
        /// Defaults to "ua" unless a caller sets another language.
        /// </summary>
        public string Language { get; set; } = "ua";
        public BaseClient() 
        {
            
        }

        /// <summary>
        /// Основной метод чтения данных из последовательного интерфейса
        /// </summary>
        public virtual int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        /// <summary>
        /// Основной метод записи данных в последовательный интерфейс
        /// </summary>
        public virtual void Write(byte[] buffer, int offset, int count)
        {

        }

        /// <summary>
        /// Базовый метод по записи команды указанных даннных на драйвер и получению ответа от него
        /// </summary>
        public virtual byte[] ExecuteCommand(byte[] buffer, int offset, int count)
        {
            // An empty array signals that no reply was produced.
            return new MemoryStream().ToArray();
        }
    }
}
