namespace CommonClasses
{
    using System = global::System;
    using Newtonsoft.Json;
    using System.ComponentModel;
    using Serilog;
    using System.Text.RegularExpressions;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class ResponseDTO 
    {
        private string _pan = string.Empty;
        private string _date_time = System.DateTime.Now.ToString();

        [JsonProperty("terminal_id", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Ідентифікатор терміналу (застаріло)")]
        public string terminal_id { get; set; }

        [JsonProperty("terminal", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Ідентифікатор терміналу")]
        public string terminal
        {
            get { return terminal_id; }
            set { terminal_id = value; }
        }

        [JsonProperty("merchant_id", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Ідентифікатор продавця")]
        public string merchant_id { get; set; }

        [JsonProperty("pan", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("PAN")]
        public string pan
        {
            get 
            {
                return _pan;
            }
            set
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        _pan = "****";
                    }
                    else
                    {
                        if (Regex.Match(value, @"[xXхХ\*]").Success)
                            _pan = value;
                        else
                            _pan = MaskCardNumber(value);
                    }
                }
                catch (System.Exception ex)
                {
                    _pan = "****";
                    Log.Fatal("MaskCardNumber => " + ex.Message);
                }
            }
        }

        [JsonProperty("card_mask", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Номер карти з накладеною маскою")]
        public string card_mask
        {
            get { return pan; }
            set { pan = value; }
        }

        [JsonProperty("rrn", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Номер транзакції")]
        public string rrn { get; set; }

        [JsonProperty("currency", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Назва грошової одиниці згідно стандарту. Наприклад, ГРН")]
        public string currency { get; set; }

        [JsonProperty("currency_code", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Код грошової одиниці. Наприклад, 980")]
        public string currency_code { get; set; }

        [JsonProperty("auth_code", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Код авторизації")]
        public string auth_code { get; set; }

        [JsonProperty("date_time", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Дата та час проведення операції")]
        public string date_time
        { 
            get
            {
                if (string.IsNullOrEmpty(_date_time))
                    return System.DateTime.Now.ToString();
                else
                    return _date_time;
            }
            set
            {
                _date_time = value;
            }
        }

        [JsonProperty("exp_date", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Термін придатності картки у форматі РРММ")]
        public string exp_date { get; set; } = System.DateTime.Now.ToString("yyMM");

        [JsonProperty("receipt", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string receipt { get; set; } = string.Empty;

        [JsonProperty("invoice_num", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Номер чеку (застаріло)")]
        public uint invoice_num { get; set; }

        [JsonProperty("receipt_no", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Номер чеку")]
        public string receipt_no
        {            
            get 
            {
                return invoice_num.ToString();
            }
            set
            {
                if (uint.TryParse(value, out uint res))
                    invoice_num = res;
            }
        }

        [JsonProperty("card_holder", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Власник картки (застаріло)")]
        public string card_holder { get; set; }

        [JsonProperty("owner_name", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Власник картки")]
        public string owner_name
        {
            get { return card_holder; }
            set { card_holder = value; }
        }

        [JsonProperty("issuer_name", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Назва емітента")]
        public string issuer_name { get; set; }

        [JsonProperty("payment_system", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Платіжна система")]
        public string payment_system { get; set; }

        [JsonProperty("totals_debit_num", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Загальна кількість чеків за операційний день")]
        public uint totals_debit_num { get; set; }

        [JsonProperty("totals_debit_amt", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public uint totals_debit_amt { get; set; }

        [JsonProperty("totals_credit_num", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Загальна кількість чеків за операційний день")]
        public uint totals_credit_num { get; set; }

        [JsonProperty("totals_credit_amt", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public uint totals_credit_amt { get; set; }

        [JsonProperty("totals_cancelled_num", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Загальна кількість чеків повернення за операційний день")]
        public uint totals_cancelled_num { get; set; }

        [JsonProperty("totals_cancelled_amt", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public uint totals_cancelled_amt { get; set; }

        [JsonProperty("sign_verif", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Підпис власника (застаріло)")]
        public bool sign_verif { get; set; }

        [JsonProperty("signature_required", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Підпис власника")]
        public bool signature_required
        {
            get { return sign_verif; }
            set { sign_verif = value; }
        }

        [JsonProperty("txn_num", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Номер транзакції")]
        public uint txn_num { get; set; }

        [JsonProperty("amount", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Сума операції (застаріло)")]
        public uint amount { get; set; }

        [JsonProperty("value", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Сума операції")]
        public uint value
        {
            get { return amount; }
            set { amount = value; }
        }

        [JsonProperty("add_amount", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Сума знижки")]
        public uint add_amount { get; set; }

        [JsonProperty("discountedAmount", Required = Newtonsoft.Json.Required.Always, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Сума знижки на певні діапазони БІН номерів карт")]
        public ulong discountedAmount { get; set; }

        [JsonProperty("txn_type", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Тип транзакції")]
        public byte txn_type { get; set; }


        [JsonProperty("entry_mode", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Метод введення картки")]
        public ushort entry_mode { get; set; }

        [JsonProperty("emv_aid", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string emv_aid { get; set; }

        [JsonProperty("scenario_data", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string scenario_data { get; set; }

        [JsonProperty("terminal_info", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Інформація про термінал")]
        public string terminal_info { get; set; }

        private string _bankAcquirer = string.Empty;
        [JsonProperty("bank_acquirer", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Банк-еквайринг (застаріло)")]
        public string bankAcquirer
        {
            get
            {
                if (string.IsNullOrEmpty(_bankAcquirer))
                    return terminal_id;
                else
                    return _bankAcquirer;
            }
            set
            {
                _bankAcquirer = value;
            }
        }

        [JsonProperty("bank_name", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Банк-еквайринг")]
        public string bank_name
        {
            get
            {
                return bankAcquirer;
            }
            set
            {
                bankAcquirer = value;
            }
        }

        [JsonProperty("acquirer_and_seller", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string acquirer_and_seller
        {
            get
            {
                return bankAcquirer;
            }
            set
            {
                bankAcquirer = value;
            }
        }

        [JsonProperty("provider_type", Required = Newtonsoft.Json.Required.Default, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Description("Тип провайдера")]
        public string provider_type
        {
            get { return $"POSCONTROL"; }
            set {  }
        }

        [JsonProperty("additional_properties", Required = Newtonsoft.Json.Required.Default)]
        [Description("Додаткова інформація від терміналу")]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties { get; set; } = new System.Collections.Generic.Dictionary<string, object>();

        private string MaskCardNumber(string cardNumber)
        {
            if (string.IsNullOrWhiteSpace(cardNumber))
                return "****";

            char[] result = cardNumber.Replace(" ", "").ToCharArray();
            for (int i = 4; i < result.Length - 2; i++)
                result[i] = '*';
            return new string(result);
        }
    }
}
