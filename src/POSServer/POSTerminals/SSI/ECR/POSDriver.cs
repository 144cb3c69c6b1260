/*
 * Loads the terminal's COM driver by ProgID when constructed and holds it, together with the
 * connection settings and the confirm switch, for CommandBlock to use. If loading fails,
 * construction throws a service exception rather than leaving posApi unset.
 */
using AXECR98Lib;
using CommonClasses;
using CommonClasses.Devices.Transport.ConnectProperties.POS;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;
using System;

namespace POSServer.POSTerminals.SSI.ECR
{
    internal class POSDriver
    {
        public AxECRClass98 posApi;
        public POSConnectPropertiesBase connectProperty;
        /// <summary>
        /// False by default, in which case OnTrxComplete never calls PosConfirm.
        /// </summary>
        public bool isConfirmEnabled = false;
        public string logName = string.Empty;
        readonly string lang = "ua";

        public POSDriver()
        {
            CreateObjectWindows();
        }

        /// <summary>
        /// Returns true or throws. A ProgID missing from the registry gives DriverNotInstalled, and
        /// a failed activation gives DriverNotRegistered with instructions for registering the
        /// library with regsvr32.
        /// </summary>
        bool CreateObjectWindows()
        {
            Log.Information("Load protocol driver for Windows ...");

            Type type = Type.GetTypeFromProgID("AxECR98.AxECRClass98");

            if (type == null)
                throw new ServiceCommandsExceptions(TerminalStatuses.DriverNotInstalled.Code(), TerminalStatuses.DriverNotInstalled.Description(lang) + " > \"AxECR98.AxECRClass98\"", TerminalStatuses.DriverNotInstalled.DescriptionAdditional(lang));

            try
            {
                posApi = (AxECRClass98)Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                throw ex.GetServiceCommandException(TerminalStatuses.DriverNotRegistered, $"Виконайте реєстрацію бібліотеки AxECR98.dll в системі.{Environment.NewLine}Запустіть консоль з правами адміністратора та перейдіть в теку {Program.settings.Consts[CommonClasses.Consts.TypeConst.pathApp].ToString()} та виконайте команду{Environment.NewLine}regsvr32 AxECR98.dll");
            }
            return true;
        }
    }
}
