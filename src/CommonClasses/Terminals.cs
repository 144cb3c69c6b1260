/*
 * Builds the lookup tables a POS terminal setup needs: which terminal models each bank
 * (DeviceType) offers, which communication protocol each model speaks, and the default connection
 * settings of each protocol. Labels and payment-mode membership come from attributes on enum
 * members, read by reflection in GetDescription and IsPaymentMode. Data can flow from a bank to
 * GetBankDevices for its models, then from a model to GetProtocolType(DeviceType, DeviceModel),
 * which builds each POSProtocolSchema through GetProtocolInformation so that the bank can adjust
 * the default TCP port. Nothing is cached or shared: every call builds new lists and schema
 * objects.
 */
using CommonClasses.SwaggerSchemas.Drivers.Protocol;
using CommonClasses.SwaggerSchemas.Devices.POS;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CommonClasses
{
    public static class Terminals
    {
        /// <summary>
        /// Pairs a model with its display label so that a list of these can feed a selection
        /// control directly.
        /// </summary>
        public class Device
        {
            public DeviceModel Value { get; set; }
            public string Description { get; set; }
        }
        /// <summary>
        /// The payment modes are read from a PaymentModeAttribute on the enum member's field, so a
        /// member without that attribute never matches any mode.
        /// </summary>
        static bool IsPaymentMode<T>(T value, PaymentMode paymentMode) where T : Enum
        {
            // GetField looks the member up by its name, so value has to be a single named member;
            // a numeric value with no name gives a null field.
            PaymentModeAttribute attribute = (PaymentModeAttribute)Attribute.GetCustomAttribute(value.GetType().GetField(value.ToString()), typeof(PaymentModeAttribute));
            return (attribute == null) ? false : attribute.PaymentModes.Contains(paymentMode);
        }
        /// <summary>
        /// Returns the text of the member's DescriptionAttribute, falling back to the member name
        /// when there is none, e.g. a member without the attribute returns its own identifier.
        /// </summary>
        public static string GetDescription<T>(T value)
        {
            // The lookup goes through the field whose name is value.ToString(), so value must be a
            // named enum member; otherwise GetField returns null before the attributes are read.
            var description = value.GetType()
                                    .GetField(value.ToString())
                                    .GetCustomAttributes(typeof(DescriptionAttribute), false)
                                    .SingleOrDefault() as DescriptionAttribute;
            // Falling back to ToString keeps every entry labelled even when an enum member has no
            // description.
            return description != null ? description.Description : value.ToString();
        }

        /// <summary>
        /// Returns the terminal models offered for one bank as value and label pairs, in the order
        /// they are added below.
        /// </summary>
        public static List<Device> GetBankDevices(DeviceType deviceType)
        {
            List<Device> deviceModelList = new List<Device>();

            // Banks that have no case here fall through and get an empty list rather than an
            // error.
            switch(deviceType)
            {
                case DeviceType.oschadbank:
                    deviceModelList.Add(new Device() { Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All) });
                    deviceModelList.Add(new Device() { Value = DeviceModel.Verifone_All, Description = GetDescription(DeviceModel.Verifone_All) });
                    break;
                // privatbank is the only bank that lists individual PAX and Verifone models; these
                // are the models that GetProtocolType maps to PrivatJSON.
                case DeviceType.privatbank:
                    deviceModelList.Add(new Device() { Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All) });
                    deviceModelList.Add(new Device() { Value = DeviceModel.PAX_A930, Description = GetDescription(DeviceModel.PAX_A930) });
                    deviceModelList.Add(new Device() { Value = DeviceModel.PAX_S800, Description = GetDescription(DeviceModel.PAX_S800) });
                    deviceModelList.Add(new Device() { Value = DeviceModel.Verifone_V520, Description = GetDescription(DeviceModel.Verifone_V520) });
                    deviceModelList.Add(new Device() { Value = DeviceModel.Verifone_V675, Description = GetDescription(DeviceModel.Verifone_V675) });
                    break;
                case DeviceType.pivdennyybank:
                    deviceModelList.Add(new Device() { Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All) });
                    break;
                case DeviceType.ukrgasbank:
                    deviceModelList.Add(new Device() { Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All) });
                    break;
                case DeviceType.ukrsibbank:
                    deviceModelList.Add(new Device() { Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All) });
                    break;
                case DeviceType.vostokbank:
                    deviceModelList.Add(new Device() { Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All) });
                    break;
                case DeviceType.avalbank:
                    deviceModelList.Add(new Device() { Value = DeviceModel.Verifone_All, Description = GetDescription(DeviceModel.Verifone_All) });
                    deviceModelList.Add(new Device() { Value = DeviceModel.Castles_Saturn_1000, Description = GetDescription(DeviceModel.Castles_Saturn_1000) });
                    deviceModelList.Add(new Device() { Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All) });
                    break;
                case DeviceType.pumb:
                    deviceModelList.Add(new Device() { Value = DeviceModel.Verifone_All, Description = GetDescription(DeviceModel.Verifone_All) });
                    deviceModelList.Add(new Device() { Value = DeviceModel.Castles_Saturn_1000, Description = GetDescription(DeviceModel.Castles_Saturn_1000) });
                    break;
                case DeviceType.sensbank:
                    deviceModelList.Add(new Device() { Value = DeviceModel.Verifone_All, Description = GetDescription(DeviceModel.Verifone_All) });
                    deviceModelList.Add(new Device() { Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All) });
                    break;
                // With no bank selected, the list offers every model rather than a bank-specific
                // subset.
                case DeviceType.none:
                    // Enum.GetValues yields the members in ascending numeric order, so that is the
                    // order of the resulting list.
                    foreach (DeviceModel deviceModel in Enum.GetValues(typeof(DeviceModel)))
                        switch(deviceModel)
                        {
                            // The none placeholder and QR are left out, so only physical terminal
                            // models are listed.
                            case DeviceModel.none:
                            case DeviceModel.QR:
                                break;
                            default:
                                deviceModelList.Add(new Device() { Value = deviceModel, Description = GetDescription(deviceModel) });
                                break;
                        }
                    break;
            }

            return deviceModelList;
        }

        /// <summary>
        /// Returns each bank whose PaymentModeAttribute includes the given mode; a bank without the
        /// attribute is never returned.
        /// </summary>
        public static DeviceType[] GetDeviceTypes(PaymentMode paymentMode)
        {
            return Enum.GetValues(typeof(DeviceType)).Cast<DeviceType>().Where((DeviceType e) => IsPaymentMode(e, paymentMode)).ToArray();
        }

        /// <summary>
        /// Same filter as GetDeviceTypes, applied to terminal models.
        /// </summary>
        public static DeviceModel[] GetDeviceModels(PaymentMode paymentMode)
        {
            return Enum.GetValues(typeof(DeviceModel)).Cast<DeviceModel>().Where((DeviceModel e) => IsPaymentMode(e, paymentMode)).ToArray();
        }

        public static DeviceModel[] GetDeviceModels(DeviceType deviceType, PaymentMode paymentMode)
        {
            return Enum.GetValues(typeof(DeviceModel)).Cast<DeviceModel>().Where((DeviceModel e) => IsPaymentMode(e, paymentMode)).ToArray();
        }

        /// <summary>
        /// Maps a model to the single protocol it uses; a model with no case here, such as none,
        /// gets ProtocolType.none.
        /// </summary>
        public static ProtocolType GetProtocolType(DeviceModel deviceModel)
        {
            ProtocolType protocolType = ProtocolType.none;

            switch (deviceModel)
            {
                // Castles_Saturn_1000 and Verifone_All both map to VerifonePrintec, while the
                // named Verifone models map to PrivatJSON instead.
                case DeviceModel.Castles_Saturn_1000:
                    protocolType = ProtocolType.VerifonePrintec;
                    break;
                case DeviceModel.Ingenico_All:
                    protocolType = ProtocolType.IngenicoBPOS;
                    break;
                case DeviceModel.PAX_A930:
                case DeviceModel.PAX_S800:
                case DeviceModel.Verifone_V520:
                case DeviceModel.Verifone_V675:
                    protocolType = ProtocolType.PrivatJSON;
                    break;
                case DeviceModel.QR:
                    protocolType = ProtocolType.QRPay;
                    break;
                case DeviceModel.Verifone_All:
                    protocolType = ProtocolType.VerifonePrintec;
                    break;
                case DeviceModel.Tactilion_P2000L:
                    protocolType = ProtocolType.Asap_PEC;
                    break;
            }

            return protocolType;
        }
        /// <summary>
        /// Extension method that builds a new POSProtocolSchema describing default serial and TCP
        /// settings, connection support and, for some protocols, the driver to load; bank only
        /// changes the default TCP port of the BPOS protocols.
        /// </summary>
        public static POSProtocolSchema GetProtocolInformation(this ProtocolType protocolType, DeviceType bank)
        {
            switch(protocolType)
            {
                case ProtocolType.IngenicoBPOS:
                case ProtocolType.BPOS1_NO_CONFIRM:
                    // The BPOS default port depends on the bank: ukrsibbank gives 2001, privatbank
                    // gives 2000, and any other bank, none included, gives 3000.
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = bank == DeviceType.ukrsibbank ? 2001u : (bank == DeviceType.privatbank ? 2000u : 3000u),
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true,
                        DriverProtocol = new DriverProtocolSchema
                        {
                            DriverFilename = "ECRcommX.dll",
                            DriverRegister = "regsvr32",
                            DriverInstance = "ECRCommX.BPOS1Lib"
                        }
                    };
                // PrivatJSON sets no DriverProtocol, unlike the BPOS, SSIECR, VerifonePrintec and
                // Asap_PEC cases.
                case ProtocolType.PrivatJSON:
                    return new POSProtocolSchema 
                    { 
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = 2000,
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true
                    };
                // SSIJson is the only protocol here that reports no COM connection support, so it
                // can only be reached over TCP.
                case ProtocolType.SSIJson:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = 3000,
                        SupportCOMConnection = false,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true
                    };
                // SSIECR does not set SupportMultiMerchants, so that flag keeps whatever default
                // POSProtocolSchema gives it.
                case ProtocolType.SSIECR:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = 2000,
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        DriverProtocol = new DriverProtocolSchema
                        {
                            DriverFilename = "AxECR98.dll",
                            DriverRegister = "regsvr32",
                            DriverInstance = "AxECR98.AxECRClass98",
                        }
                    };
                // VerifonePrintec names only the driver file, with no registration command or
                // instance name, unlike the BPOS and SSIECR drivers.
                case ProtocolType.VerifonePrintec:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = 5001,
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true,
                        DriverProtocol = new DriverProtocolSchema
                        {
                            DriverFilename = "posnet.dll",
                        }
                    };
                // Both KKM protocols use TCP port 0 as their default and do not set
                // SupportMultiMerchants.
                case ProtocolType.KKM_2_0:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = 0,
                        SupportCOMConnection = true,
                        SupportTCPConnection = true
                    };
                case ProtocolType.KKM_3_0:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = 0,
                        SupportCOMConnection = true,
                        SupportTCPConnection = true
                    };
                // Asap_PEC is the protocol used by Tactilion_P2000L and has the highest default
                // port here, 57771.
                case ProtocolType.Asap_PEC:
                    return new POSProtocolSchema
                    {
                        Protocol = protocolType,
                        Description = GetDescription(protocolType),
                        DefaultBaudrate = 115200,
                        DefaultTCPPort = 57771,
                        SupportCOMConnection = true,
                        SupportTCPConnection = true,
                        SupportMultiMerchants = true,
                        DriverProtocol = new DriverProtocolSchema
                        {
                            DriverFilename = "asapecr.dll",
                        }
                    };                
            }
            // Any protocol without a case, such as QRPay or none, yields null, so callers have to
            // check the result before using it.
            return null;
        }

        /// <summary>
        /// Lists every protocol a model can use, each as a full schema built with the bank's port
        /// rules, for example Ingenico_All with privatbank gives IngenicoBPOS on port 2000,
        /// PrivatJSON on 2000 and BPOS1_NO_CONFIRM on 2000.
        /// </summary>
        public static List<POSProtocolSchema> GetProtocolType(DeviceType deviceType, DeviceModel deviceModel)
        {
            List<POSProtocolSchema> protocolTypes = new List<POSProtocolSchema>();

            // Every protocol added below has a case in GetProtocolInformation, so no entry in the
            // list is null; models without a case here, such as none, give an empty list.
            switch (deviceModel)
            {
                case DeviceModel.Castles_Saturn_1000:
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.VerifonePrintec, deviceType));
                    break;
                // IngenicoBPOS always comes first, so for any bank other than privatbank the list
                // holds just that one entry.
                case DeviceModel.Ingenico_All:
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.IngenicoBPOS, deviceType));
                    // Only privatbank adds the JSON protocol and the no-confirm BPOS variant for
                    // Ingenico terminals.
                    if (deviceType == DeviceType.privatbank)
                    {
                        protocolTypes.Add(GetProtocolInformation(ProtocolType.PrivatJSON, deviceType));
                        protocolTypes.Add(GetProtocolInformation(ProtocolType.BPOS1_NO_CONFIRM, deviceType));
                    }
                    break;
                case DeviceModel.PAX_A930:
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.PrivatJSON, deviceType));
                    break;
                case DeviceModel.PAX_S800:
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.PrivatJSON, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.KKM_2_0, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.KKM_3_0, deviceType));
                    break;
                // Verifone_V520 and Verifone_All get the same six protocols in the same order,
                // while Verifone_V675 has neither VerifonePrintec nor SSIECR.
                case DeviceModel.Verifone_V520:
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.PrivatJSON, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.VerifonePrintec, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.SSIJson, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.SSIECR, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.KKM_2_0, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.KKM_3_0, deviceType));
                    break;
                case DeviceModel.Verifone_V675:
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.PrivatJSON, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.SSIJson, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.KKM_2_0, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.KKM_3_0, deviceType));
                    break;
                case DeviceModel.QR:
                    // QRPay has no protocol information yet, so no null entry is added for it.
                    if (GetProtocolInformation(ProtocolType.QRPay, deviceType) is POSProtocolSchema qrPay)
                        protocolTypes.Add(qrPay);
                    break;
                case DeviceModel.Verifone_All:
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.PrivatJSON, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.VerifonePrintec, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.SSIJson, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.SSIECR, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.KKM_2_0, deviceType));
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.KKM_3_0, deviceType));
                    break;
                // Tactilion_P2000L is the only model that uses Asap_PEC.
                case DeviceModel.Tactilion_P2000L:
                    protocolTypes.Add(GetProtocolInformation(ProtocolType.Asap_PEC, deviceType));
                    break;
            }

            // The order of the list is the order of the Add calls in the matching case, with
            // PrivatJSON first for each PAX and Verifone model.
            return protocolTypes;
        }
    }
}
