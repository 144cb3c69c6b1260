/*
 * Declares the enums shared by device configuration and operation replies, plus a helper that
 * reads operation codes. Description texts are what DirectoryExtensions.GetDescription returns for
 * display, and PaymentModeAttribute marks which payment modes each bank and model supports. A
 * member without the attribute, such as none, lists no mode. TransactionType gives its first codes
 * a second, lower-case name with the same value. StandartConst.TxnType holds further codes for the
 * same txn_type field.
 */
using System;
using System.ComponentModel;

namespace CommonClasses
{
    /// <summary>
    /// Terminal protocol; none is the value of a device whose protocol is not set.
    /// </summary>
    public enum ProtocolType
    {
        /// <summary>
        /// 0 is the default of an unset field, so a DeviceDTO with no protocol in its JSON reads
        /// back as none.
        /// </summary>
        none = 0,
        [Description("Ingenico BPOS1")]
        IngenicoBPOS,
        [Description("Ingenico BPOS1 without confirmation")]
        BPOS1_NO_CONFIRM,
        [Description("PrivatBank JSON")]
        PrivatJSON,
        [Description("SSI JSON")]
        SSIJson,
        [Description("SSI ECR")]
        SSIECR,
        [Description("Verifone/Printec")]
        VerifonePrintec,
        [Description("KKM 2.0")]
        KKM_2_0,
        [Description("KKM 3.0")]
        KKM_3_0,
        [Description("ASAP PEC")]
        Asap_PEC,
        [Description("QR payment")]
        QRPay,
        [Description("GPE")]
        GPE,
    }

    /// <summary>
    /// Payment modes a bank or a terminal model supports.
    /// </summary>
    public enum PaymentMode
    {
        Card,
        QR,
    }

    /// <summary>
    /// The attribute goes on enum fields only, once each; the params array keeps the modes in the
    /// order written, such as Card then QR.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public sealed class PaymentModeAttribute : Attribute
    {
        public PaymentMode[] PaymentModes { get; }

        public PaymentModeAttribute(params PaymentMode[] modes)
        {
            PaymentModes = modes;
        }
    }

    /// <summary>
    /// Bank (acquirer) of a terminal.
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// none has neither Description nor PaymentMode, so GetDescription returns the text "none".
        /// </summary>
        none = 0,
        [Description("ПриватБанк"), PaymentMode(PaymentMode.Card, PaymentMode.QR)]
        privatbank,
        [Description("Ощадбанк"), PaymentMode(PaymentMode.Card)]
        oschadbank,
        [Description("Банк Південний"), PaymentMode(PaymentMode.Card)]
        pivdennyybank,
        [Description("Укргазбанк"), PaymentMode(PaymentMode.Card)]
        ukrgasbank,
        [Description("УкрСиббанк"), PaymentMode(PaymentMode.Card)]
        ukrsibbank,
        [Description("Банк Восток"), PaymentMode(PaymentMode.Card)]
        vostokbank,
        [Description("Райффайзен Банк"), PaymentMode(PaymentMode.Card)]
        avalbank,
        [Description("ПУМБ"), PaymentMode(PaymentMode.Card)]
        pumb,
        [Description("Сенс Банк"), PaymentMode(PaymentMode.Card)]
        sensbank,
        [Description("Телделіо"), PaymentMode(PaymentMode.Card)]
        teldelio,
    }

    /// <summary>
    /// Terminal model; the declared order is the display order of the model list.
    /// </summary>
    public enum DeviceModel
    {
        none = 0,
        [Description("Ingenico"), PaymentMode(PaymentMode.Card)]
        Ingenico_All,
        [Description("Ingenico Desk 3200"), PaymentMode(PaymentMode.Card)]
        Ingenico_Desk_3200,
        [Description("Verifone"), PaymentMode(PaymentMode.Card)]
        Verifone_All,
        [Description("Verifone V520"), PaymentMode(PaymentMode.Card)]
        Verifone_V520,
        [Description("Verifone V675"), PaymentMode(PaymentMode.Card)]
        Verifone_V675,
        [Description("PAX A930"), PaymentMode(PaymentMode.Card)]
        PAX_A930,
        [Description("PAX S800"), PaymentMode(PaymentMode.Card)]
        PAX_S800,
        [Description("PAX A80"), PaymentMode(PaymentMode.Card)]
        PAX_A80,
        [Description("Castles Saturn 1000"), PaymentMode(PaymentMode.Card)]
        Castles_Saturn_1000,
        [Description("QR"), PaymentMode(PaymentMode.QR)]
        QR,
        [Description("Tactilion P2000L"), PaymentMode(PaymentMode.Card)]
        Tactilion_P2000L,
    }

    /// <summary>
    /// Value of the "mode" field of connect properties.
    /// </summary>
    public enum ConnectType
    {
        /// <summary>
        /// The values 0, 1 and 2 index the type list given to ConnectPropertiesConverter, so this
        /// order must match its tcp, rs232, serial arguments.
        /// </summary>
        tcp,
        rs232,
        serial,
    }

    public enum OSFamily
    {
        win_x86,
        linux_x86_64,
    }

    public enum typeOS
    {
        unknown,
        win,
        linux,
        mac,
    }

    public enum TypeAck
    {
        Delivery,
    }

    public enum LevelStartUp
    {
        None,
        OS,
        User,
    }

    /// <summary>
    /// Operation kind written into ResponseDTO.txn_type; the lower-case names are the same codes
    /// as the terminals report them.
    /// </summary>
    public enum TransactionType : byte
    {
        /// <summary>
        /// Aliases share values (sale is 1, void_transaction is 3, settlement is 6), so a cast or
        /// Enum.IsDefined cannot tell an alias from its pair.
        /// </summary>
        undefined = 0,
        Purchase = 1,
        Refund = 2,
        CashWithdrawal = 3,
        GetInfo = 5,
        DayClose = 6,
        sale = Purchase,
        refund = Refund,
        void_transaction = CashWithdrawal,
        query = GetInfo,
        settlement = DayClose,
        /// <summary>
        /// Codes from 16 up have no capitalised pair.
        /// </summary>
        deposit = 16,
        cashback = 23,
        preauthorization = 24,
        completion = 25,
        void_preauthorization = 26,
        cash_payment = 27,
        balance_inquiry = 28,
        connected_diagnostic_test = 29,
        partial_void = 30,
    }

    public static class TransactionTypeExtensions
    {
        /// <summary>
        /// The operation a txn_type code stands for; an unknown code is undefined.
        /// </summary>
        public static TransactionType GetTransactionType(this byte txn_type)
        {
            // Enum.IsDefined accepts the byte because byte is the enum's underlying type. Example:
            // 24 gives preauthorization, while 4 or 10 give undefined.
            return Enum.IsDefined(typeof(TransactionType), txn_type) ? (TransactionType)txn_type : TransactionType.undefined;
        }
    }

    /// <summary>
    /// Ingenico transaction type codes kept in ResponseDTO.txn_type.
    /// </summary>
    public static class StandartConst
    {
        public static class TxnType
        {
            /// <summary>
            /// These values are not TransactionType members, so GetTransactionType maps codes 10 to
            /// 13 to undefined.
            /// </summary>
            public const byte NONE = 0;
            public const byte GET_TOTAL_INFO = 10;
            public const byte PRINT_AUTO_Z_REPORT = 11;
            public const byte PRINT_OPERATION_LIST = 12;
            public const byte Z_REPORT = 13;
        }
    }
}
