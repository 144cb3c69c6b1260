/*
 * Drives a card payment terminal through the PosApi held by POSDriver and turns the terminal's
 * replies into Result objects. CommandBlock connects on demand in RunCommand, pushes any
 * Parameters with posSet, sends the action with posSend, and then getResponse polls posReceive,
 * copying each named reply field into one ResponseDTO until a status other than a message or print
 * notice arrives. That last status decides the outcome: either a successful Result carrying the
 * BaseResponseDTO, or a failed Result whose ErrorResponse carries the same DTO, so callers still
 * see partial data on failure. The connection stays open between commands unless the block was
 * built to reconnect each time, and Dispose closes it, so a block is meant to live in a using
 * scope. The remaining classes are plain holders for parameters, answers, merchant data and driver
 * settings.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using CommonClasses;
using POSServer.Interface;
using Serilog;
using CardPay;
using WebSocketSharp;

namespace POSServer.POSTerminals
{
    // Класс для хранения параметров
    class Params
    {

        /// <summary>
        /// Unlike Answer.answer, this dictionary has no initializer and stays null until something
        /// assigns it.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> answer { get; set; }

    };

    // Класс для передачи данных от аналога и получения ответа от него.
    class RootObject
    {
        /// <summary>
        /// The @ prefix lets this member carry the C# keyword name params; it is a public field,
        /// while the other members of the class are properties.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> @params;
        public string method { get; set; }
        public int step { get; set; }
        public bool error { get; set; }
        public string errorDescription { get; set; }
    }

    // Класс для хранения резервных данных мерчанта
    class ReservedMerchantData
    {
        /// <summary>
        /// All four values start as empty strings rather than null, so reading one before
        /// assignment yields "".
        /// </summary>
        public string serviceId = string.Empty;
        public string serviceName = string.Empty;
        public string Description = string.Empty;
        public string merchantId = string.Empty;
    }

    // Класс для хранения состояния POS-драйвера
    class POSDriver
    {
        /// <summary>
        /// CommandBlock dereferences posApi on every connect, set, send, receive and close, so it
        /// must be assigned before any command runs.
        /// </summary>
        public PosApi posApi;                                                         // указатель на интерфейс
        /// <summary>
        /// connectPath and logName are passed unchanged to posOpen as its two arguments on every
        /// connect, including each reconnect.
        /// </summary>
        public string connectPath = String.Empty;                                    // путь для подключения POS
        public string logName = string.Empty;                                        // желаемый путь для логирования
    }

    /// <summary>
    /// Language (default "ua") is passed to every TerminalStatuses description lookup, so it
    /// selects the text of each ErrorResponse built after it is set.
    /// </summary>
    class CommandBlock : IDisposable
    {
        // Класс предоставляет разделение действий подключения/комманды/отключения 
        // и позволяет поддерживать соединение с POS-терминалом.

        public string Language { get; set; } = "ua";
        /// <summary>
        /// The driver is held by reference, so two blocks built on the same POSDriver call the same
        /// posApi while keeping separate connection flags.
        /// </summary>
        private readonly POSDriver _posDriver;
        /// <summary>
        /// When true, every Connect closes an open session and opens a fresh one, so each command
        /// starts on a new connection; when false, an open session is reused.
        /// </summary>
        private readonly bool _needReconnect;
        /// <summary>
        /// Set only after posOpen reports success and cleared by Disconnect whatever posClose does;
        /// it is the only record of whether posClose is still owed.
        /// </summary>
        private bool _IsConnected = false;


        /// <summary>
        /// The constructor does not touch the terminal; the first connection is made by the first
        /// RunCommand.
        /// </summary>
        public CommandBlock(POSDriver posDriver, bool needReconnect)
        {
            _posDriver = posDriver;
            _needReconnect = needReconnect;
        }
        /// <summary>
        /// Disconnect does nothing when no session is recorded, so disposing an unused block or
        /// disposing twice makes no further posClose call.
        /// </summary>
        public void Dispose()
        {
            // Disconnect вызывается автоматически при окончании функции в которой создали экземпляр класса,
            // если не был переопределен Dispose.
            Disconnect();
        }

        /// <summary>
        /// Returns Ok without calling posOpen when a session is open and reconnecting is off.
        /// Example: with needReconnect true, a second RunCommand first calls Disconnect, then
        /// posOpen again with the same connectPath and logName.
        /// </summary>
        private Result Connect()
        {
            Result result;
            try
            {
                // подключаемся к POS 
                if (_IsConnected && !_needReconnect)
                {
                    return Result.Ok();
                }
                if (_IsConnected)
                {
                    Disconnect();
                }

                // A false return from posOpen yields a NoConnectionWithHost failure and leaves
                // _IsConnected false, so the next command tries to open again.
                if (_posDriver.posApi.posOpen(_posDriver.connectPath, _posDriver.logName))
                {
                    _IsConnected = true;
                    result = Result.Ok();
                }
                else
                {
                    result = Result.Fail<ErrorResponse>(new ErrorResponse
                    {
                        code = TerminalStatuses.NoConnectionWithHost.Code(),
                        description = TerminalStatuses.NoConnectionWithHost.Description(this.Language),
                        error = TerminalStatuses.NoConnectionWithHost.DescriptionAdditional(this.Language)
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception from posOpen or from the Disconnect call is logged and converted by
                // ExceptionExtension.AdditionalData into the code, message and description of the
                // failure instead of propagating to the caller.
                Log.Fatal(ex.Message ?? "");
                var expEx = ExceptionExtension.AdditionalData(ex);
                result = Result.Fail<ErrorResponse>(new ErrorResponse
                {
                    code = expEx.ErrorCode,
                    description = expEx.ErrorMessage,
                    error = expEx.ErrorDescription
                });
            }
            return result;
        }
        /// <summary>
        /// posClose is called only when a session is recorded; its exceptions are logged and
        /// swallowed.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                // отключаемся от POS, если ранее был подключен
                if (_IsConnected)
                {
                    _posDriver.posApi.posClose();
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message ?? "");
            }
            // Cleared outside the try so that a throwing posClose still leaves the block marked
            // disconnected and the next Connect opens anew.
            _IsConnected = false;
        }

        /// <summary>
        /// Sends each Parameter to posSet in list order, with action as the name and value as the
        /// value, and stops at the first one posSet rejects. Example: for [A=1, B=x] where B is
        /// rejected, A stays set on the terminal and the failure text ends with " =&gt; B = x". An
        /// empty list returns Ok.
        /// </summary>
        private Result SetCommandParameters(Parameters parameters)
        {
            var result = true;
            Result resultCheck = null;
            try
            {
                foreach (var item in parameters.values)
                {
                    result = _posDriver.posApi.posSet(item.action.ToString(), item.value);
                    if (!result)
                    {
                        var resultValue = new ErrorResponse
                        {
                            success = false,
                            code = TerminalStatuses.ArgumentError.Code(),
                            description = TerminalStatuses.ArgumentError.Description(this.Language) + $" => {item.action} = {item.value}",
                            error = TerminalStatuses.ArgumentError.DescriptionAdditional(this.Language)
                        };
                        resultCheck = Result.Fail<ErrorResponse>(resultValue);
                        break;
                    }
                }
                // Here result is true only when every posSet succeeded or the list was empty;
                // after a break, resultCheck already holds the failure.
                if (result) resultCheck = Result.Ok();
            }
            catch (Exception ex)
            {
                // Exceptions from posSet are not logged here, only converted into the returned
                // failure.
                var expEx = ExceptionExtension.AdditionalData(ex);
                resultCheck = Result.Fail<ErrorResponse>(new ErrorResponse
                {
                    success = false,
                    code = expEx.ErrorCode,
                    description = expEx.ErrorMessage,
                    error = expEx.ErrorDescription
                });
            }
            return resultCheck;
        }

        /// <summary>
        /// Connects if needed, sends the action and waits for the reply with getResponse's default
        /// timeout; the session stays open afterwards for further commands or for Dispose.
        /// </summary>
        public Result RunCommand(PosApi.Action action)
        {
            // подключаемся к POS 
            var result = Connect();
            if (!result.Success) return result;

            // выполняем команду
            if (_posDriver.posApi.posSend(action))
            {
                result = getResponse();
            }
            else
            {
                // A rejected send yields CommandExecutionError with the action name appended, and
                // no reply is awaited.
                Log.Information("Can't send a request \"" + action.ToString() + "\" to POS.");
                result = Result.Fail<ErrorResponse>(new ErrorResponse
                {
                    success = false,
                    code = TerminalStatuses.CommandExecutionError.Code(),
                    description = TerminalStatuses.CommandExecutionError.Description(this.Language) + $" => {action.ToString()}",
                    error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(this.Language)
                });
            }
            return result;
        }
        /// <summary>
        /// A null or empty Parameters falls through to the plain overload, so posSet is not called
        /// when there is nothing to set. Otherwise parameters are set after connecting and before
        /// posSend; a posSet failure is returned as is and the action is never sent.
        /// </summary>
        public Result RunCommand(PosApi.Action action, Parameters parameters)
        {
            // выполняем команду с параметрами
            if ((parameters == null) || (parameters.values.Count == 0)) return RunCommand(action);

            // подключаемся к POS 
            var result = Connect();
            if (!result.Success) return result;

            // выставляем параметры для команды
            result = SetCommandParameters(parameters);
            if (result.Success)
            {
                // выполняем команду
                if (_posDriver.posApi.posSend(action))
                {
                    result = getResponse();
                }
                else
                {
                    Log.Information("Can't send a request \"" + action.ToString()+ "\" to POS.");
                    result = Result.Fail<ErrorResponse>(new ErrorResponse
                    {
                        success = false,
                        code = TerminalStatuses.CommandExecutionError.Code(),
                        description = TerminalStatuses.CommandExecutionError.Description(this.Language) + $" => {action.ToString()}",
                        error = TerminalStatuses.CommandExecutionError.DescriptionAdditional(this.Language)
                    });
                }
            }
            return result;
        }




        /// <summary>
        /// Every read passes timeOut to posReceive unchanged. baseResultDTO.success becomes true
        /// only for the OK and print statuses; every failure Result built here still carries
        /// baseResultDTO.
        /// </summary>
        private Result getResponse(int timeOut = 90000)
        {
            // получаем ответ от POS
            Result returnResult = null;
            // Starts with success false and an empty ResponseDTO; track fields in the reply are
            // read but ignored, and the payment system value fills both payment_system and
            // issuer_name.
            var baseResultDTO = new BaseResponseDTO
            {
                success = false,
                result = new ResponseDTO()
            };
            // responseDTO aliases baseResultDTO.result, so fields filled below appear in the
            // returned DTO. terminal_info is built from three fields: version and license are
            // appended and serial number is put in front; e.g. version 1.2, license 77 and serial
            // A1 in that order give "S/N A1 vers. 1.2 Lic. 77".
            var responseDTO = baseResultDTO.result;
            try
            {
                PosApi.Response status;
                do
                {
                    // The loop repeats while the terminal reports a message or print notice, so
                    // the first other status ends polling and is the one the switch below sees. A
                    // raw value with no named enum member falls to the default case and is
                    // reported by its number.
                    status = (PosApi.Response)_posDriver.posApi.posReceive(timeOut);
                    // Only positive statuses other than TIMEOUT have their parameters read via
                    // posGetAll; zero or negative statuses skip parsing.
                    if ((int)status > 0 && status != PosApi.Response.RESPONSE_TIMEOUT)
                    {
                        // получили список параметров ответа POS

                        foreach (var item in _posDriver.posApi.posGetAll())
                        {
                            // Names are matched case-insensitively against the PosApi constants,
                            // and the first match in this chain decides the field; a name seen
                            // again in a later poll overwrites the earlier value. Numeric fields
                            // use uint.Parse, so an empty, negative or non-numeric value throws
                            // and ends in the outer catch.
                            if (string.Compare(item.name, PosApi.POS_AMOUNT, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // сумма в формате с точкой и копейками, например 5.00
                                if ((item.value.Contains(".")) || (item.value.Contains(",")))
                                {
                                    // A value with a point or comma is taken as major units: the
                                    // comma becomes a point, the text is parsed with the invariant
                                    // culture and multiplied by 100. Example: "5,50" becomes
                                    // "5.50", and 5.50 × 100 = 550. AllowDecimalPoint permits no
                                    // sign or thousands separator, so "1,000.50" turns into
                                    // "1.000.50" and throws.
                                    decimal dAmount = Decimal.Parse(item.value.Replace(",", "."),
                                                        NumberStyles.AllowDecimalPoint,
                                                        CultureInfo.InvariantCulture)*100;
                                    // The cast drops any fraction left after scaling, so "1.005"
                                    // gives 100.5 and is stored as 100.
                                    responseDTO.amount = (uint)dAmount;
                                }
                                else
                                {
                                    // Without a separator the value is taken as already in minor
                                    // units, so "500" is stored as 500.
                                    responseDTO.amount = uint.Parse(item.value);
                                }
                            }
                            else if (string.Compare(item.name, PosApi.POS_CURRENCY, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // код валюты, например 980
                                responseDTO.currency_code = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_TRANS_ID, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // номер транзакции в системе мерчанта
                                responseDTO.txn_num = uint.Parse(item.value);
                            }
                            else if (string.Compare(item.name, PosApi.POS_TRANS_CODE, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // код проведения операции в системе процессинга (RRN)
                                responseDTO.rrn = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_TRANS_RECEIPT, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // номер чека
                                responseDTO.invoice_num = uint.Parse(item.value);
                            }
                            else if (string.Compare(item.name, PosApi.POS_TRANS_APPROVAL, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // код авторизации
                                responseDTO.auth_code = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_DATE_TIME, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // дата/время в формате DDMMYYYYHHmmSS
                                responseDTO.date_time = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_CARD_PAN, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // маскированный номер карты
                                responseDTO.pan = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_CARD_EXPIRY, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // срок действия карты в формате YYMM, например 2506
                                responseDTO.exp_date = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_CARD_HOLDER, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // текстовая информация о клиенте в формате: {LAST_NAME}/{FIRST_NAME}
                                responseDTO.card_holder = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_CARD_TRACK1, StringComparison.OrdinalIgnoreCase) == 0 ||
                                     string.Compare(item.name, PosApi.POS_CARD_TRACK2, StringComparison.OrdinalIgnoreCase) == 0 ||
                                     string.Compare(item.name, PosApi.POS_CARD_TRACK3, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // полученная дорожки карты, если они считывались
                            }
                            else if (string.Compare(item.name, PosApi.POS_PRINT, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // чек для печати, значение может содержать полный чек или несколько чеков. 
                                responseDTO.receipt = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_MERCHANT_ID, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // идентификатор мерчанта
                                responseDTO.merchant_id = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_TERMINAL_ID, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // номер терминала мерчанта (TID)
                                responseDTO.terminal_id = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_SOFT_VER, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // версия программного обеспечения
                                responseDTO.terminal_info = responseDTO.terminal_info.IsNullOrEmpty() ? "vers. " + item.value :
                                                            responseDTO.terminal_info + " vers. " + item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_BANK_ACQUIRER, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // банк эквайер
                                responseDTO.bankAcquirer = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_CARD_PAYMENT_SYS, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // платежная система
                                responseDTO.payment_system = item.value;
                                // платежная карта мерчанта (Visa,MasterCard,UnionPay,Amex,Diners,JCB)
                                responseDTO.issuer_name = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_CARD_EMV_AID, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // AID карты
                                responseDTO.emv_aid = item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_LICENSE, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // номер лицензии
                                responseDTO.terminal_info = responseDTO.terminal_info.IsNullOrEmpty() ? "Lic. " + item.value :
                                                            responseDTO.terminal_info + " Lic. " + item.value;
                            }
                            else if (string.Compare(item.name, PosApi.POS_SERIAL_NUMBER, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // серийный номер

                                responseDTO.terminal_info = responseDTO.terminal_info.IsNullOrEmpty() ? "S/N " + item.value :
                                                            "S/N " + item.value + " " + responseDTO.terminal_info;
                            }
                            else if (string.Compare(item.name, PosApi.POS_DEBIT_NUMBER, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // кол - во обработанных транзакций по дебету в данной смене
                                responseDTO.totals_debit_num = uint.Parse(item.value);
                            }
                            else if (string.Compare(item.name, PosApi.POS_DEBIT_AMOUNT, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // сумма обработанных транзакций по дебету в данной смене
                                responseDTO.totals_debit_amt = uint.Parse(item.value);
                            }
                            else if (string.Compare(item.name, PosApi.POS_CREDIT_NUMBER, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // кол - во обработанных транзакций по кредиту в данной смене
                                responseDTO.totals_credit_num = uint.Parse(item.value);
                            }
                            else if (string.Compare(item.name, PosApi.POS_CREDIT_AMOUNT, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // сумма обработанных транзакций по кредиту в данной смене
                                responseDTO.totals_credit_amt = uint.Parse(item.value);
                            }
                            else if (string.Compare(item.name, PosApi.POS_CANCELLED_NUMBER, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // кол - во отмененных операций в данной смене
                                responseDTO.totals_cancelled_num = uint.Parse(item.value);
                            }
                            else if (string.Compare(item.name, PosApi.POS_CANCELLED_AMOUNT, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                // сумма отмененных операций в данной смене
                                responseDTO.totals_cancelled_amt = uint.Parse(item.value);
                            }
                            else
                            {
                                // Данный параметер не определен в наборе, запишем его в AdditionalProperties
                                try
                                {
                                    // Any name not matched above lands here, and a repeated name
                                    // keeps only its latest value. The inner catch logs a failure
                                    // and moves on to the next item instead of abandoning the
                                    // whole reply.
                                    if (responseDTO.AdditionalProperties.ContainsKey(item.name))
                                    {
                                        responseDTO.AdditionalProperties[item.name] = item.value;
                                    }
                                    else
                                    {
                                        responseDTO.AdditionalProperties.Add(item.name, item.value);
                                    }

                                }
                                catch (Exception ex)
                                {
                                    Log.Fatal(ex.Message);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The zero status is only logged here; it also ends polling, and the
                        // switch below turns it into a failure.
                        if (status == PosApi.Response.RESPONSE_ZERO)
                        {
                            // ошибка
                            Log.Information("ERROR: Zero response code!\n");
                        }
                    }
                } while (status == PosApi.Response.RESPONSE_MESSAGE || status == PosApi.Response.RESPONSE_PRINT);

                // необработанные значения параметров ответа POS
                if (responseDTO?.AdditionalProperties != null)
                {
                    // The dictionary is logged whenever it exists, even when empty; a
                    // serialization error is logged and swallowed so it cannot change the result.
                    try
                    {
                        Log.Fatal("Unsupport keys > \"" + JsonConvert.SerializeObject(responseDTO.AdditionalProperties) + "\"");

                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex.Message);
                    }

                }

                try
                {
                    // The final status and the whole DTO are logged before the result is chosen; a
                    // logging failure is itself only logged.
                    Log.Information("response > {0:X}", status);
                    Log.Information("responseDTO > " + JsonConvert.SerializeObject(responseDTO));
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, ex.Message);
                }


                // Maps the last status to a Result; each failure case attaches baseResultDTO so
                // callers can read whatever fields were parsed before the terminal stopped.
                switch (status)
                {
                    case PosApi.Response.RESPONSE_ZERO:
                        {
                            // неправильный формат ответа на команду
                            returnResult = Result.Fail<ErrorResponse>(new ErrorResponse
                            {
                                code = TerminalStatuses.Error.Code(),
                                description = TerminalStatuses.Error.Description(this.Language),
                                error = TerminalStatuses.Error.DescriptionAdditional(this.Language),
                                result = baseResultDTO
                            });
                            break;
                        }
                    case PosApi.Response.RESPONSE_BREAK:
                        {
                            // прервано по инициативе клиента 
                            // попытаемся извлечь доп. сообщение покажем ей
                            string clientMsg = string.Empty;
                            // A break carries terminal text only when AdditionalProperties holds
                            // POS_MSG_BREAK with a value that parses to 1. In that case the
                            // description becomes "title: body"; e.g. title "Cancel" and body "By
                            // user" give "Cancel: By user". A missing title or body key throws and
                            // is handled by the outer catch.
                            if (responseDTO.AdditionalProperties.ContainsKey(PosApi.POS_MSG_BREAK))
                            {
                                var msgBreakActive = 0;
                                if (int.TryParse(responseDTO.AdditionalProperties[PosApi.POS_MSG_BREAK].ToString(), out msgBreakActive))
                                {
                                    if (msgBreakActive == 1)
                                    {
                                        clientMsg = responseDTO.AdditionalProperties[PosApi.POS_MSG_TITLE].ToString() + ": "
                                            + responseDTO.AdditionalProperties[PosApi.POS_MSG_BODY].ToString();
                                    }
                                }
                            }

                            returnResult = Result.Fail<ErrorResponse>(new ErrorResponse
                            {
                                code = TerminalStatuses.Break.Code(),
                                description = clientMsg.IsNullOrEmpty() ? $"{TerminalStatuses.Break.Description(this.Language)}" : clientMsg,
                                error = TerminalStatuses.Break.DescriptionAdditional(this.Language),
                                result = baseResultDTO
                            });
                            break;
                        }
                    case PosApi.Response.RESPONSE_TIMEOUT:
                        {
                            // таймаут получения ответа «TIMED OUT» 
                            returnResult = Result.Fail<ErrorResponse>(new ErrorResponse
                            {
                                code = TerminalStatuses.TimedOut.Code(),
                                description = TerminalStatuses.TimedOut.Description(this.Language),
                                error = TerminalStatuses.TimedOut.DescriptionAdditional(this.Language),
                                result = baseResultDTO
                            });
                            break;
                        }
                    // Only this case and the print case mark baseResultDTO as successful.
                    case PosApi.Response.RESPONSE_OK:
                        {
                            // успешная транзакция, операция была подтверждена транзакция является действительной
                            baseResultDTO.success = true;
                            returnResult = Result.Ok(baseResultDTO);
                            break;
                        }
                    case PosApi.Response.RESPONSE_ERROR:
                        {
                            // ошибки во время транзакции
                            returnResult = Result.Fail<ErrorResponse>(new ErrorResponse
                            {
                                code = TerminalStatuses.Decline.Code(),
                                description = TerminalStatuses.Decline.Description(this.Language),
                                error = TerminalStatuses.Decline.DescriptionAdditional(this.Language),
                                result = baseResultDTO
                            });
                            break;
                        }
                    case PosApi.Response.RESPONSE_MESSAGE:
                        {
                            // получено сообщение от POS
                            returnResult = Result.Fail<ErrorResponse>(new ErrorResponse
                            {
                                code = TerminalStatuses.Message.Code(),
                                description = TerminalStatuses.Message.Description(this.Language),
                                error = TerminalStatuses.Message.DescriptionAdditional(this.Language),
                                result = baseResultDTO
                            });
                            break;
                        }
                    case PosApi.Response.RESPONSE_PRINT:
                        {
                            // чек для печати
                            baseResultDTO.success = true;
                            returnResult = Result.Ok(baseResultDTO);
                            break;
                        }
                    case PosApi.Response.RESPONSE_KEEP_ALIVE:
                        {
                            // произошло продление соединения с системой, прислан "heart-beat"
                            returnResult = Result.Fail<ErrorResponse>(new ErrorResponse
                            {
                                code = TerminalStatuses.KeepAlive.Code(),
                                description = TerminalStatuses.KeepAlive.Description(this.Language),
                                error = TerminalStatuses.KeepAlive.DescriptionAdditional(this.Language),
                                result = baseResultDTO
                            });
                            break;
                        }
                    case PosApi.Response.RESPONSE_WRONGMAC:
                        {
                            // неверный MAC
                            returnResult = Result.Fail<ErrorResponse>(new ErrorResponse
                            {
                                code = TerminalStatuses.WrongMAC.Code(),
                                description = TerminalStatuses.WrongMAC.Description(this.Language),
                                error = TerminalStatuses.WrongMAC.DescriptionAdditional(this.Language),
                                result = baseResultDTO
                            });
                            break;
                        }
                    // RESPONSE_AUTH as the final status is reported as an unknown result code.
                    case PosApi.Response.RESPONSE_AUTH:
                        {
                            // код авторизации
                            goto default;
                        }
                    // The status name is appended to the description, e.g. "... => RESPONSE_AUTH"
                    // when an authorization status ends polling.
                    default:
                        {
                            returnResult = Result.Fail<ErrorResponse>(new ErrorResponse
                            {
                                code = TerminalStatuses.ResultCodeIsUnknown.Code(),
                                description = $"{TerminalStatuses.ResultCodeIsUnknown.Description(this.Language)} => {status}",
                                error = TerminalStatuses.ResultCodeIsUnknown.DescriptionAdditional(this.Language),
                                result = baseResultDTO
                            });
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a FormatException from a numeric field, becomes a failure
                // built by ExceptionExtension.AdditionalData that still carries the partly filled
                // DTO.
                Log.Fatal(ex, ex.Message);
                var expEx = ExceptionExtension.AdditionalData(ex);
                returnResult = Result.Fail<ErrorResponse>(new ErrorResponse
                {
                    success = false,
                    code = expEx.ErrorCode,
                    description = expEx.ErrorMessage,
                    error = expEx.ErrorDescription,
                    result = baseResultDTO
                });
            }
            return returnResult;
        }
    }

    /// <summary>
    /// One name/value pair for posSet; both parts default to empty strings, not null.
    /// </summary>
    class Parameter
    {
        public string action { get; set; } = string.Empty;
        public string value { get; set; } = string.Empty;
    }

    class Parameters
    {
        /// <summary>
        /// The list starts empty, and RunCommand treats an empty list the same as a null
        /// Parameters.
        /// </summary>
        public System.Collections.Generic.List<Parameter> values = new System.Collections.Generic.List<Parameter>();
    }

    class Answer
    {
        /// <summary>
        /// Created empty, so callers can add entries without a null check.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> answer { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
    }
}
