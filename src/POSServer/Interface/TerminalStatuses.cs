using System.ComponentModel;
using POSServer.ScalesServer;


namespace POSServer.Interface
{
    #region Enums
    /// <summary>
    /// Статуси термінала.
    /// </summary>
    public enum TerminalStatuses
    {
        /// <summary>
        /// Відсутній код виконання операції.
        /// </summary>
        [Description("None")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Відсутній код виконання операції. Зверніться в службу підтримки Tillora.",
            })]
        None = 0,

        /// <summary>
        /// Відсутній код виконання операції (жоден статус не розпізнано).
        /// </summary>
        [Description("None")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Відсутній код виконання операції. Зверніться в службу підтримки Tillora.",
            })]
        OK = None,

        /// <summary>
        /// Відсутній код виконання операції (жоден статус не розпізнано).
        /// </summary>
        [Description("None")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Відсутній код виконання операції. Зверніться в службу підтримки Tillora.",
            })]
        Unknown = None,
                     
        /// <summary>
        /// Операція виконана успішно.
        /// </summary>
        [Description("Success")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Операція виконана успішно.",
            })]
        Success = 1,
                     
        /// <summary>
        /// Вказано помилковий ідентифікатор терміналу.
        /// </summary>
        [Description("Device ID not found")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Вказано помилковий ідентифікатор терміналу. " +
                 "Перевірте налаштування фронт-системи і вкажіть вірний ідентифікатор терміналу, " +
                 "який зареєстрований в PayLink."
            })]
        DeviceIdNotFound = 100,
        
        /// <summary>
        /// Загальна помилка вводу-виводу.
        /// </summary>
        [Description("Input/Output exception")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Загальна помилка вводу-виводу.",
            })]
        IOException = 1000,
        
        /// <summary>
        /// Помилка вводу-виводу. Перевірте, чи не втрачений зв'язок з пристроєм.
        /// </summary>
        [Description("Input/Output exception")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Помилка вводу-виводу. Перевірте, чи не втрачений зв'язок з пристроєм.",
            })]
        IOExceptionTerminal = 1001,
        
        /// <summary>
        /// Виникла помилка підключення до мережевого терміналу.
        /// </summary>
        [Description("Host unreachable")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Виникла помилка підключення до мережевого терміналу. " +
                 "Перевірте його IP-адресу та доступність в мережі.",
            })]
        HostUnreachable = 1002,
        
        /// <summary>
        /// Отримано пусте значення даних.
        /// </summary>
        [Description("Value is null")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Отримано пусте значення даних.",
            })]
        ValueIsNullOrEmpty = 9000,
        
        /// <summary>
        /// Драйвер не зареєстрований
        /// </summary>
        [Description("Driver not registered")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Драйвер не зареєстрований. " +
                 "Потрібно зареєструвати драйвер для роботи з терміналом.",
            })]
        DriverNotRegistered = 9001,
        
        /// <summary>
        /// Відсутні налаштування підключення до терміналу
        /// </summary>
        [Description("Device config not found")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Відсутні налаштування підключення до терміналу. " +
                 "Перевірте, чи вірно передається ідентифікатор терміналу.",
            })]
        DeviceConfigNotFound = 9002,
        
        /// <summary>
        /// Налаштування підключення до терміналу не збережені
        /// </summary>
        [Description("Device configuration is not saved")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Виникла помилка при збережені налаштувань підключення до терміналу. " +
                 "Спробуйте повторити спробу.",
            })]
        DeviceConfigurationIsNotSaved = 9003,
        
        /// <summary>
        /// Банк не підтримується
        /// </summary>
        [Description("The bank is not supported")]
        [DescriptionAdditional(
            new []{
                 "[ua]=Передано помилкове значення банку. " +
                 "Перевірте параметри запиту.",
            })]
        BankIsNotSupported = 9004,
        
        /// <summary>
        /// Модель POS-терміналу не підтримується
        /// </summary>
        [Description("POS terminal is not supported")]
        [DescriptionAdditional(
            new[]
            {
                "[ua]=Передано помилкове значення моделі терміналу. " +
                "Перевірте параметри запиту.",
            })]
        POSTerminalIsNotSupported = 9005,
        
        /// <summary>
        /// Виклик методу не підтримується
        /// </summary>
        [Description("The method is not supported")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виникла спроба виклику команди, яка не підтримується. " +
            "Перевірте назву команди, яку відправляєте на сервер."
        })]
        MethodIsNotSupported = 9006,
        
        /// <summary>
        /// POS-термінал не під'єднаний.
        /// </summary>
        [Description("The POS terminal is not connected")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Платіжний термінал не під'єднаний. Перевірте з'єднання з терміналом.",
        })]
        POSTerminalNotConnected = 9007,
        
        /// <summary>
        /// Помилка виклику операції на платіжному терміналу.
        /// </summary>
        [Description("Command execution description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка виконання операції на терміналі.",
        })]
        CommandExecutionError = 9008,

        /// <summary>
        /// Пристрій зайнятий виконанням команди
        /// </summary>
        [Description("Device is busy")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Пристрій вже зайнятий виконанням команди. " +
            "Потрібно зачекати декілька секунд та повторити спробу.",
        })]
        DeviceBusy = 9009,
        
        /// <summary>
        /// Менеджер девайсів не ініціалізований
        /// </summary>
        [Description("Device manager is not initialized")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Не вдалося ініціалізувати модуль роботи з терміналом. " +
            "Зверніться в службу підтримки Tillora.",
        })]
        DeviceManagerIsNotInitialized = 9010,
        
        /// <summary>
        /// Драйвер не встановлений
        /// </summary>
        [Description("Driver not installed")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виникла помилка під час встановлення драйвера. " +
            "Перевірте дозволи користувача на встановлення драйверів.",
        })]
        DriverNotInstalled = 9011,
        
        /// <summary>
        /// Пристрій не знайдено.
        /// </summary>
        [Description("Device not found")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Пристрій не знайдено. " +
            "Перевірте підключення пристрою до ПК чи локальної мережі.",
        })]
        DeviceNotFound = 9012,

        /// <summary>
        /// З'єднання відхилено
        /// </summary>
        [Description("Connection refused")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Пристрій відхилив з'єднання. " +
            "Перевірте параметри підключення до терміналу. " +
            "В разі потреби зверніться до служби підтримки банку " +
            "для перевірки налаштувань терміналу в режимі роботи з касою.",
        })]
        ConnectionRefused = 9013,
        
        /// <summary>
        /// Хост не знайдено
        /// </summary>
        [Description("Host not found")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Не вдалося під'єднатися до терміналу. " +
            "Перевірте параметри підключення до терміналу.",
        })]
        HostNotFound = 9014,
        
        /// <summary>
        /// Помилка мережі
        /// </summary>
        [Description("Network unreachable")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Не можливо досягти мережі або хоста. " +
            "Перевірте доступність терміналу в мережі.",
        })]
        NetworkUnreachable = 9015,
        
        /// <summary>
        /// Вичерпано час очікування.
        /// </summary>
        [Description("Timed out")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Вичерпано час очікування відповіді від терміналу. " +
            "Перевірте параметри підключення до терміналу та сам термінал.",
        })]
        TimedOut = 9016,
        
        /// <summary>
        /// Помилка відкриття COM порта під'єднаного устаткування.
        /// </summary>
        [Description("Error opening COM port")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виникла помилка підключення до терміналу через USB/COM з'єднання. " +
            "Перевірте нралаштування порту в операційній системі.",
        })]
        ErrorOpenComPort = 9017,
        
        /// <summary>
        /// Потрібно відкрити COM порт.
        /// </summary>
        [Description("Need to open COM port")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виникла помилка при спробі відкриття COM порту.",
        })]
        NeedOpenComPort = 9018,

        /// <summary>
        /// Операція COM порту є недопустимою через його поточний стан
        /// (наприклад, був викликаний метод SerialPort.Write(), якщо порт закритий).
        /// </summary>
        [Description("Unauthorized access")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відсутній доступ до COM-порта. " +
            "Перевірте, чи порт не зайнятий іншою програмою.",
        })]
        UnauthorizedAccess = 9019,

        /// <summary>
        /// Загальна помилка вводу-виводу при роботі з COM портом.
        /// </summary>
        [Description("Input/Output description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка вводу-виводу при роботі з COM-портом. " +
            "Перевірте кабель, яким термінал під'єднаний до ПК.",
        })]
        InputOutputError = 9020,

        /// <summary>
        /// Неправильне значення аргументу при роботі з COM портом
        /// </summary>
        [Description("Argument description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Неправильно вказані параметри COM-порту.",
        })]
        ArgumentError = 9021,
        
        /// <summary>
        /// Тип протоколу терміналу не підтримується драйвером
        /// </summary>
        [Description("The protocol is not supported")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Термінал не підтримує поточний тип протоколу. " +
            "Потрібно звернутися в банк.",
        })]
        ProtocolIsNotSupported = 9022,
        
        /// <summary>
        /// Повернення команди, яке не передбачено.
        /// </summary>
        [Description("The result code is unknown")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Термінал повернув невідомий раніше код відповіді. " +
            "Зверніться в службу підтримки Tillora.",
        })]
        ResultCodeIsUnknown = 9023,
        
        /// <summary>
        /// Помилка виконання операції на платіжному терміналі.
        /// </summary>
        [Description("Error")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Загальна помилка. Зверніться в службу підтримки Tillora.",
        })]
        Error = 9024,
        
        /// <summary>
        /// Переривання операції платіжним термінілом.
        /// </summary>
        [Description("Break")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Операція була перервана платіжним терміналом. " +
            "Потрібно звернутися до підтримки банку.",
        })]
        Break = 9025,
        
        /// <summary>
        /// Відхилення операції платіжним терміналом або процесинговим центром.
        /// </summary>
        [Description("Decline")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Операція була відхилена платіжним терміналом або процесинговим центром. " +
            "Потрібно звернутися до підтримки банку.",
        })]
        Decline = 9026,
        
        /// <summary>
        /// Статусне повідомлення (відображення на терміналі)
        /// </summary>
        [Description("Message")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відображено статусне повідомлення на терміналі.",
        })]
        Message = 9027,
        
        /// <summary>
        /// Очікування виконання операції на POS терміналі
        /// </summary>
        [Description("Keep alive")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Платіжний термінал продовжує виконувати запит каси. " +
            "Потрібно зачекати завершення попередньої операції.",
        })]
        KeepAlive = 9028,
        
        /// <summary>
        /// Неправильне поле MAC
        /// </summary>
        [Description("Wrong MAC")]
        [DescriptionAdditional(new[]
        {
            "[ua]=На термінал було передано невірне поле MAC. " +
            "Зверніться до служби підтримки Tillora.",
        })]
        WrongMAC = 9029,
        
        /// <summary>
        /// Код статусу не доступний.
        /// </summary>
        [Description("TerminalStatuses code is not available")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Недоступний код статусу. Зверніться до служби підтримки Tillora.",
        })]
        StatusCodeIsNotAvailable = 9030,
        
        /// <summary>
        /// Код відповіді карта була прочитана.
        /// </summary>
        [Description("Card was read")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Картка була прочитана.",
        })]
        CardWasRead = 9031,
        
        /// <summary>
        /// Код відповіді використано карту з чипом.
        /// </summary>
        [Description("Used a chip card")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Використано чіп-картку.",
        })]
        UsedChipCard = 9032,
        
        /// <summary>
        /// Код відповіді триває авторизація.
        /// </summary>
        [Description("Authorization in progress")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Триває авторизація.",
        })]
        AuthorizationInProgress = 9033,
        
        /// <summary>
        /// Код відповіді. Термінал очікує дії касіра.
        /// </summary>
        [Description("Waiting for cashier action")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Термінал очікує дії касира.",
        })]
        WaitingForCashierAction = 9034,

        /// <summary>
        /// Код відповіді. Виконується друк квитанції.
        /// </summary>
        [Description("Printing receipt")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виконується друк квитанції.",
        })]
        PrintingReceipt = 9035,
        
        /// <summary>
        /// Код відповіді. Необхідно ввести ПІН код.
        /// </summary>
        [Description("Pin entry is needed")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Необхідно ввести ПІН-код.",
        })]
        PinEntryIsNeeded = 9036,
        
        /// <summary>
        /// Код відповіді картку видалено.
        /// </summary>
        [Description("Card was removed")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Картку видалено з терміналу.",
        })]
        CardWasRemoved = 9037,

        /// <summary>
        /// Код відповіді. Мультидопомога ЕМV.
        /// </summary>
        [Description("EMV multi aid’s")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Мультидопомога EMV.",
        })]
        EMVMultiAids = 9038,

        /// <summary>
        /// Код відповіді. Термінал очікує картку.
        /// </summary>
        [Description("Waiting for card")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Термінал очікує картку.",
        })]
        WaitingForCard = 9039,

        /// <summary>
        /// Код відповіді. На терміналі запущений процес.
        /// </summary>
        [Description("In progress")]
        [DescriptionAdditional(new[]
        {
            "[ua]=На терміналі запущений процес.",
        })]
        InProgress = 9040,
        
        /// <summary>
        /// Код відповіді. Успішно виконано операції.
        /// </summary>
        [Description("Correct transaction")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Операція на терміналі виконана успішно.",
        })]
        CorrectTransaction = 9041,

        /// <summary>
        /// Код відповіді. Клавіша очікування введення Pin.
        /// </summary>
        [Description("Pin input wait key")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Клавіша очікування введення ПІН-коду.",
        })]
        PinInputWaitKey = 9042,
        
        /// <summary>
        /// Код відповіді. Натиснутий введення backspace.
        /// </summary>
        [Description("Pin input backspace pressed")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Натиснуто введення Backspace.",
        })]
        PinInputBackspacePressed = 9043,

        /// <summary>
        /// Код відповіді. Натиснутий клавіша введення Pin.
        /// </summary>
        [Description("Pin input key pressed")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Натиснута клавіша введення Pin.",
        })]
        PinInputKeyPressed = 9044,
        
        /// <summary>
        /// Код відповіді термінал знаходиться в режимі очікування.
        /// </summary>
        [Description("The terminal is in standby mode")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Термінал знаходиться в режимі очікування.",
        })]
        StandbyMode = 9045,
        
        /// <summary>
        /// Код відповіді виконується зв’язок з банком.
        /// </summary>
        [Description("Communication with the bank")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виконується зв’язок з банком.",
        })]
        CommunicationWithBank = 9046,
        
        /// <summary>
        /// Код відповіді. Термінал вимагає витягнути картку з картоприймача.
        /// </summary>
        [Description("The terminal requires you to pull out the card from the card slot")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Термінал вимагає витягнути картку з картоприймача.",
        })]
        RequiresOutCardFromCardSlot = 9047,
        
        /// <summary>
        /// Код відповіді. Термінал в режимі очікування запиту другого кроку двохкрокової транзакції.
        /// </summary>
        [Description("The terminal is waiting for a request for the second step of a two-step transaction or any other command")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Термінал в режимі очікування на запит другого кроку двохкрокової транзакції " +
            "або будь-якої іншої команди.",
        })]
        WaitingNextStep = 9048,

        /// <summary>
        /// З'єднання з терміналом через Ethernet встановлено.
        /// </summary>
        [Description("Ethernet connection is established")]
        [DescriptionAdditional(new[]
        {
            "[ua]=З'єднання з терміналом через Ethernet встановлено.",
        })]
        EthConnectionOK = 9049,

        /// <summary>
        /// COM-порт зайнятий іншою програмою.
        /// </summary>
        [Description("COM port is busy")]
        [DescriptionAdditional(new[]
        {
            "[ua]=COM-порт зайнятий іншою програмою. Закрийте програму, що використовує порт, та повторіть операцію.",
        })]
        PortIsBusy = 9050,

        /// <summary>
        /// COM-порт не знайдено.
        /// </summary>
        [Description("COM port was not found")]
        [DescriptionAdditional(new[]
        {
            "[ua]=COM-порт не знайдено. Перевірте підключення термінала та номер порту в налаштуваннях.",
        })]
        PortWasNotFound = 9051,
        
        /// <summary>
        /// Код відповіді. Операція була перервана користувачем.
        /// </summary>
        [Description("Transaction canceled by user")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Операція була перервана користувачем.",
        })]
        TransactionCanceledByUser = 9201,
        
        /// <summary>
        /// Код відповіді EMV Decline.
        /// </summary>
        [Description("EMV Decline")]
        EMVDecline = 9202,
        
        /// <summary>
        /// Журнал операцій повний.
        /// </summary>
        [Description("Transaction log is full. Need close batch")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Переповнений журнал операцій на терміналі. " +
            "Потрібно закрити банківську зміну на терміналі.",
        })]
        TransactionLogIsFull = 9203,
        
        /// <summary>
        /// Нет связи с процесинговым центром.
        /// </summary>
        [Description("No connection with host")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відсутній зв'язок з платіжним терміналом. " +
            "Перевірте доступність терміналу в локальній мережі " +
            "та відповідного банківського ПЗ на ньому.",
        })]
        NoConnectionWithHost = 9204,
        
        /// <summary>
        /// Відсутній папір в терміналі.
        /// </summary>
        [Description("No paper in printer")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відсутній папір в терміналі. Зверніться до служби підтримки банку.",
        })]
        NoPaperInPrinter = 9205,
        
        /// <summary>
        /// Помилка ключів шифрування.
        /// </summary>
        [Description("Error Crypto keys")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка ключів шифрування. Зверніться до служби підтримки банку.",
        })]
        ErrorCryptoKeys = 9206,
        
        /// <summary>
        /// Зчитувач карт не під'єднаний.
        /// </summary>
        [Description("Card reader is not connected")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Не під'єднаний зчитувач карт. Перевірте, чи під'єднаний зчитувач карт до терміналу. " +
            "В разі потреби зверніться в службу підтримки банку.",
        })]
        CardReaderIsNotConnected = 9207,
        
        /// <summary>
        /// Операція вже виконана.
        /// </summary>
        [Description("Transaction is already complete")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Операція на терміналі вже була раніше виконана.",
        })]
        TransactionIsAlreadyComplete = 9208,

        /// <summary>
        /// Помилка контрольної суми
        /// </summary>
        [Description("Checksum description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виникла помилка контрольної суми. Зверніться в службу підтримки Tillora.",
        })]
        ChecksumError = 9300,
        
        /// <summary>
        /// Помилка формату json повідомлення
        /// </summary>
        [Description("Json message format description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Було отримано невірний формат JSON повідомлення. Зверніться в службу підтримки Tillora.",
        })]
        JsonFormatError = 9301,
        
        /// <summary>
        /// Відсутні обов’язкові поля в запиті.
        /// </summary>
        [Description("Required fields are missing")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відсутні обов’язкові поля в запиті до терміналу. Зверніться в службу підтримки Tillora.",
        })]
        RequiredFieldsAreMissing = 9302,
        
        /// <summary>
        /// Некоректний запит. Торговець не знайдений.
        /// </summary>
        [Description("Merchant Id is not found")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Не знайдено торговця з вказаним Merchant ID. " +
            "Перевірте в параметрах підключення до терміналу значення Merchant ID. " +
            "В разі потреби зверніться до служби підтримки банку.",
        })]
        InvalidMerchant = 9303,
        
        /// <summary>
        /// Заборонено переривати.
        /// </summary>
        [Description("Interrupt prohibited")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Переривання операції заборонене. Очікуйте її завершення.",
        })]
        InterruptProhibited = 9304,
        
        /// <summary>
        /// Помилка перевірки (ПІН, підпису)
        /// </summary>
        [Description("Verification description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виникла помилка верифікації (ПІН-код, підпису). " + 
            "Перевірте ПІН-код. В разі потреби зверніться в службу підтримки банку.",
        })]
        VerificationErrorPIN = 9305,
        
        /// <summary>
        /// Відсутні ключі.
        /// </summary>
        [Description("Key description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=На терміналі відсутні ключі. Зверніться до служби підтримки банку.",
        })]
        KeyError = 9306,
        
        /// <summary>
        /// Потрібен z-звіт.
        /// </summary>
        [Description("Need Z report")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібно виконати звірку з процесинговим центром банку. Виконайте закриття банківської зміни.",
        })]
        NeedZReport = 9307,
        
        /// <summary>
        /// Помилка по картці.
        /// </summary>
        [Description("Card description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виникла помилка зчитування карти. Перевірте картку на ушкодження та спробуйте повторити операцію.",
        })]
        CardError = 9308,
        
        /// <summary>
        /// Зверніться до емітента картки.
        /// </summary>
        [Description("Contact the issuing bank")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібно звернутися до банку-емітента.",
        })]
        ContactIssuingBank = 9400,
        
        /// <summary>
        /// Потрібна авторизація по телефону.
        /// </summary>
        [Description("Needs telephone authorisation")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібно виконати авторизацію по телефону.",
        })]
        NeedsTelephoneAuthorisation = 9401,
        
        /// <summary>
        /// Помилка формату
        /// </summary>
        [Description("Format error")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виникла помилка формату.",
        })]
        FormatError = 9402,
        
        /// <summary>
        /// Утримати карту.(пішов в хард ресторне без інформування користувача)
        /// </summary>
        [Description("Retain card")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібно утримати карту. Зверніться до служби підтримки банку без інформування покупця.",
        })]
        RetainCard = 9403,
        
        /// <summary>
        /// Авторизація відхилена (Повторити спробу)
        /// </summary>
        [Description("Authorisation declined")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Авторизація відхилена. Повторіть спробу. В разі потреби зверніться в службу підтримки банку.",
        })]
        AuthorisationDeclined = 9404,
        
        /// <summary>
        /// Робота з ідентифікацією
        /// </summary>
        [Description("Service with identification")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виконується ослуговувамння з ідентифікацією.",
        })]
        ServiceWithIdentification = 9405,
        
        /// <summary>
        /// Не дійсна транзакція
        /// </summary>
        [Description("Invalid transaction")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Недійсна транзакція.",
        })]
        InvalidTransaction = 9406,
        
        /// <summary>
        /// Сума вказана не вірно
        /// </summary>
        [Description("The amount was entered incorrectly")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Було неправильно введено суму. Потрібно повторити спробу з вказанням вірної суми.",
        })]
        EnteredIncorrectlyAmount = 9407,
        
        /// <summary>
        /// Невірна карта
        /// </summary>
        [Description("Invalid Card")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Використана недійсна картка.",
        })]
        InvalidCard = 9408,
        
        /// <summary>
        /// Такий емітент не існує
        /// </summary>
        [Description("There is no such issuer")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Немає такого емітента.",
        })]
        NoSuchIssuer = 9409,
        
        /// <summary>
        /// Відмова клієнта
        /// </summary>
        [Description("Refusal of the client")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відмова клієнта.",
        })]
        RefusalOfClient = 9410,
        
        /// <summary>
        /// Помилка перевірки
        /// </summary>
        [Description("Verification fault")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виникла помилка перевірки.",
        })]
        VerificationFault = 9411,
        
        /// <summary>
        /// Нема дії (не схожі дані)
        /// </summary>
        [Description("No action (data does not match)")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відсутність дій (не збігаються дані).",
        })]
        NoAction = 9412,
        
        /// <summary>
        /// Неверний формат
        /// </summary>
        [Description("Incorrect format")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Невірний формат.",
        })]
        IncorrectFormat = 9413,
        
        /// <summary>
        /// Операція частково завершена
        /// </summary>
        [Description("Partially completed")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Операцію частково завершено.",
        })]
        PartiallyCompleted = 9414,
        
        /// <summary>
        /// Строк дії платіжного засобу (карти) закiнчився
        /// </summary>
        [Description("Card expired")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Закінчився строк дії платіжного засобу.",
        })]
        CardExpired = 9415,
        
        /// <summary>
        /// Зателефонуйте в винний банк (або банк оригiнатор перекладу)
        /// </summary>
        [Description("Call the issuing bank")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібно зателефонувати до банку-емітента.",
        })]
        CallIssuingBank = 9416,
        
        /// <summary>
        /// Закiнчились спроби введення ПIН-коду
        /// </summary>
        [Description("There are no more attempts to enter the PIN code")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Не залишилося спроб введення ПІН-коду.",
        })]
        NoMoreAttemptsEnterPINCode = 9417,
        
        /// <summary>
        /// Загублена карта (витягнути платiжний засiб)
        /// </summary>
        [Description("Remove payment method (lost)")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Загублена карта. Потрібно вилучити платіжний засіб.",
        })]
        LostCard = 9418,
        
        /// <summary>
        /// Викрадена карта (витягнути платiжний засiб)
        /// </summary>
        [Description("Stolen Card, pick up")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Викрадена карта. Потрібно вилучити платіжний засіб.",
        })]
        StolenCard = 9419,
        
        /// <summary>
        /// На рахунках(у) недостатньо коштів
        /// </summary>
        [Description("There are insufficient funds on the account")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Недостатньо коштів на рахунку.",
        })]
        InsufficientFundsOnAccount = 9420,
        
        /// <summary>
        /// Використовується невiрифікуючий рахунок
        /// </summary>
        [Description("Non-verifying account")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Використовується рахунок, що не перевіряється.",
        })]
        NonVerifyingAccount = 9421,
        
        /// <summary>
        /// Введено невiрний ПIН-код
        /// </summary>
        [Description("Incorrect PIN code")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Введено невірний ПІН-код.",
        })]
        IncorrectPINCode = 9422,
        
        /// <summary>
        /// Транзакцiя за платiжним засобом незволена
        /// </summary>
        [Description("Transaction by means of payment is not allowed")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Транзакцію за платіжним засобом не дозволено.",
        })]
        TransactionMeansOfPaymentIsNotAllowed = 9423,
        
        /// <summary>
        /// Перевищено обмеження зняття
        /// </summary>
        [Description("The withdrawal limit has been exceeded")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Перевищено ліміт зняття коштів.",
        })]
        WithdrawalLimitHasBeenExceeded = 9424,
        
        /// <summary>
        /// Заборонений платiжний засiб
        /// </summary>
        [Description("Prohibited means of payment")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Заборонений платіжний засіб.",
        })]
        ProhibitedMeansOfPayment = 9425,
        
        /// <summary>
        /// Перевищено обмеження по рахунку
        /// </summary>
        [Description("The account transaction limit has been exceeded")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Перевищено ліміт операцій за рахунком.",
        })]
        AccountTransactionLimitHasBeenExceeded = 9426,
        
        /// <summary>
        /// Перейдiть у банкомат банкiвського обслуговування
        /// </summary>
        [Description("Contact the acquiring bank")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібно зв'язатися з банком-еквайрером.",
        })]
        ContactAcquiringBank = 9427,
        
        /// <summary>
        /// Платiжний засiб вилучений в банкоматi
        /// </summary>
        [Description("The means of payment was withdrawn from the ATM")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Платіжний засіб вилучено в банкоматі.",
        })]
        MeansOfPaymentWasWithdrawnFromATM = 9428,
        
        /// <summary>
        /// Відповідь отримана занадто пiзно
        /// </summary>
        [Description("Answer received too late")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Занадто пізно одержано відповідь.",
        })]
        AnswerReceivedTooLate = 9429,
        
        /// <summary>
        /// Попереднє повідомлення не знайдене
        /// </summary>
        [Description("Previous message not found")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Попереднє повідомлення не знайдено.",
        })]
        PreviousMessageNotFound = 9430,
        
        /// <summary>
        /// Данi не збiгаються з оригiналом
        /// </summary>
        [Description("The data does not match the original")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Дані не збігаються з оригіналом.",
        })]
        DataDoesNotMatchOriginal = 9431,
        
        /// <summary>
        /// Помилка в шифрi ПIН-коду
        /// </summary>
        [Description("Error in PIN code cipher")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка в шифрі ПІН-коду.",
        })]
        ErrorInPINCodeCipher = 9432,
        
        /// <summary>
        /// Недiйсний CVV
        /// </summary>
        [Description("Invalid CVV")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Введено неправильний CVV.",
        })]
        InvalidCVV = 9433,
        
        /// <summary>
        /// Немає причини для вiдмови
        /// </summary>
        [Description("No reason to refuse")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Немає причини для відмови.",
        })]
        NoReasonToRefuse = 9434,
        
        /// <summary>
        /// Нема зв'язку з банком-емiтентом
        /// </summary>
        [Description("There is no connection with the issuing bank")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Немає зв'язку з банком-емітентом.",
        })]
        NoConnectionWithIssuingBank = 9435,
        
        /// <summary>
        /// Невдалий запит
        /// </summary>
        [Description("Request failed")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Невдалий запит.",
        })]
        RequestFailed = 9436,
        
        /// <summary>
        /// Дублювання передачi
        /// </summary>
        [Description("Transmission duplication")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Дублювання передачі.",
        })]
        TransmissionDuplication = 9437,
        
        /// <summary>
        /// Помилка системи
        /// </summary>
        [Description("System description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка системи.",
        })]
        SystemError = 9499,

        /// <summary>
        /// Некоректний пакет даних
        /// </summary>
        [Description("Data packet error")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Отримано некоректний пакет даних.",
        })]
        DataPacketError = 9500,

        /// <summary>
        /// Зверніться до емітента картки
        /// </summary>
        [Description("Contact card issuer")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Зверніться до емітента картки.",
        })]
        ContactCardIssuer = 9501,
        
        /// <summary>
        /// Виберіть Обліковий запис
        /// </summary>
        [Description("Select account")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виберіть обліковий запис.",
        })]
        SelectAccount = 9502,
        
        /// <summary>
        /// Зовнішня відмова
        /// </summary>
        [Description("External decline")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Зовнішня відмова.",
        })]
        ExternalDecline = 9503,
        
        /// <summary>
        /// Зовнішня відмова (особливо)
        /// </summary>
        [Description("External decline special")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Зовнішня відмова (особливо).",
        })]
        ExternalDeclineSpecial = 9504,
        
        /// <summary>
        /// Часткове Схвалення
        /// </summary>
        [Description("Partial approval")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Часткове затвердження.",
        })]
        PartialApproval = 9505,
        
        /// <summary>
        /// Перевищено ліміт продавця
        /// </summary>
        [Description("Merchant limit exceeded")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Ліміт продавця перевищено. " +
            "Звернуться до служби підтримки банку.",
        })]
        MerchantLimitExceeded = 9506,
        
        /// <summary>
        /// Недійсний трек 2
        /// </summary>
        [Description("Invalid track 2")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Недійсний трек 2.",
        })]
        InvalidTrack2 = 9507,
        
        /// <summary>
        /// Закритий рахунок
        /// </summary>
        [Description("Closed account")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Закритий рахунок. " +
            "Звернуться до служби підтримки банку.",
        })]
        ClosedAccount = 9508,
        
        /// <summary>
        /// Заблоковано, використано вперше або тимчасово заблоковано
        /// </summary>
        [Description("Blocked, first used or temporarily blocked")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Заблоковано, використано вперше або тимчасово заблоковано.",
        })]
        BlockedFirstUsedTemporarilyBlocked = 9509,
        
        /// <summary>
        /// Виберіть рахунок
        /// </summary>
        [Description("Select bill")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Виберіть рахунок.",
        })]
        SelectBill = 9510,
        
        /// <summary>
        /// Необхідний ПІН-код
        /// </summary>
        [Description("PIN required")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібен PIN-код.",
        })]
        PinRequired = 9511,
        
        /// <summary>
        /// Потрібна додаткова автентифікація клієнта / Еквайрер повинен попросити SCA
        /// </summary>
        [Description("Additional customer authentication required / acquirer is required to request SCA")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібна додаткова автентифікація клієнта/еквайєра.",
        })]
        AdditionalAuthenticationRequired = 9512,
        
        /// <summary>
        /// Слабкий ПІН-код
        /// </summary>
        [Description("Weak PIN")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Слабкий PIN-код.",
        })]
        WeakPin = 9513,
        
        /// <summary>
        /// Недійсний ПІН, повторне введення дозволено
        /// </summary>
        [Description("Invalid PIN, re-enters allowed")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Недійсний PIN-код, повторне введення дозволено.",
        })]
        InvalidPinReentersAllowed = 9514,
        
        /// <summary>
        /// Невідповідна транзакція / рахунок
        /// </summary>
        [Description("Ineligible transaction/account")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Невідповідна транзакція/рахунок.",
        })]
        IneligibleTransactionAccount = 9515,
        
        /// <summary>
        /// Транзакція не підтримується
        /// </summary>
        [Description("Transaction not supported")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Транзакція не підтримується.",
        })]
        TransactionNotSupported = 9516,
        
        /// <summary>
        /// Недійсний код обробки
        /// </summary>
        [Description("Invalid processing code")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Недійсний код обробки.",
        })]
        InvalidProcessingCode = 9517,
        
        /// <summary>
        /// Перевищено ліміт використання
        /// </summary>
        [Description("Uses limit exceeded")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Ліміт використання перевищено.",
        })]
        UsesLimitExceeded = 9518,
        
        /// <summary>
        /// Оригінальний запит не знайдено
        /// </summary>
        [Description("Original request not found")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Оригінальний запит не знайдено.",
        })]
        OriginalRequestNotFound = 9519,
        
        /// <summary>
        /// Поганий CVV2
        /// </summary>
        [Description("Bad CVV2")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Поганий CVV2.",
        })]
        BadCVV2 = 9520,
        
        /// <summary>
        /// Неправильний формат полів інформації про клієнта
        /// </summary>
        [Description("Wrong format of customer information field")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Неправильний формат поля інформації про клієнта.",
        })]
        WrongCustomerInformationFormat = 9521,
        
        /// <summary>
        /// Код передоплати не знайдено
        /// </summary>
        [Description("Prepaid Code not found")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Код передоплати не знайдено.",
        })]
        PrepaidCodeNotFound = 9522,
        
        /// <summary>
        /// Потрібне підтвердження клієнта
        /// </summary>
        [Description("Customer confirmation requested")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібне підтвердження клієнта.",
        })]
        CustomerConfirmationRequested = 9523,
        
        /// <summary>
        /// Недійсний ідентифікатор терміналу
        /// </summary>
        [Description("Invalid terminal id")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Недійсний ідентифікатор терміналу.",
        })]
        InvalidTerminalId = 9524,
        
        /// <summary>
        /// Пункт призначення недоступний
        /// </summary>
        [Description("Destination not available")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Пункт призначення недоступний.",
        })]
        DestinationNotAvailable = 9525,
        
        /// <summary>
        /// Помилка маршрутизації
        /// </summary>
        [Description("Routing Error")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка маршрутизації.",
        })]
        RoutingError = 9526,
        
        /// <summary>
        /// Помилка узгодження, повинна розпочатися пакетне завантаження
        /// </summary>
        [Description("Reconcile error, should start Batch Upload")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка узгодження, має початися пакетне завантаження.",
        })]
        ReconcileError = 9527,
        
        /// <summary>
        /// Схвалено офлайн-карткою
        /// </summary>
        [Description("Approved by card offline")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Схвалено карткою офлайн.",
        })]
        ApprovedOfflineByCard = 9528,
        
        /// <summary>
        /// Картка, яка пройшла перевірку офлайн під час процедури VOICE REFERRAL
        /// </summary>
        [Description("Approved by card offline by VOICE REFERRAL")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Схвалено картою офлайн при VOICE REFFERAL.",
        })]
        ApprovedOfflineByCardVoiceReferral = 9529,
        
        /// <summary>
        /// Картка, схвалена офлайн (немає зв'язку з процесингом)
        /// </summary>
        [Description("Approved by card offline (no connection with processing)")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Схвалено карткою офлайн (немає зв'язку з процесингом).",
        })]
        ApprovedOfflineNoConnection = 9530,
        
        /// <summary>
        /// Помилка обчислення перед генерацією першої криптограми
        /// </summary>
        [Description("An error before the generation of the first cryptogram")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка до генерації першої криптограми.",
        })]
        ErrorBeforeFirstCryptogramGeneration = 9531,
        
        /// <summary>
        /// Помилка під час генерування першої криптограми при VOICE REFERRAL
        /// </summary>
        [Description("Error during generation of the first cryptogram at VOICE REFERRAL")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка при генерації першої криптограми при VOICE REFFERAL.",
        })]
        ErrorDuringFirstCryptogramGeneration = 9532,
        
        /// <summary>
        /// Помилка обслуговування (немає зв'язку з процесингом)
        /// </summary>
        [Description("Service error (no connection with processing)")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка обслуговування (немає зв'язку з процесингом).",
        })]
        ServiceErrorNoConnection = 9533,
        
        /// <summary>
        /// Помилка - не вдається отримати номер циклу
        /// </summary>
        [Description("Error - unable to get cycle number")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Помилка - неможливо отримати номер циклу.",
        })]
        ErrorCannotGetCycleNumber = 9534,
        
        /// <summary>
        /// Картка відмовила офлайн - Перша криптограма
        /// </summary>
        [Description("Card declined first cryptogram offline")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відмовлено карткою офлайн перша криптограма.",
        })]
        DeclinedOfflineFirstCryptogram = 9535,
        
        /// <summary>
        /// Картка відмовила при VOICE REFERRAL
        /// </summary>
        [Description("Card declined during VOICE REFERRAL")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відмовлено картою під час VOICE REFFERAL.",
        })]
        DeclinedDuringVoiceReferral = 9536,
        
        /// <summary>
        /// Картка відмовила офлайн - Друга криптограма
        /// </summary>
        [Description("Card refused offline second cryptogram")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Відмовлено картою офлайн друга криптограма.",
        })]
        DeclinedOfflineSecondCryptogram = 9537,
        
        /// <summary>
        /// Не виконується
        /// </summary>
        [Description("Do not honour")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Не сплаченко(\"зазвичай проблема повязана з обмеженнями картки покупця\").",
        })]
        DoNotHonour = 9600,
        
        /// <summary>
        /// Робота з ідентифікацією
        /// </summary>
        [Description("Honour with identification")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Потрібно провести ідентифікацію.",
        })]
        HonourWithIdentification = 9601,
        
        /// <summary>
        /// Схвалено для часткової суми
        /// </summary>
        [Description("Approved for partial amount")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Погоджено для часткової суми.",
        })]
        ApprovedPartialAmount = 9602,
        
        /// <summary>
        /// Погоджено (VIP)
        /// </summary>
        [Description("Approved (VIP)")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Погоджено (VIP).",
        })]
        ApprovedVIP = 9603,
        
        /// <summary>
        /// Невірний номер картки
        /// </summary>
        [Description("Invalid card number")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Невірний номер карти.",
        })]
        InvalidCardNumber = 9604,
        
        /// <summary>
        /// Схвалено, треба оновити track 3
        /// </summary>
        [Description("Approved, update track 3")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Погоджено, оновіть track 3.",
        })]
        ApprovedUpdateTrack3 = 9605,
        
        /// <summary>
        /// Exception description
        /// </summary>
        [Description("Exception description")]
        [DescriptionAdditional(new[]
        {
            "[ua]=Загальна помилка. Зверніться в службу підтримки Tillora.",
        })]
        Exception = 9999,
    }
    #endregion
}
