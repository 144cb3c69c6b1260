/*
 * Checks and installs payment-terminal drivers for protocol schemas that ask for one. The
 * single-schema check calls the driver class that matches the protocol and sets
 * DriverProtocol.DriverInstalled when that call succeeds. The list overload applies the check to
 * each element in place. DriverProtocolInstall returns the driver call's Result instead of setting
 * a flag. Only IngenicoBPOS, BPOS1_NO_CONFIRM and SSIECR reach a driver, and other protocols pass
 * through unchanged.
 */
using System.Collections.Generic;
using CommonClasses;
using CommonClasses.SwaggerSchemas.Devices.POS;
using POSServer.POSTerminals.SSI.ECR;
using System;

namespace POSServer.POSTerminals.POSProtocolAdditional
{
    internal static class POSProtocolSchemaExtensions
    {
        public static POSProtocolSchema VerifyDriverProtocolInstalled(this POSProtocolSchema protocolSchema)
        {
            // With a null schema or DriverUsed false, nothing is called and the schema is returned
            // with its flag untouched.
            if (protocolSchema == null || !protocolSchema.DriverProtocol.DriverUsed)
                return protocolSchema;

            switch (protocolSchema.Protocol)
            {
                case ProtocolType.IngenicoBPOS:
                case ProtocolType.BPOS1_NO_CONFIRM:
                    // The flag is only ever set to true here and never cleared, so a failed call
                    // leaves whatever value the schema already held.
                    if (new IngenicoBPOS().IsDriverInstalled().Success)
                        protocolSchema.DriverProtocol.DriverInstalled = true;
                    break;
                case ProtocolType.SSIECR:
                    if (new ECR98().DriverProtocolInstall().Success)
                        protocolSchema.DriverProtocol.DriverInstalled = true;
                    break;
            }
            return protocolSchema;
        }

        public static List<POSProtocolSchema> VerifyDriverProtocolInstalled(this List<POSProtocolSchema> protocols)
        {
            foreach (POSProtocolSchema protocol in protocols)
            {
                // An exception from one schema is swallowed, so the rest of the list is still
                // checked, and that schema keeps its previous DriverInstalled value.
                try
                {
                    _ = protocol.VerifyDriverProtocolInstalled();
                }
                catch (Exception)
                {

                }
            }

            // Returns the same list instance, whose elements have been updated in place.
            return protocols;
        }

        public static Result DriverProtocolInstall(POSProtocolSchema protocolSchema)
        {
            // If there is nothing to install, the result is Ok and carries the schema itself.
            if (protocolSchema == null || !protocolSchema.DriverProtocol.DriverUsed)
                return Result.Ok(protocolSchema);

            switch (protocolSchema.Protocol)
            {
                case ProtocolType.IngenicoBPOS:
                case ProtocolType.BPOS1_NO_CONFIRM:
                    return new IngenicoBPOS().DriverProtocolInstall();
                case ProtocolType.SSIECR:
                    return new ECR98().DriverProtocolInstall();
            }

            // Protocols without a driver branch also report Ok with the schema.
            return Result.Ok(protocolSchema);
        }
    }
}
