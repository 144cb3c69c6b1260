/*
 * Lists known payment systems as an enum whose EnumMember values hold display names, and maps free
 * text to the first enum member name it contains.
 */
using System;
using System.Runtime.Serialization;

namespace CommonClasses
{
    class PaymentSystems
    {

        /// <summary>
        /// The EnumMember values apply when a serializer honouring that attribute writes the enum;
        /// GetPaymentSystemName ignores them and matches on member identifiers only.
        /// </summary>
        public enum PaymentSystem
        {
            [EnumMember(Value = "None")]
            None,
            [EnumMember(Value = "Система електронних платежів (СЕП)")]
            SEP,
            [EnumMember(Value = "Visa")]
            Visa,
            [EnumMember(Value = "MasterCard")]
            MasterCard,
            [EnumMember(Value = "NovaPay")]
            NovaPay,
            [EnumMember(Value = "American Express")]
            AmericanExpress,
            [EnumMember(Value = "INTELEXPRESS")]
            INTELEXPRESS,
            [EnumMember(Value = "ТОВ \"ПОРТМОНЕ\"")]
            Portmone,
            [EnumMember(Value = "ТОВ \"УНІВЕРСАЛЬНИЙ ДАТА ЦЕНТР\"")]
            iPay,
            [EnumMember(Value = "ТОВ \"ТАС ЛІНК\"")]
            TASLINK,
            [EnumMember(Value = "ТОВ \"ЕЙАЙ ФІНТЕК\"")]
            EI_FINTEC,
            [EnumMember(Value = "ТОВ \"ІЗІТРАНСФЕР\"")]
            IZITRANSFER,
            [EnumMember(Value = "КОМПАНІЯ ПРОФІКС")]
            PROFIX,
            [EnumMember(Value = "ТОВ \"ФІБО ПЛЮС\"")]
            FIBO_PLUS
        }

        public static string GetPaymentSystemName(string paymentSystemName)
        {
            // Null or empty input returns an empty string rather than null.
            if (string.IsNullOrEmpty(paymentSystemName))
            {
                return string.Empty;
            }

            string name = paymentSystemName;

            // Members are tried in declaration order and the first identifier found anywhere in
            // the text wins, case-insensitively: "Visa Classic" gives "Visa", "paid via IPAY"
            // gives "iPay", and "Nonexistent card" gives "None" because None is checked first.
            // Text that matches nothing is returned unchanged.
            foreach (PaymentSystem payment in Enum.GetValues(typeof(PaymentSystem)))
            {
                string memberName = payment.ToString();

                try
                {
                    if (name.IndexOf(memberName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        name = memberName;
                        break;
                    }
                }
                catch (ArgumentNullException) { }
                catch (Exception) { }

            }

            return name;
        }
    }
}
