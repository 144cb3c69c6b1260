/*
 * Extension methods that turn a raw string into a ValidationRequestData, holding either an enum
 * value parsed from the string or an object deserialized from JSON. Each failure path sets success
 * to false and fills code, error and description instead of a usable result. Callers should read
 * result only when success is true.
 */
using System;
using Newtonsoft.Json;
using POSServer;


namespace CommonClasses.ClassesExtension
{
    internal static class ValidationStringExtensions
    {
        internal static ValidationRequestData VerificationEnum<TEnum>(this string value,string lang = null) where TEnum : struct, Enum
        {
            // A null or empty string fails before any parsing, and result is still set to
            // default(TEnum), as in the other failure path.
            if (string.IsNullOrEmpty(value))
                return new ValidationRequestData()
                {
                    success = false,
                    code = POSServer.Interface.TerminalStatuses.ArgumentError.Code(),
                    error = POSServer.Interface.TerminalStatuses.ArgumentError.Description(lang) + " > String is null or empty",
                    description = POSServer.Interface.TerminalStatuses.ArgumentError.DescriptionAdditional(lang),
                    result = default(TEnum)
                };
 
            ValidationRequestData data = new ValidationRequestData()
            {
                success = true,  
            };
            TEnum e = default(TEnum);

            // Enum.TryParse is case-sensitive here and also accepts numeric text, so "1" parses to
            // the value 1 even if no member has that value.
            if (Enum.TryParse<TEnum>(value, out e))
            {
                data.result = e;
            }
            else
            {
                // The success object is replaced as a whole, and the message quotes both the input
                // string and the enum type name.
                data = new ValidationRequestData()
                {
                    success = false,
                    code = POSServer.Interface.TerminalStatuses.ArgumentError.Code(),
                    error = POSServer.Interface.TerminalStatuses.ArgumentError.Description(lang) + $" > Cannot convert '{value}' to enum '{typeof(TEnum).Name}'",
                    description = POSServer.Interface.TerminalStatuses.ArgumentError.DescriptionAdditional(lang),
                    result = default(TEnum)
                };
            }

            return data;
        }

        internal static ValidationRequestData VerificationJSONData<T>(this string dataJSON, string lang = null)
        {
            ValidationRequestData result = new ValidationRequestData()
            {
                success = false
            };

            try
            {
                if (string.IsNullOrEmpty(dataJSON))
                {
                    result.code = POSServer.Interface.TerminalStatuses.ArgumentError.Code();
                    result.error = POSServer.Interface.TerminalStatuses.ArgumentError.Description(lang) + " > String is null or empty";
                    result.description = POSServer.Interface.TerminalStatuses.ArgumentError.DescriptionAdditional(lang);
                }
                else
                {
                    // success is set only after deserialization returns, so malformed JSON or a
                    // type mismatch goes to the catch. A JSON literal null still counts as success
                    // with a null result.
                    result.result = JsonConvert.DeserializeObject<T>(dataJSON);
                    result.success = true;
                }

            }
            catch (Exception e)
            {
                // On an exception the code and texts come from AdditionalData, not from
                // ArgumentError, and lang is not passed to it.
                var addData = e.AdditionalData();

                result.code = addData.ErrorCode;
                result.error = addData.ErrorMessage;
                result.description = addData.ErrorDescription;
            }
            return result;
        }

    }
}
