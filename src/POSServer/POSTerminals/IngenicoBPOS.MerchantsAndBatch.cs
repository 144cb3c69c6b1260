/*
 * Merchant listing, batch totals, journal, settlement and settlement-copy commands for a terminal
 * driver. Each batch command opens the link with OpenConnect and issues one terminal call. It then
 * takes that call's outcome from ReturnValues and, for some commands, fetches the current receipt.
 * It stamps a default txn_type when the terminal left it NONE and closes the link. GetMerchants
 * returns numeric ids as strings, and the batch methods parse these back to a byte.
 */
using CommonClasses;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace POSServer.POSTerminals
{
  internal partial class IngenicoBPOS : POSInterfaceBase
  {
    public override Merchants GetMerchants()
    {
      Log.Information("Start run command \"GetMerchants\"");
      List<Merchant> merchants = new List<Merchant>();

      // This method opens the link with CommOpenByType(config.mode) rather than OpenConnect. If
      // there is no terminal object or the open fails, an empty merchants array is returned.
      if (POSTerminal != null && CommOpenByType(config.mode))
      {
        if (isPrivatBank)
        {
          POSTerminal.POSGetInfo();
          BaseResponseDTO commandResult = ReturnValues();
          if (commandResult.success && !string.IsNullOrWhiteSpace(commandResult.result.terminal_info))
          {
            // terminal_info is split on '/' and the first segment is skipped. Each later segment
            // becomes a merchant whose id is its position. For example, "X/Alpha/Beta" yields
            // 1:"Alpha" and 2:"Beta".
            string[] splitTermialInfo = commandResult.result.terminal_info.Split('/');
            int Len = splitTermialInfo.Length;

            if (Len > 1)
            {
              for (int i = 1; i < Len; i++)
              {
                merchants.Add(new Merchant()
                {
                  id = i.ToString(),
                  name = splitTermialInfo[i]
                });
              }
            }
          }
        }
        else
        {
          bool successStatus = true;
          // Ids are probed upward from 1 and stop at the first id that fails or throws, so a gap
          // ends the scan. For example, if ids 1 and 2 answer and 3 fails, two merchants are
          // listed. The byte counter stops before 255.
          for (byte id = 1; successStatus && id < 255; id++)
          {
            try
            {
              POSTerminal.CheckConnection(id);
              BaseResponseDTO commandResult = ReturnValues();
              if (commandResult.success && !string.IsNullOrWhiteSpace(commandResult.result.merchant_id))
              {
                Log.Information(string.Format("{0} => {1}", id, POSTerminal.MerchantID));
                merchants.Add(new Merchant()
                {
                  id = id.ToString(),
                  name = commandResult.result.merchant_id
                });
              }
              else
              {
                successStatus = false;
              }
            }
            catch (Exception ex)
            {
              successStatus = false;
              Log.Fatal(ex.Message);
            }
          }
        }

        // The link is closed in both branches after probing.
        POSTerminal.CommClose();
      }

      return new Merchants()
      {
        merchants = merchants.ToArray()
      };
    }

    public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
    {
      Log.Information("Start run command \"GetBatchTotals(" + merchant_id + ")\"");
      BaseResponseDTO response = null;
      if (!OpenConnect(out response))
      {
        return response;
      }

      byte merchantId = 0;
      try
      {
        // Here an empty, non-numeric or out-of-range value such as "300" makes byte.Parse throw.
        // The catch only logs it, so the command goes on with merchant 0.
        merchantId = byte.Parse(merchant_id);
      }
      catch (Exception e)
      {
        Log.Fatal(e.Message ?? "");
      }

      POSTerminal.GetBatchTotals(merchantId);
      // ReturnValues is read right after each terminal call in turn, so the totals result is
      // captured before the receipt request.
      BaseResponseDTO commandResult = ReturnValues();

      // The response carries the terminal's success flag and result object, not the values set by
      // OpenConnect.
      response.success = commandResult.success;
      response.result = commandResult.result;

      if (commandResult.success)
      {
        // The receipt is requested only after a successful command. Its text is taken from the
        // ReturnValues result that follows, not from the returned string.
        string currentReceipt = POSTerminal.ReqCurrReceipt();
        BaseResponseDTO receiptResult = ReturnValues();
        if (receiptResult.success)
        {
          // The receipt is overwritten only when the receipt request succeeded. Otherwise it keeps
          // whatever the totals result already held.
          response.result.receipt = receiptResult.result.receipt;
        }

        // A txn_type the terminal reported wins. The default is stamped only while it is still
        // NONE.
        if (response?.result != null && response.result.txn_type == StandartConst.TxnType.NONE)
        {
          response.result.txn_type = StandartConst.TxnType.GET_TOTAL_INFO;
        }
      }

      POSTerminal.CommClose();

      return response;
    }

    public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
    {
      Log.Information("Start run command \"PrintBatchTotals(" + merchant_id + ")\"");
      BaseResponseDTO response = null;
      if (!OpenConnect(out response))
      {
        return response;
      }

      byte merchantId = 0;
      try
      {
        // This uses the same parse rule as GetBatchTotals: a bad or blank value is logged and
        // falls back to merchant 0.
        merchantId = byte.Parse(merchant_id);
      }
      catch (Exception e)
      {
        Log.Fatal(e.Message ?? "");
      }

      POSTerminal.PrintBatchTotals(merchantId);
      BaseResponseDTO commandResult = ReturnValues();

      response.success = commandResult.success;
      response.result = commandResult.result;

      // As with GetBatchTotals, the receipt and the default txn_type are added only when the print
      // command succeeded.
      if (commandResult.success)
      {
        string currentReceipt = POSTerminal.ReqCurrReceipt();
        BaseResponseDTO receiptResult = ReturnValues();
        if (receiptResult.success)
        {
          response.result.receipt = receiptResult.result.receipt;
        }

        if (response?.result != null && response.result.txn_type == StandartConst.TxnType.NONE)
        {
          response.result.txn_type = StandartConst.TxnType.GET_TOTAL_INFO;
        }
      }

      POSTerminal.CommClose();

      return response;
    }

    public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
    {
      Log.Information("Start run command \"PrintBatchJournal(" + merchant_id + ")\"");
      BaseResponseDTO response = null;
      if (!OpenConnect(out response))
      {
        return response;
      }

      byte merchantId = 0;
      try
      {
        merchantId = byte.Parse(merchant_id);
      }
      catch (Exception e)
      {
        Log.Fatal(e.Message ?? "");
      }

      // No receipt is fetched for the journal print.
      POSTerminal.PrintBatchJournal(merchantId);
      BaseResponseDTO commandResult = ReturnValues();

      response.success = commandResult.success;
      response.result = commandResult.result;

      // Unlike the totals methods, the default type is stamped whether or not the command
      // succeeded, as long as a result object exists.
      if (response?.result != null && response.result.txn_type == StandartConst.TxnType.NONE)
      {
        response.result.txn_type = StandartConst.TxnType.PRINT_OPERATION_LIST;
      }

      POSTerminal.CommClose();

      return response;
    }

    public override BaseResponseDTO Settlement(string merchant_id = "")
    {
      Log.Information("Start run command \"Settlement(" + merchant_id + ")\"");
      BaseResponseDTO response = null;
      if (!OpenConnect(out response))
      {
        return response;
      }

      try
      {
        // Blank maps to 0. An unparsable value throws before any terminal command; the catch
        // reports it as a failure, and the link is still closed.
        byte merchantId = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);
        POSTerminal.Settlement(merchantId);
        BaseResponseDTO commandResult = ReturnValues();

        response.success = commandResult.success;
        response.result = commandResult.result;

        if (commandResult.success)
        {
          string currentReceipt = POSTerminal.ReqCurrReceipt();
          BaseResponseDTO receiptResult = ReturnValues();
          if (receiptResult.success)
          {
            response.result.receipt = receiptResult.result.receipt;
          }

          if (response?.result != null && response.result.txn_type == StandartConst.TxnType.NONE)
          {
            response.result.txn_type = StandartConst.TxnType.Z_REPORT;
          }
        }
      }
      catch (Exception e)
      {
        // Exception details are mapped through AdditionalData into code, error and msg, and
        // success is forced to false. The success and result already copied from the terminal may
        // remain.
        Log.Fatal(e.Message ?? "");
        ExceptionAdditionalData exData = e.AdditionalData();
        response.success = false;
        response.code = exData.ErrorCode;
        response.error = exData.ErrorMessage;
        response.msg = exData.ErrorDescription;
      }
      // This close is reached after both a normal run and a caught exception.
      POSTerminal.CommClose();

      return response;
    }

    public override BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
    {
      Log.Information("Start run command \"PrintLastSettleCopy(" + merchant_id + ")\"");
      BaseResponseDTO response = null;
      if (!OpenConnect(out response))
      {
        return response;
      }

      try
      {
        // This uses the Settlement parse rule: blank maps to 0, but a bad value jumps to the catch
        // instead of defaulting.
        byte merchantId = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);
        POSTerminal.PrintLastSettleCopy(merchantId);
        BaseResponseDTO commandResult = ReturnValues();

        response.success = commandResult.success;
        response.result = commandResult.result;

        // There is no receipt step here. The type is stamped even on failure when a result exists.
        if (response?.result != null && response.result.txn_type == StandartConst.TxnType.NONE)
        {
          response.result.txn_type = StandartConst.TxnType.PRINT_AUTO_Z_REPORT;
        }
      }
      catch (Exception e)
      {
        Log.Fatal(e.Message ?? "");
        ExceptionAdditionalData exData = e.AdditionalData();
        response.success = false;
        response.code = exData.ErrorCode;
        response.error = exData.ErrorMessage;
        response.msg = exData.ErrorDescription;
      }

      // This close is reached after both a normal run and a caught exception, as in Settlement.
      POSTerminal.CommClose();

      return response;
    }

    public override Result BreakCurrentCommand()
    {
      Log.Information("Start run command \"BreakCurrentCommand\"");
      // The method returns a failure result without opening the link or sending anything to the
      // terminal.
      return Result.Fail("This is command not support");
    }
  }
}
