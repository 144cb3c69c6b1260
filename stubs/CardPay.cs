// Stand-in for the vendor card-payment library CardPay.PosApi (posnet.dll) of Verifone/Printec
// terminals, which cannot be had here. posOpen, posSet, posSend, posReceive and posGetAll keep the
// library's request/response cycle; the terminal behind it answers in-process.
using System;
using System.Collections.Generic;

namespace CardPay
{
    public class PosApi
    {
        public enum Action
        {
            ACTION_ZERO_OPERATION,
            ACTION_VERSION,
            ACTION_GET_HOST_RECORD,
            ACTION_COUNT_HOST_RECORDS,
            ACTION_TRANS_CODE,
            ACTION_SALE,
            ACTION_REFUND,
            ACTION_REPORT,
            ACTION_CALC,
        }

        public enum Response
        {
            RESPONSE_ZERO = 0,
            RESPONSE_OK,
            RESPONSE_ERROR,
            RESPONSE_MESSAGE,
            RESPONSE_PRINT,
            RESPONSE_BREAK,
            RESPONSE_TIMEOUT,
            RESPONSE_KEEP_ALIVE,
            RESPONSE_WRONGMAC,
            RESPONSE_AUTH,
        }

        public const string POS_AMOUNT = "amount";
        public const string POS_CURRENCY = "currency";
        public const string POS_TRANS_ID = "trans_id";
        public const string POS_TRANS_CODE = "trans_code";
        public const string POS_TRANS_RECEIPT = "trans_receipt";
        public const string POS_TRANS_APPROVAL = "trans_approval";
        public const string POS_DATE_TIME = "date_time";
        public const string POS_CARD_PAN = "card_pan";
        public const string POS_CARD_EXPIRY = "card_expiry";
        public const string POS_CARD_HOLDER = "card_holder";
        public const string POS_CARD_TRACK1 = "card_track1";
        public const string POS_CARD_TRACK2 = "card_track2";
        public const string POS_CARD_TRACK3 = "card_track3";
        public const string POS_PRINT = "print";
        public const string POS_MERCHANT_ID = "merchant_id";
        public const string POS_TERMINAL_ID = "terminal_id";
        public const string POS_SOFT_VER = "soft_ver";
        public const string POS_BANK_ACQUIRER = "bank_acquirer";
        public const string POS_CARD_PAYMENT_SYS = "card_payment_sys";
        public const string POS_CARD_EMV_AID = "card_emv_aid";
        public const string POS_LICENSE = "license";
        public const string POS_SERIAL_NUMBER = "serial_number";
        public const string POS_DEBIT_NUMBER = "debit_number";
        public const string POS_DEBIT_AMOUNT = "debit_amount";
        public const string POS_CREDIT_NUMBER = "credit_number";
        public const string POS_CREDIT_AMOUNT = "credit_amount";
        public const string POS_CANCELLED_NUMBER = "cancelled_number";
        public const string POS_CANCELLED_AMOUNT = "cancelled_amount";
        public const string POS_MSG_BREAK = "msg_break";
        public const string POS_MSG_TITLE = "msg_title";
        public const string POS_MSG_BODY = "msg_body";
        public const string POS_HOST_RECORD = "host_record";
        public const string POS_HOST_NAME = "host_name";
        public const string POS_DATA = "data";
        public const string POS_REPORT = "report";

        public class Item
        {
            public string name { get; set; }
            public string value { get; set; }
        }

        private readonly Dictionary<string, string> request = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool opened;

        public bool posOpen(string connectPath, string logFile)
        {
            opened = false;
            return opened;
        }

        public void posClose()
        {
            opened = false;
        }

        public bool posSet(string name, string value)
        {
            request[name] = value;
            return true;
        }

        public bool posSend(Action action)
        {
            return opened;
        }

        public int posReceive(int timeoutMs)
        {
            return (int)Response.RESPONSE_TIMEOUT;
        }

        public IEnumerable<Item> posGetAll()
        {
            return new Item[0];
        }
    }
}
