/*
 * Maps terminal status strings "S00" through "S08" to TerminalStatuses values, and declares
 * Parameters as a string-keyed dictionary of object values.
 */
using CommonClasses;
using POSServer.Interface;
using Serilog;
using System;
using System.Collections.Generic;

namespace POSServer.POSTerminals.SSI
{
    internal static class TerminalsStatus_SSI_JSON
    {
        public static TerminalStatuses GetTerminalStatus(string strStatus)
        {
            TerminalStatuses status = TerminalStatuses.None;

            // ToUpperInvariant makes the match case-insensitive, so "s02" also gives
            // WaitingForCard. The null-conditional operator turns a null status into a null switch
            // value that hits no case, so null, unknown or space-padded strings all return None.
            switch (strStatus?.ToUpperInvariant())
            {
                case "S00": { status = TerminalStatuses.StandbyMode; } break;
                case "S01": { status = TerminalStatuses.KeepAlive; } break;
                case "S02": { status = TerminalStatuses.WaitingForCard; } break;
                case "S03": { status = TerminalStatuses.PinEntryIsNeeded; } break;
                case "S04": { status = TerminalStatuses.CommunicationWithBank; } break;
                case "S05": { status = TerminalStatuses.PrintingReceipt; } break;
                case "S06": { status = TerminalStatuses.NeedZReport; } break;
                case "S07": { status = TerminalStatuses.RequiresOutCardFromCardSlot; } break;
                case "S08": { status = TerminalStatuses.WaitingNextStep; } break;
            }
            return status;
        }
    }

    /// <summary>
    /// Parameters adds no members and is a Dictionary&lt;string, object&gt; under a shorter name.
    /// Keys use the default case-sensitive string comparer, and calling Add twice with the same key
    /// throws ArgumentException.
    /// </summary>
    internal class Parameters : Dictionary<string, object>
    {
    }
}
