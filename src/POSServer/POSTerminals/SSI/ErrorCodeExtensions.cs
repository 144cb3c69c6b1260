/*
 * Translates a terminal error code string, from "E00" through "E17", into the matching
 * TerminalStatuses value through an extension method on string.
 */
using System;
using POSServer.Interface;

namespace POSServer.POSTerminals.SSI
{
    internal static class ErrorCodeExtensions
    {
        /// <summary>
        /// Matching ignores case, so "e05" and "E05" both give CommandExecutionError. A null code,
        /// an unknown code such as "E18", or a code with surrounding spaces such as " E05" matches
        /// no case and yields TerminalStatuses.None. "E15" gives NeedZReport, the same value that
        /// status code "S06" gives in TerminalsStatus_SSI_JSON.
        /// </summary>
        public static TerminalStatuses GetErrorData(this string ErrorCode)
        {
            TerminalStatuses status = TerminalStatuses.None;

            switch (ErrorCode?.ToUpperInvariant())
            {
                case "E00": { status = TerminalStatuses.Error; } break;
                case "E01": { status = TerminalStatuses.ProtocolIsNotSupported; } break;
                case "E02": { status = TerminalStatuses.ChecksumError; } break;
                case "E03": { status = TerminalStatuses.JsonFormatError; } break;
                case "E04": { status = TerminalStatuses.RequiredFieldsAreMissing; } break;
                case "E05": { status = TerminalStatuses.CommandExecutionError; } break;
                case "E06": { status = TerminalStatuses.DeviceBusy; } break;
                case "E07": { status = TerminalStatuses.InvalidMerchant; } break;
                case "E08": { status = TerminalStatuses.InterruptProhibited; } break;
                case "E09": { status = TerminalStatuses.ArgumentError; } break;
                case "E10": { status = TerminalStatuses.NoConnectionWithHost; } break;
                case "E11": { status = TerminalStatuses.VerificationErrorPIN; } break;
                case "E12": { status = TerminalStatuses.TransactionCanceledByUser; } break;
                case "E13": { status = TerminalStatuses.WrongMAC; } break;
                case "E14": { status = TerminalStatuses.KeyError; } break;
                case "E15": { status = TerminalStatuses.NeedZReport; } break;
                case "E16": { status = TerminalStatuses.CardError; } break;
                case "E17": { status = TerminalStatuses.EMVDecline; } break;
            }
            return status;
        }
    }
}
