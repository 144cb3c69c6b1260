/*
 * Reads and writes the Key=Value text files shared with the driver library, and maps the library's
 * error reasons and host response codes onto TerminalStatuses. KeyValueFile turns an object's
 * public scalar properties into lines and back by reflection. TerminalConfig splits its file at
 * [Section] headers and hands each block to KeyValueFile.Read for the property of the same name.
 * TransactionConfig and LogRequest are one flat block each. The enums give the operation types,
 * service functions and error reasons used with those files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using POSServer.Interface;

namespace POSServer.POSTerminals.AsaPECr
    {
    /// <summary>
    /// Key=Value text of the files the driver library reads: a request is one block of lines, the
    /// setup file has one [Section] per group.
    /// </summary>
    internal static class KeyValueFile
        {
        public static string Write(object value)
            {
            var text = new StringBuilder();
            // Only value-type and string properties are written, so nested objects such as the
            // TerminalConfig sections are skipped and must be written one by one. A null string is
            // left out, but an unset number still appears, as TransactionAmount=0.
            foreach (var property in value.GetType().GetProperties().Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string)))
                {
                var data = property.GetValue(value);
                if (data != null)
                    text.Append(property.Name).Append('=').Append(data).Append('\n');
                }
            return text.ToString();
            }

        /// <summary>
        /// Properties are set on target in place, and a later line for the same key overwrites an
        /// earlier one.
        /// </summary>
        public static void Read(object target, IEnumerable<string> lines)
            {
            foreach (var line in lines)
                {
                // Lines without '=' or starting with it are skipped, and so are keys with no
                // matching property. The value is everything after the first '=', trimmed, and is
                // converted with the invariant culture, so "TimeoutConn = 30" sets 30. An empty or
                // non-numeric value for a number property throws.
                var separator = line.IndexOf('=');
                var property = separator > 0 ? target.GetType().GetProperty(line.Substring(0, separator).Trim()) : null;
                if (property != null)
                    property.SetValue(target, Convert.ChangeType(line.Substring(separator + 1).Trim(), property.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

    class Terminal
        {
        public string Type { get; set; }
        public string Url { get; set; }
        public string Scheme { get; set; }
        public int TimeoutConn { get; set; }
        public int TimeoutResp { get; set; }
        public int MaxCnt { get; set; }
        public int Baudrate { get; set; }
        public int TimeoutExchange { get; set; }
        }

    class Certs
        {
        public string FileNamePfx { get; set; }
        public string FileNameCerts { get; set; }
        public string FileNameAriaPfx { get; set; }
        }

    class LogConfig
        {
        public int LogLevel { get; set; }
        }

    class AsapConfig
        {
        public string VersionAsapClient { get; set; }
        }

    /// <summary>
    /// The driver's setup file: [Terminal], [Certs], [Log] and [Asap] sections.
    /// </summary>
    class TerminalConfig
        {
        public Terminal Terminal { get; set; } = new Terminal();
        public Certs Certs { get; set; } = new Certs();
        public LogConfig Log { get; set; } = new LogConfig();
        public AsapConfig Asap { get; set; } = new AsapConfig();

        public static TerminalConfig LoadFromFile(string path)
            {
            var config = new TerminalConfig();
            object section = null;
            var lines = new List<string>();
            // The appended [End] header flushes the last real section. Lines before the first
            // header are dropped because section is still null then. A section whose name matches
            // no property (compared case-sensitively) is dropped the same way.
            foreach (var line in File.ReadAllLines(path).Append("[End]"))
                {
                if (line.StartsWith("["))
                    {
                    if (section != null)
                        KeyValueFile.Read(section, lines);
                    lines.Clear();
                    section = typeof(TerminalConfig).GetProperty(line.Trim('[', ']', ' '))?.GetValue(config);
                    }
                else
                    lines.Add(line);
                }
            return config;
            }

        public void SaveToFile(string path)
            {
            var text = new StringBuilder();
            // Each property becomes a [Name] header followed by its scalar lines, the same layout
            // LoadFromFile reads back.
            foreach (var property in typeof(TerminalConfig).GetProperties())
                text.Append('[').Append(property.Name).Append("]\n").Append(KeyValueFile.Write(property.GetValue(this)));
            File.WriteAllText(path, text.ToString());
            }
        }

    /// <summary>
    /// Request of an operation; the operation file keeps the last one.
    /// </summary>
    class TransactionConfig
        {
        public string MessageID { get; set; }
        public string TRN { get; set; }
        public string MerchantNo { get; set; }
        public string ECR_MID { get; set; }
        public string TrxID { get; set; }
        public string SRVsubfunction { get; set; }
        public int ECRReceiptNumber { get; set; }
        public uint TransactionAmount { get; set; }

        public static TransactionConfig LoadFromFile(string path)
            {
            var config = new TransactionConfig();
            KeyValueFile.Read(config, File.ReadAllLines(path));
            return config;
            }

        /// <summary>
        /// Writes the request and returns its text.
        /// </summary>
        public string SaveToFile(string path)
            {
            // Returns exactly the text written to the file.
            var text = KeyValueFile.Write(this);
            File.WriteAllText(path, text);
            return text;
            }
        }

    /// <summary>
    /// Journal (JRN) request for the transaction of a TRN.
    /// </summary>
    class LogRequest
        {
        public string MessageID { get; set; }
        public string TRN { get; set; }

        public string SaveToFile(string path)
            {
            var text = KeyValueFile.Write(this);
            File.WriteAllText(path, text);
            return text;
            }
        }

    enum OperationType
        {
        PUR,
        REF,
        SRV,
        STL,
        JRN,
        }

    /// <summary>
    /// Service (SRV) functions: srv1 totals, srv3 journal.
    /// </summary>
    enum ServiceType
        {
        srv1,
        srv3,
        }

    /// <summary>
    /// The values match the numeric codes that GetErrorReason parses.
    /// </summary>
    enum ErrorReason
        {
        UnknownError = -1,
        NoError = 0,
        General = 1,
        Declined = 2,
        NoConnection = 3,
        Cancelled = 4,
        Timeout = 5,
        }

    static class AsapCodes
        {
        /// <summary>
        /// srv1 maps to "1", and every other value maps to "3".
        /// </summary>
        public static string GetCode(this ServiceType serviceType) => serviceType == ServiceType.srv1 ? "1" : "3";
        }

    static class ErrorReasonCode
        {
        /// <summary>
        /// Only a parsed, defined, non-negative value is kept: "2" gives Declined, while "-1", "7"
        /// or "abc" give UnknownError.
        /// </summary>
        public static ErrorReason GetErrorReason(string code) =>
            int.TryParse(code, out var value) && Enum.IsDefined(typeof(ErrorReason), value) && value >= 0 ? (ErrorReason)value : ErrorReason.UnknownError;

        public static TerminalStatuses GetStatuses(ErrorReason reason)
            {
            switch (reason)
                {
                case ErrorReason.NoError: return TerminalStatuses.Success;
                case ErrorReason.Declined: return TerminalStatuses.Decline;
                case ErrorReason.NoConnection: return TerminalStatuses.NoConnectionWithHost;
                case ErrorReason.Cancelled: return TerminalStatuses.TransactionCanceledByUser;
                case ErrorReason.Timeout: return TerminalStatuses.TimedOut;
                // General and UnknownError fall through to the generic Error status.
                default: return TerminalStatuses.Error;
                }
            }
        }

    /// <summary>
    /// Host response codes of an operation.
    /// </summary>
    static class ProcessingCodes
        {
        public static TerminalStatuses GetTerminalStatuses(string processingCode)
            {
            // The code is trimmed, so " 05 " matches "05". Null or blank gives None, and any
            // unlisted code, such as "99", counts as a decline.
            switch (processingCode?.Trim())
                {
                case null:
                case "": return TerminalStatuses.None;
                case "00":
                case "000": return TerminalStatuses.Success;
                case "01": return TerminalStatuses.ContactIssuingBank;
                case "04": return TerminalStatuses.RetainCard;
                case "05": return TerminalStatuses.AuthorisationDeclined;
                case "12": return TerminalStatuses.InvalidTransaction;
                case "13": return TerminalStatuses.EnteredIncorrectlyAmount;
                case "14": return TerminalStatuses.InvalidCard;
                case "33":
                case "54": return TerminalStatuses.CardExpired;
                case "41": return TerminalStatuses.LostCard;
                case "43": return TerminalStatuses.StolenCard;
                case "51": return TerminalStatuses.InsufficientFundsOnAccount;
                case "55": return TerminalStatuses.IncorrectPINCode;
                case "61": return TerminalStatuses.WithdrawalLimitHasBeenExceeded;
                case "91": return TerminalStatuses.NoConnectionWithIssuingBank;
                default: return TerminalStatuses.Decline;
                }
            }
        }
    }
