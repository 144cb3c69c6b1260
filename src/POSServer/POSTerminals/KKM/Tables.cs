using System;
using System.IO;
using System.Text;
using CommonClasses;

namespace POSServer.POSTerminals.KKM
{
    /// <summary>
    /// First byte of every packet body.
    /// </summary>
    public enum TypeData : byte
    {
        None = 0x00,
        STX = 0x02,
        EOT = 0x04,
        ACK = 0x06,
        DC4 = 0x14,
        FS = 0x1C,
    }

    public enum SessionCommand
    {
        Open,
        ExecuteOperation,
        Close,
    }

    /// <summary>
    /// Packet fields; each has a two-digit wire code (GetCode). The members up to KKM_VER are
    /// session and request fields, the rest come back in the result packet.
    /// </summary>
    public enum TAG
    {
        Unknown = -1,
        SessionNo = 1,
        SessionNo_Orig = 2,
        OPER = 3,
        KKM_VER = 4,
        ККМ_INFO = 5,
        Amount = 6,
        MerchantId = 7,
        InvoiceNum = 8,
        RRN = 9,
        RRN_2 = 10,
        RCODE = 11,
        AuthCode = 12,
        PAN = 13,
        ExpDate = 14,
        Currency = 15,
        TerminalId = 16,
        DateTime = 17,
        IssuerName = 18,
        CardHolder = 19,
        TERM_SERIAL_NO = 20,
        PMS_SERIAL_NO = 21,
        KKM_TermName = 22,
        TID_LIST = 23,
        USED_CARD = 24,
        SIG_CHECK = 25,
        TERM_TOTALS = 26,
        BINDATA = 27,
        PRNDATA = 28,
        Receipt = 29,
    }

    /// <summary>
    /// Operations; the value is the symbol sent in OPER.
    /// </summary>
    public enum OperationType
    {
        Purchase = 1,
        Refund = 2,
        Void = 3,
        TerminalInfo = 4,
        BatchTotals = 5,
        Settlement = 6,
        LastOperationCancel = 7,
        PrintBatchJournal = 8,
    }

    internal static class TableExtensions
    {
        public static string GetCode(this TAG tag) => ((int)tag).ToString("D2");

        public static TAG GetTag(this string code) =>
            int.TryParse(code, out var value) && Enum.IsDefined(typeof(TAG), value) && value >= 0 ? (TAG)value : TAG.Unknown;

        /// <summary>
        /// The code with the tag's name, for the log.
        /// </summary>
        public static string GetOperation(this TAG tag) => $"{tag.GetCode()}({tag})";

        /// <summary>
        /// Copies the tags that are ResponseDTO fields; false for any other tag.
        /// </summary>
        public static bool CopyValue(this TAG tag, ResponseDTO response, string value)
        {
            switch (tag)
            {
                case TAG.Amount: response.amount = uint.TryParse(value, out var amount) ? amount : 0; return true;
                case TAG.MerchantId: response.merchant_id = value; return true;
                case TAG.InvoiceNum: response.receipt_no = value; return true;
                case TAG.AuthCode: response.auth_code = value; return true;
                case TAG.PAN: response.card_mask = value; return true;
                case TAG.ExpDate: response.exp_date = value; return true;
                case TAG.TerminalId: response.terminal_id = value; return true;
                case TAG.DateTime: response.date_time = value; return true;
                case TAG.IssuerName: response.issuer_name = value; return true;
                case TAG.CardHolder: response.card_holder = value; return true;
                case TAG.Receipt: response.receipt = value; return true;
                default: return false;
            }
        }

        public static int GetSymbol(this OperationType operation) => (int)operation;

        /// <summary>
        /// Operations the terminal answers with a result packet after its ACK; the others end at the
        /// ACK (the journal is printed on the terminal).
        /// </summary>
        public static bool IsWaitSecondPacket(this OperationType operation) =>
            operation != OperationType.LastOperationCancel && operation != OperationType.PrintBatchJournal;

        /// <summary>
        /// Operations a later session may cancel when they were left unfinished.
        /// </summary>
        public static bool IsPossibleForcedCancellation(this OperationType operation) =>
            operation == OperationType.Purchase || operation == OperationType.Refund || operation == OperationType.Void;

        public static TypeData GetTypeData(this OperationType operation) => TypeData.STX;

        /// <summary>
        /// Writes code=value (code:length=value for the sized tags) in the code page.
        /// </summary>
        public static void AddTagToBuffer(this MemoryStream stream, TAG tag, string value, int codePage)
        {
            var data = Encoding.GetEncoding(codePage).GetBytes(value ?? string.Empty);
            var sized = tag == TAG.BINDATA || tag == TAG.PRNDATA || tag == TAG.Receipt;
            var head = Encoding.ASCII.GetBytes(tag.GetCode() + (sized ? ":" + data.Length : "") + "=");
            stream.Write(head, 0, head.Length);
            stream.Write(data, 0, data.Length);
        }

        public static void AddTypeDataToBuffer(this MemoryStream stream, TypeData typeData) => stream.WriteByte((byte)typeData);
    }
}
