using CommonClasses;
using CommonClasses.Devices;
using CommonClasses.Logger;
using CommonClasses.ScalesServer.Devices;
using CommonClasses.ScalesServer.Devices.ConnectProperties;
using POSServer.ScalesServer.Exceptions;
using POSServer.ScalesServer.Schemas.Request;
using POSServer.ScalesServer.Schemas.Response;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace POSServer.ScalesServer.Interfaces
{
    /// <summary>
    /// Contract the server uses for each scale: identity, per-process locking and weight reading.
    /// </summary>
    internal interface IScaleInterface
    {
        ScaleDeviceDTO ScaleDevice { get; }

        string Id { get; set; }

        /// <summary>
        /// The base class sets this together with the lock rather than from the serial port state.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Заблокировано выполнение какой-либо либо операции на количество весов.
        /// </summary>
        bool isDeviceLocked { get; }

        // Заблокировать весы только для конкретного процесса.
        // Возвращает тру при успешной блокировке.
        bool LockDevice(string idProcess);

        // Заблокировать весы только для конкретного процесса.
        // Устанавливает соединения с весами.
        // Возвращает тру при успешной блокировке.
        bool LockDevice(string idProcess, string idOperation);

        // Разблокировать весы только для конкретного процесса
        // Отключается от весов.
        // Возвращает тру при успешной блокировке.
        bool UnlockDevice(string idProcess);

        /// <summary>
        /// Получить вес.
        /// </summary>
        /// <param name="request">Параметры запроса</param>
        /// <exception cref="ScaleException">При ошибке, выкидывается исключение "ScaleException". В котором есть EvereReference на системное исключение и ErrorMessage как детализированный ответ.</exception>
        Result GetWeight(WeightRequest request = null);

    }
}
