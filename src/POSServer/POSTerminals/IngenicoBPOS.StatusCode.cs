/*
 * Translates the terminal SDK's error state into a single TerminalStatuses value for the
 * IngenicoBPOS partial class. getStatusCode reads POSTerminal.LastErrorCode first. Only when that
 * code is 4 does it look at ResponseCode, and only for a response of 0 does it look at
 * LastStatMsgCode. Codes 1 and 2 also depend on the class's isEthConnected flag. Codes not handled
 * at any of the three levels are logged at Fatal level and leave the result at None.
 */
using System;
using POSServer.Controllers;
using POSServer.Interface;
using System.Timers;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.CSharp.RuntimeBinder;
using System.Security.Permissions;
using Serilog;

namespace POSServer.POSTerminals
{
    partial class IngenicoBPOS : POSInterfaceBase
    {
        #region C-Sharp-SDK-integration-specific items start
        // Interface setup
        ////////////////////////////////////////////////////////////////////////////////
        private TerminalStatuses getStatusCode()
        {
            // None is returned both for error code 0 and for any code the switches below don't
            // handle, so the result alone can't tell "no error" from "unknown code".
            TerminalStatuses rc = TerminalStatuses.None;
            // LastErrorCode is cast to int so it can be matched against plain integer literals;
            // each outer case picks which terminal property decides the status.
            switch ((int)POSTerminal.LastErrorCode)
            {
                case 1:
                    // When isEthConnected is set, codes 1 and 2 report EthConnectionOK in place of
                    // the port error; for example, code 1 with isEthConnected false gives
                    // PortIsBusy.
                    rc = isEthConnected ? TerminalStatuses.EthConnectionOK : TerminalStatuses.PortIsBusy;
                    break;

                case 2:    
                    rc = isEthConnected ? TerminalStatuses.EthConnectionOK : TerminalStatuses.PortWasNotFound;
                    break;

                case 3:
                    // Code 3 maps directly, without consulting isEthConnected.
                    rc = TerminalStatuses.ConnectionRefused;
                    break;

                case 4:
                    // Error code 4 defers to ResponseCode, cast to ulong, so the cases below
                    // compare unsigned values.
                    switch ((ulong)POSTerminal.ResponseCode)
                    {
                        case 0:
                            // A response code of 0 hands the decision to the terminal's progress
                            // message code; for example, LastStatMsgCode 9 yields WaitingForCard.
                            switch ((ulong)POSTerminal.LastStatMsgCode)
                            {
                                case 0:
                                    // Status message 0 maps to an explicit
                                    // StatusCodeIsNotAvailable value rather than leaving rc at
                                    // None.
                                    rc = TerminalStatuses.StatusCodeIsNotAvailable;
                                    break;

                                case 1:
                                    rc = TerminalStatuses.CardWasRead;
                                    break;

                                case 2:
                                    rc = TerminalStatuses.UsedChipCard;
                                    break;

                                case 3:
                                    rc = TerminalStatuses.AuthorizationInProgress;
                                    break;

                                case 4:
                                    rc = TerminalStatuses.WaitingForCashierAction;
                                    break;

                                case 5:
                                    rc = TerminalStatuses.PrintingReceipt;
                                    break;

                                case 6:
                                    rc = TerminalStatuses.PinEntryIsNeeded;
                                    break;

                                case 7:
                                    rc = TerminalStatuses.CardWasRemoved;
                                    break;

                                case 8:
                                    rc = TerminalStatuses.EMVMultiAids;
                                    break;

                                case 9:
                                    rc = TerminalStatuses.WaitingForCard;
                                    break;

                                case 10:
                                    rc = TerminalStatuses.InProgress;
                                    break;

                                case 11:
                                    rc = TerminalStatuses.CorrectTransaction;
                                    break;

                                case 12:
                                    rc = TerminalStatuses.PinInputWaitKey;
                                    break;

                                case 13:
                                    rc = TerminalStatuses.PinInputBackspacePressed;
                                    break;

                                case 14:
                                    rc = TerminalStatuses.PinInputKeyPressed;
                                    break;

                                default:
                                    try
                                    {
                                        // The verbatim string doubles its quotes so the logged
                                        // text wraps the code and description in quotation marks,
                                        // e.g. Unsupport state message code "(15) text".
                                        string msg = @"Unsupport state message code ""({0}) {1}""";
                                        object code = POSTerminal.LastStatMsgCode;
                                        // A null or whitespace description becomes an empty
                                        // string, so the message still formats with just the code.
                                        object description = String.IsNullOrWhiteSpace(POSTerminal.LastStatMsgDescription) ? "" : POSTerminal.LastStatMsgDescription;
                                        Log.Fatal(String.Format(msg, code, description));
                                    }
                                    catch (Exception exception)
                                    {
                                        // An exception while reading the terminal properties or
                                        // formatting the message is logged by its message alone,
                                        // so the method still returns None instead of throwing.
                                        Log.Fatal(exception.Message);
                                    };
                                    break;
                            }
                            // Leaves the ResponseCode case 0 once the inner switch has set rc or
                            // logged the unknown state message.
                            break;

                        case 1000:
                            // Response codes 1000 to 1008 map one-to-one onto failure statuses
                            // without looking at the status message code.
                            rc = TerminalStatuses.Exception;
                            break;

                        case 1001:
                            rc = TerminalStatuses.TransactionCanceledByUser;
                            break;

                        case 1002:
                            rc = TerminalStatuses.EMVDecline;
                            break;

                        case 1003:
                            rc = TerminalStatuses.TransactionLogIsFull;
                            break;

                        case 1004:
                            rc = TerminalStatuses.NoConnectionWithHost;
                            break;

                        case 1005:
                            rc = TerminalStatuses.NoPaperInPrinter;
                            break;

                        case 1006:
                            rc = TerminalStatuses.ErrorCryptoKeys;
                            break;

                        case 1007:
                            rc = TerminalStatuses.CardReaderIsNotConnected;
                            break;

                        case 1008:
                            rc = TerminalStatuses.TransactionIsAlreadyComplete;
                            break;

                        default:
                            try
                            {
                                string msg = @"Unsupport response code ""({0}) {1}""";
                                object code = POSTerminal.ResponseCode;
                                // Unlike the state-message branch, the description here comes from
                                // LastErrorDescription.
                                object description = String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? "" : POSTerminal.LastErrorDescription;
                                Log.Fatal(String.Format(msg, code, description));
                            }
                            catch (Exception exception)
                            {
                                Log.Fatal(exception.Message);
                            };
                            break;
                    }
                    break;

                // Error code 0 leaves rc at None.
                case 0:
                    break;

                default:
                    try
                    {
                        // Any LastErrorCode outside 0 to 4 reaches this branch; for example, 5
                        // logs Unsupport error code "(5) ..." and the method returns None.
                        string msg = @"Unsupport error code ""({0}) {1}""";
                        object code = POSTerminal.LastErrorCode;
                        object description = String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? "" : POSTerminal.LastErrorDescription;
                        Log.Fatal(String.Format(msg, code, description));
                    }
                    catch (Exception exception)
                    {
                        Log.Fatal(exception.Message);
                    };
                    break;
            }
            // rc holds one mapped status or None; every branch either sets it or logs, and
            // exceptions from logging are caught, so no path throws out of the switch.
            return rc;
        }

        ////////////////////////////////////////////////////////////////////////////////
        #endregion C-Sharp-SDK-integration-specific items end
    }
}
