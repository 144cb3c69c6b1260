/*
 * Waits for the payment terminal to finish an operation, then copies its result fields into a
 * ResponseDTO wrapped in a BaseResponseDTO with a success flag. When the wait succeeds, every
 * field is copied, including scenario data, terminal info and receipt. When it fails, the
 * transaction fields are copied only when LastResult is 1, ResponseCode is not 20 and
 * LastErrorCode is 4; otherwise the DTO keeps its defaults. Any exception while reading the
 * terminal turns the flag false. Before returning, the codes and a masked copy of the DTO are
 * logged through ResponseDTOForLog, which hides all but the last four PAN digits and nulls the
 * expiry date and card holder.
 */
using System;
using CommonClasses;
using CommonClasses.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using static CommonClasses.BaseResponseDTO;
using static CommonClasses.ResponseDTO;

namespace POSServer
{
    namespace POSTerminals
    {
        partial class IngenicoBPOS : POSInterfaceBase
        {
            private BaseResponseDTO ReturnValues()
            {
                var responseDTO = new ResponseDTO();
                // The value returned by WaitResponse alone chooses the branch below and is the
                // starting value of the success flag.
                var isSuccess = WaitResponse(TimeOut);
                Log.Information($"Start response processing. Success = {isSuccess}");
                // LastResult is read once here, before either branch, and is used both for the
                // failure branch test and for the final log line.
                int result = POSTerminal.LastResult;
                if (isSuccess)
                {
                    try
                    {
                        responseDTO.terminal_id = POSTerminal.TerminalID;
                        responseDTO.merchant_id = POSTerminal.MerchantID;
                        responseDTO.pan = POSTerminal.PAN;
                        responseDTO.rrn = POSTerminal.RRN;
                        responseDTO.currency = POSTerminal.Currency;
                        responseDTO.currency_code = POSTerminal.CurrencyCode;
                        responseDTO.auth_code = POSTerminal.AuthCode;
                        responseDTO.date_time = POSTerminal.DateTime;
                        responseDTO.invoice_num = POSTerminal.InvoiceNum;
                        responseDTO.exp_date = POSTerminal.ExpDate;
                        responseDTO.card_holder = POSTerminal.CardHolder;
                        responseDTO.issuer_name = POSTerminal.IssuerName;
                        responseDTO.payment_system = POSTerminal.IssuerName;
                        responseDTO.totals_debit_num = POSTerminal.TotalsDebitNum;
                        responseDTO.totals_debit_amt = POSTerminal.TotalsDebitAmt;
                        responseDTO.totals_credit_num = POSTerminal.TotalsCreditNum;
                        responseDTO.totals_credit_amt = POSTerminal.TotalsCreditAmt;
                        responseDTO.totals_cancelled_num = POSTerminal.TotalsCancelledNum;
                        responseDTO.totals_cancelled_amt = POSTerminal.TotalsCancelledAmt;
                        // SignVerif maps to true only when it is exactly 1, so 0, 2 or any other
                        // value yields false.
                        responseDTO.sign_verif = POSTerminal.SignVerif == 1;
                        responseDTO.txn_num = POSTerminal.TxnNum;
                        responseDTO.amount = POSTerminal.Amount;
                        responseDTO.add_amount = POSTerminal.AddAmount;
                        responseDTO.txn_type = POSTerminal.TxnType;
                        responseDTO.entry_mode = POSTerminal.EntryMode;
                        responseDTO.emv_aid = POSTerminal.emvAID;
                        // Scenario data, terminal info and receipt are filled only on this success
                        // path; the failure path leaves them at their defaults.
                        responseDTO.scenario_data = POSTerminal.ScenarioData;
                        responseDTO.terminal_info = POSTerminal.TerminalInfo;
                        responseDTO.receipt = POSTerminal.Receipt;
                    }
                    catch (Exception ex)
                    {
                        // Fields assigned before the throw stay in the DTO, so a partly filled
                        // result is returned with success false.
                        isSuccess = false;
                        CommonClasses.Logger.Console.Log($"{ex.Message}\n{ex.StackTrace}", LogType.Fatal);
                        Log.Information($"{ex.Message}\n{ex.StackTrace}");
                    }
                }
                else
                {
                    try
                    {
                        // Even when the wait fails, the transaction data is kept only when all
                        // three nested tests hold; any other combination returns an empty DTO with
                        // success false.
                        if (result == 1)
                        {
                            if ((ulong)POSTerminal.ResponseCode != 20)
                            {
                                if (POSTerminal.LastErrorCode == 4)
                                {
                                    responseDTO.terminal_id = POSTerminal.TerminalID;
                                    responseDTO.merchant_id = POSTerminal.MerchantID;
                                    responseDTO.pan = POSTerminal.PAN;
                                    responseDTO.rrn = POSTerminal.RRN;
                                    responseDTO.currency = POSTerminal.Currency;
                                    responseDTO.currency_code = POSTerminal.CurrencyCode;
                                    responseDTO.auth_code = POSTerminal.AuthCode;
                                    responseDTO.date_time = POSTerminal.DateTime;
                                    responseDTO.invoice_num = POSTerminal.InvoiceNum;
                                    responseDTO.exp_date = POSTerminal.ExpDate;
                                    responseDTO.card_holder = POSTerminal.CardHolder;
                                    responseDTO.issuer_name = POSTerminal.IssuerName;
                                    responseDTO.payment_system = POSTerminal.IssuerName;
                                    responseDTO.totals_debit_num = POSTerminal.TotalsDebitNum;
                                    responseDTO.totals_debit_amt = POSTerminal.TotalsDebitAmt;
                                    responseDTO.totals_credit_num = POSTerminal.TotalsCreditNum;
                                    responseDTO.totals_credit_amt = POSTerminal.TotalsCreditAmt;
                                    responseDTO.totals_cancelled_num = POSTerminal.TotalsCancelledNum;
                                    responseDTO.totals_cancelled_amt = POSTerminal.TotalsCancelledAmt;
                                    responseDTO.sign_verif = POSTerminal.SignVerif == 1;
                                    responseDTO.txn_num = POSTerminal.TxnNum;
                                    responseDTO.amount = POSTerminal.Amount;
                                    responseDTO.add_amount = POSTerminal.AddAmount;
                                    responseDTO.txn_type = POSTerminal.TxnType;
                                    responseDTO.entry_mode = POSTerminal.EntryMode;
                                    responseDTO.emv_aid = POSTerminal.emvAID;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Same handling as the success branch: whatever was copied before the
                        // exception is kept, and success stays false.
                        isSuccess = false;
                        CommonClasses.Logger.Console.Log($"{ex.Message}\n{ex.StackTrace}", LogType.Fatal);
                        Log.Information($"{ex.Message}\n{ex.StackTrace}");
                    }
                }

                // ResponseCode and LastErrorCode are read from the terminal again here, so the log
                // shows their values at the time of logging, after any copying.
                Log.Information($"ReturnValues(): LastResult={result}, ResponseCode={POSTerminal.ResponseCode}, LastErrorCode={POSTerminal.LastErrorCode}, responseDTO={ResponseDTOForLog(responseDTO)}");
                // The success flag reflects only the wait result and caught exceptions, so a
                // failed wait stays false even when the fields were copied under LastErrorCode 4.
                return new BaseResponseDTO
                {
                    success = isSuccess,
                    result = responseDTO
                };
            }

            /// <summary>
            /// Serializes the DTO to a JSON object, rewrites the sensitive properties in that copy
            /// only, and returns it as one compact line; the DTO itself is not changed.
            /// </summary>
            private static string ResponseDTOForLog(ResponseDTO dto)
            {
                var json = JObject.FromObject(dto);
                foreach (var property in json.Properties())
                {
                    // Names are lowercased before matching, so a property serialized as "PAN" or
                    // "Pan" is masked just like "pan".
                    switch (property.Name.ToLowerInvariant())
                    {
                        case "pan":
                            var pan = property.Value.Type == JTokenType.Null ? null : property.Value.ToString();
                            // A null, empty or four-character-or-shorter PAN is kept as is; a
                            // 16-digit PAN ending in 3456 becomes twelve asterisks followed by
                            // 3456.
                            property.Value = string.IsNullOrEmpty(pan) || pan.Length <= 4
                                ? pan
                                : new string('*', pan.Length - 4) + pan.Substring(pan.Length - 4);
                            break;
                        case "exp_date":
                        case "card_holder":
                            // The key stays in the JSON with a null value, so the log shows that
                            // the field exists without revealing its content.
                            property.Value = JValue.CreateNull();
                            break;
                    }
                }
                // Formatting.None writes the JSON without line breaks, so it fits in a single log
                // entry.
                return json.ToString(Formatting.None);
            }
        }
    }
}
