/*
 * Maps the JSON bodies of a REST reply to the server's BaseResponseDTO: AsapTransactionDTO for a
 * transaction record and AsapErrorDTO for an error reply. Newtonsoft.Json fills both by matching
 * property names to the JSON keys, and each class then converts itself with its own
 * ToBaseResponseDTO.
 */
using CommonClasses;
using System;
using System.Collections.Generic;


namespace POSServer.POSTerminals.AsaPECr
    {
    class AsapTransactionDTO
        {
        public string device_sn { get; set; }
        public int host_id { get; set; }
        public string terminal_id { get; set; }
        public string transaction_type { get; set; }
        public int amount { get; set; }
        public string create_time { get; set; }
        public int state { get; set; }
        public string result_code { get; set; }
        public string rrn { get; set; }
        public int receipt_number { get; set; }
        public string bank_card_number { get; set; }
        public string card_product_name { get; set; }
        public string approval_number { get; set; }

        /// <summary>
        /// Only "SaleTransaction" maps to Purchase, and every other transaction_type gives
        /// undefined. host_id, state and result_code, which have no ResponseDTO counterpart, go to
        /// AdditionalProperties, and create_time is copied as text.
        /// </summary>
        public BaseResponseDTO ToBaseResponseDTO()
            {
            TransactionType _type = TransactionType.undefined;
            if (transaction_type == "SaleTransaction")
                {
                _type = TransactionType.Purchase;
                }


            return new BaseResponseDTO
                {
                success = true,
                result = new ResponseDTO
                    {
                    terminal_info = this.device_sn,
                    terminal_id = this.terminal_id,
                    amount = (uint)amount,
                    receipt_no = this.receipt_number.ToString(),
                    rrn = this.rrn,
                    card_mask = this.bank_card_number,
                    payment_system = this.card_product_name,
                    auth_code = this.approval_number,
                    date_time = this.create_time,
                    txn_type = (byte)_type,
                    AdditionalProperties = new Dictionary<string, object>()
                        {
                        { "host_id", host_id },
                        { "state", state },
                        { "result_code", this.result_code },
                        }
                    }
                };

            }
        }

    class AsapErrorDTO
        {
        public int errorCode { get; set; }
        public string errorText { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the local time at creation when the JSON holds no time.
        /// </summary>
        public DateTime time { get; set; } = DateTime.Now;

        /// <summary>
        /// Always a failure: msg joins code and text, so code 5 with text "Busy" gives "(5) Busy",
        /// and an empty ResponseDTO is attached instead of null.
        /// </summary>
        public BaseResponseDTO ToBaseResponseDTO()
            {
            return new BaseResponseDTO()
                {
                success = false,
                code = errorCode,
                error = errorText,
                msg = $"({errorCode}) {errorText}",
                result = new ResponseDTO()
                };
            }
        }
    }
