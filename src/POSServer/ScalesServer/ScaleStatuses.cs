/*
 * Status codes for the scale API. Each member carries an explicit number, an English Description
 * and a DescriptionAdditional whose text is tagged [ua]. ScalesController uses the Description of
 * DeviceConfigNotFound as the message of its 404.
 */
using System.ComponentModel;

namespace POSServer.ScalesServer
{
    /// <summary>
    /// Scale error codes; a status shared with the terminals keeps the terminal's code.
    /// </summary>
    public enum ScaleStatuses
    {
        /// <summary>
        /// Every value is set explicitly, so reordering or inserting members changes no code; only
        /// editing a number does.
        /// </summary>
        [Description("Device ID not found")]
        [DescriptionAdditional("[ua]=Вказано помилковий ідентифікатор ваг.")]
        DeviceIdNotFound = 100,

        [Description("Host unreachable")]
        [DescriptionAdditional("[ua]=Пристрій недоступний.")]
        HostUnreachable = 1002,

        [Description("Device config not found")]
        [DescriptionAdditional("[ua]=Налаштування ваг не знайдено.")]
        DeviceConfigNotFound = 9002,

        [Description("Method is not supported")]
        [DescriptionAdditional("[ua]=Команда не підтримується вагами.")]
        MethodIsNotSupported = 9006,

        [Description("Command execution error")]
        [DescriptionAdditional("[ua]=Помилка виконання команди.")]
        CommandExecutionError = 9008,

        [Description("Device manager is not initialized")]
        [DescriptionAdditional("[ua]=Драйвер ваг не ініціалізовано.")]
        DeviceManagerIsNotInitialized = 9010,

        [Description("Connection refused")]
        [DescriptionAdditional("[ua]=Пристрій відхилив з'єднання.")]
        ConnectionRefused = 9013,

        [Description("Host not found")]
        [DescriptionAdditional("[ua]=Пристрій не знайдено в мережі.")]
        HostNotFound = 9014,

        [Description("Network unreachable")]
        [DescriptionAdditional("[ua]=Мережа недоступна.")]
        NetworkUnreachable = 9015,

        [Description("Timed out")]
        [DescriptionAdditional("[ua]=Час очікування відповіді ваг вичерпано.")]
        TimedOut = 9016,

        /// <summary>
        /// The English text speaks of access rights, while the [ua] text says the port is
        /// unavailable or taken by another program.
        /// </summary>
        [Description("Unauthorized access")]
        [DescriptionAdditional("[ua]=Порт недоступний або зайнятий іншою програмою.")]
        UnauthorizedAccess = 9019,

        [Description("Argument error")]
        [DescriptionAdditional("[ua]=Помилкові параметри запиту.")]
        ArgumentError = 9021,

        /// <summary>
        /// Its [ua] text names an unsupported scale protocol; an unsupported connection type has
        /// its own member, TypeOfConnectIsNotSupported, below.
        /// </summary>
        [Description("Device is not supported")]
        [DescriptionAdditional("[ua]=Протокол ваг не підтримується.")]
        DeviceNotSupported = 9100,

        [Description("Type of connect is not supported")]
        [DescriptionAdditional("[ua]=Тип підключення не підтримується вагами.")]
        TypeOfConnectIsNotSupported = 9101,

        [Description("JSON format error")]
        [DescriptionAdditional("[ua]=Помилковий формат JSON.")]
        JsonFormatError = 9301,

        /// <summary>
        /// Catch-all and the highest value; its [ua] text reads as an unknown error.
        /// </summary>
        [Description("Exception")]
        [DescriptionAdditional("[ua]=Невідома помилка.")]
        Exception = 9999,
    }
}
