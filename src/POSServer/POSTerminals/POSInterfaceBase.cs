/*
 * Serves as the base for payment terminal drivers: it holds a device lock that ties one process id
 * to the device, plus a catalogue of terminal commands that each fail by default. LockDevice and
 * UnlockDevice take a private lock object and keep isLocked, id_process and connected in step, so
 * locking marks the device connected and unlocking marks it disconnected. Subclasses override the
 * commands their terminal supports; any command left alone logs its name and throws
 * MethodIsNotSupported. The operation id set at lock time survives unlocking and stays readable
 * through idLastOperation.
 */
using CommonClasses;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace POSServer.POSTerminals
{
    abstract class POSInterfaceBase : CommonClasses.Logger.LoggerContext, IPOSInterface
    {
        /// <summary>
        /// Gives the logger context an empty file name.
        /// </summary>
        public override string LogFileName
        {
            get
            {
                return string.Empty;
            }
        }
        public string id { get; set; } = string.Empty;
        /// <summary>
        /// Guards isLocked, id_process and connected in both LockDevice overloads and in
        /// UnlockDevice.
        /// </summary>
        private object lockObject = new object();
        public bool connected { get; set; }
        /// <summary>
        /// Holds the owner of the lock, which is empty while the device is unlocked.
        /// </summary>
        protected string id_process { get; set; } = string.Empty;
        protected string id_operation { get; set; } = string.Empty;
        protected bool isLocked = false;

        /// <summary>
        /// True while some process holds the device lock.
        /// </summary>
        public bool isDeviceLocked 
        { 
            get
            {
                return isLocked;
            }
        }

        public CommonClasses.Result lastOperationResult { get; set; }

        /// <summary>
        /// Returns the id given to the two-argument LockDevice. UnlockDevice does not clear it, so
        /// it keeps its last value after the device is released.
        /// </summary>
        public  string idLastOperation
        {
            get
            {
                return id_operation;
            }
        }

        public POSInterfaceBase()
        {

        }
        /// <summary>
        /// A null or empty id is refused. If the device is already locked, only the same process
        /// gets true, so the owner may lock again: when "A" holds it, LockDevice("A") returns true
        /// and LockDevice("B") returns false, and neither changes any state. Otherwise the caller
        /// becomes the owner and the device is marked connected.
        /// </summary>
        public bool LockDevice(string idProcess)
        {
            bool result = false;
            if (string.IsNullOrEmpty(idProcess))
            {
                return result;
            }

            lock (lockObject)
            {
                if(isLocked)
                {
                    result = id_process.Equals(idProcess);
                    return result;
                }

                isLocked = true;
                id_process = idProcess;
                connected = true;
                result = true;
            }

            return result;
        }
        /// <summary>
        /// The call is refused only when both ids are empty, so a call with just an operation id
        /// can lock with an empty process id. When the device is already locked, only the owner
        /// gets true, and id_operation is left unchanged.
        /// </summary>
        public bool LockDevice(string idProcess, string idOperation)
        {
            bool result = false;
            if (string.IsNullOrEmpty(idProcess) && string.IsNullOrEmpty(idOperation))
            {
                return result;
            }

            lock (lockObject)
            {
                if (isLocked)
                {
                    result = id_process.Equals(idProcess);
                    return result;
                }

                isLocked = true;
                // A null process id is stored as empty, so later id_process.Equals calls have an
                // object to run on.
                id_process = idProcess ?? string.Empty;
                id_operation = idOperation;
                connected = true;
                result = true;
            }

            return result;
        }
        /// <summary>
        /// Releases the lock when the caller owns it or passes a null or empty id; an empty id
        /// releases it whoever the owner is. The result says whether the device is unlocked
        /// afterwards, so it is true when nothing was locked and false while another process holds
        /// it. With "A" as owner, UnlockDevice("B") returns false and UnlockDevice("") returns
        /// true.
        /// </summary>
        public bool UnlockDevice(string idProcess)
        {
            lock (lockObject)
            {
                if (isLocked)
                {
                    if (id_process.Equals(idProcess) || string.IsNullOrEmpty(idProcess))
                    {
                        isLocked = false;
                        id_process = string.Empty;
                        connected = false;
                    }
                }
                return !isLocked;
            }
        }
        /// <summary>
        /// Like every default command below, it logs the method name found by reflection and throws
        /// MethodIsNotSupported with that name in the message. Because reflection runs inside this
        /// base method, an override that calls base still reports the same name.
        /// </summary>
        public virtual Result DriverProtocolInformation()
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Result IsDriverInstalled()
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Result DriverProtocolInstall()
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Result Ping()
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO GetInfo()
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Result GetTerminalInfo()
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Dictionary<int, string> GetAcquirers()
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual Merchants GetMerchants()
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        /// <summary>
        /// transactionType defaults to Purchase. The base version throws before either argument is
        /// used.
        /// </summary>
        public virtual BaseResponseDTO TransactionStatus(uint idTransaction, TransactionType transactionType = TransactionType.Purchase)
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO Refund(PerformVoidDTO value)
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO Void(PerformVoidDTO value)
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        /// <summary>
        /// merchant_id defaults to empty. The base version throws whatever the value, as do the
        /// other batch and settlement commands below.
        /// </summary>
        public virtual BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO Settlement(string merchant_id = "")
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        public virtual BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
        /// <summary>
        /// Also unsupported by default, so a driver without an override cannot interrupt a running
        /// command through this method.
        /// </summary>
        public virtual Result BreakCurrentCommand()
        {
            string method = System.Reflection.MethodBase.GetCurrentMethod()?.Name;
            Log.Information($"Start run command \"{method}\"");
            throw ExceptionExtension.GetServiceCommandException(TerminalStatuses.MethodIsNotSupported, $"Command \"{method}\" not support.");
        }
    }
}
