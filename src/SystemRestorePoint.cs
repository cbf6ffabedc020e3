using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.AppBuster.WinApp.Configuration;
using MelsaRa.AppBuster.WinApp.Properties;
using System;
using System.Management;
using System.Windows;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.WinApp
{
    /// <summary>
    /// Asks for and creates a restore point before apps are removed. Answers are remembered per
    /// process in static flags.
    /// </summary>
    internal static class SystemRestorePoint
    {
        #region Enums / Structs

        //http://msdn.microsoft.com/en-us/library/windows/desktop/aa378813(v=vs.85).aspx
        internal enum RestoreType
        {
            ApplicationInstall = 0,
            ApplicationUninstall = 1,
            ModifySettings = 12,
            CancelledOperation = 13,

            Restore = 6,
            Checkpoint = 7,
            DeviceDriverInstall = 10,
            FirstRun = 11,
            BackupRecovery = 14,
            Manual = 16,
        };

        #endregion

        #region Private Member

        private static bool AlreadyAskedDuringThisSession = false;
        private static bool AlreadyDoneDuringQuietSession = false;

        /// <summary>
        /// EventType values. Creation sends a begin call and then an end call with the same
        /// parameters.
        /// </summary>
        internal const short BeginSystemChange = 100;
        internal const short EndSystemChange = 101;

        internal const short BeginNestedSystemChange = 102;
        internal const short EndNestedSystemChange = 103;


        /// <summary>
        /// WMI class, method and parameter names in root\default. They must match the method's
        /// in-parameters exactly.
        /// </summary>
        public const string SYSTEM_RESTORE = "SystemRestore";
        public const string CREATE_SYSTEM_RESTORE_POINT = "CreateRestorePoint";

        public const string SYSTEM_RESTORE_POINT_DESCRIPTION = "Description";
        public const string SYSTEM_RESTORE_POINT_TYPE = "RestorePointType";
        public const string SYSTEM_RESTORE_EVENTTYPE = "EventType";

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true when removal may go on and false when the user cancels. Automatic requests
        /// are asked once per session. Quiet mode never prompts and creates the point at most once.
        /// </summary>
        public static bool AskUserToCreateSystemRestorePoint(bool InvokedByUser)
        {
            if (AlreadyAskedDuringThisSession && !InvokedByUser)
                return true;  // nur einmal fragen beim ersten Anliegen - Beim zweiten mal wieder fragen, wenn der Benutzer manuell den Punkt anstoÃŸt

            if (AlreadyDoneDuringQuietSession)
                return true; //already created, no need to create twice, when user calls e.g. DoHousekeeping (Wait for Exit) after all uninstallation in quiet mode

            // NoSRP skips both the prompt and the creation.
            if (App.StartParameters.NoSRP)
            {
                return true;
            }

            // System Restore counts as disabled when the setting is missing or unreadable. Quiet
            // mode skips this branch.
            if (!GetSystemRestoreEnabled() && !App.StartParameters.Quiet)
            {
                //Path: HKLM 
                //Software\Microsoft\Windows NT\CurrentVersion\SystemRestore\RPSessionInterval = REG_DWORD = 0 = Off; 0x1 = On
                string Message = Resources.SystemRestorePoint_Msg_Create_Disabled;
                // The change note is added only to the automatic prompt; a user-invoked request
                // gets a plain OK box.
                if (!InvokedByUser)
                    Message += "\n\n" + Resources.SystemRestorePoint_Msg_Create_Disabled_ChangeNote;

                // Cancel leaves the session flag unset, so the next automatic request asks again.
                if (MessageBoxEx.Show(Message, Resources.ApplicationName, InvokedByUser ? MessageBoxButton.OK : MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                {
                    AlreadyAskedDuringThisSession = true;
                    return true;
                }               
            }
            else
            {
                // In quiet mode creation is attempted even when System Restore looks disabled.
                if (App.StartParameters.Quiet)
                {
                    CreateSystemRestorePoint();
                    AlreadyDoneDuringQuietSession = true;
                    return true;
                }          

                // Yes creates a point and No proceeds without one. Both stop further automatic
                // prompts. Cancel returns false.
                MessageBoxResult result = MessageBoxEx.Show(Resources.SystemRestorePoint_Msg_Create, Resources.ApplicationName, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    bool result2 = false;
                    // The progress dialog is shown modelessly while creation blocks the UI thread.
                    using (new MelsaRa.Shared.Lib.UI.Support.WaitCursor())
                    {
                        var w = new MelsaRa.Shared.Lib.UI.Dialogs.SRPCreationProgressDialog();
                        w.Show();
                        result2 = CreateSystemRestorePoint();
                        w.Close();
                    }

                    if (!result2)
                    {
                        // A failed user-invoked request is only reported, and the caller still
                        // gets true.
                        if (InvokedByUser)
                        {
                            MessageBoxEx.Show(Resources.SystemRestorePoint_Msg_ErrorWhileCreating, 
                                Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            string Message = Resources.SystemRestorePoint_Msg_ErrorWhileCreating + 
                                "\n\n" + Resources.SystemRestorePoint_Msg_ContinueWithout;
                            
                            // For an automatic request, the user decides whether removal continues
                            // without a restore point.
                            if (MessageBoxEx.Show(Message, Resources.ApplicationName, 
                                MessageBoxButton.YesNo, MessageBoxImage.Error) != MessageBoxResult.Yes)
                                return false;
                        }
                    }
                    AlreadyAskedDuringThisSession = true;
                    return true;
                }
                else if (result == MessageBoxResult.No)
                {
                    AlreadyAskedDuringThisSession = true;
                    return true;
                }
            }
            
            return false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Creates the system restore point. In admin mode (or when no elevation channel is available) the work
        /// runs directly in this process, otherwise it is delegated to the elevation channel.
        /// </summary>
        private static bool CreateSystemRestorePoint()
        {
            // Non-admin processes delegate to the elevation channel. When the channel is null,
            // creation is tried in this process.
            if (!UserRole.IsAdministrator && App.ElevationService != null)
            {
                return CreateSystemRestorePointViaBroker(App.ElevationService);
            }

            return CreateSystemRestorePointInProcess();
        }

        /// <summary>
        /// Delegates the restore point creation to the elevated process.
        /// </summary>
        private static bool CreateSystemRestorePointViaBroker(IElevationService elevationService)
        {
            try
            {
                var command = new CreateSystemRestorePointCommand
                {
                    Description = Resources.SystemRestorePoint_Description,
                };

                // Blocks the calling thread until the elevated side answers.
                var response = elevationService.ExecuteAsync(command).GetAwaiter().GetResult();
                return response.Success;
            }
            catch (ElevationDeclinedException)
            {
                // user declined the UAC prompt
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the system restore point directly in the present process (elevated path).
        /// </summary>
        private static bool CreateSystemRestorePointInProcess()
        {
            //Timer for creation of restorepoints, so multiple requests do not create an additional srp - so set 0 while the app is running, then restore to previous value
            var oldValueSystemRestorePointCreationFrequency = GetSystemRestorePointCreationFrequency();

            // Set only when the write to 0 succeeded, so the finally block restores only a value
            // this method changed.
            var restoreFrequencyChanged = false;
            try
            {
                // 0 removes the minimum interval between restore points so this request is not
                // skipped. The prior value, or its absence, is put back in finally.
                restoreFrequencyChanged = SetSystemRestorePointCreationFrequency(0);

                //Create system restore point   
                var oManagementScope = new ManagementScope(@"root\default");
                var oObjectGetOptions = new ObjectGetOptions();
                var oManagementPath = new ManagementPath(SYSTEM_RESTORE);
                var oManagementClass = new ManagementClass(oManagementScope, oManagementPath, oObjectGetOptions);

                var oInParams = oManagementClass.GetMethodParameters(CREATE_SYSTEM_RESTORE_POINT);
                oInParams[SYSTEM_RESTORE_POINT_DESCRIPTION] = Resources.SystemRestorePoint_Description;
                oInParams[SYSTEM_RESTORE_POINT_TYPE] = RestoreType.ApplicationUninstall;
                oInParams[SYSTEM_RESTORE_EVENTTYPE] = BeginSystemChange;

                var resultBegin = GetReturnValue(oManagementClass.InvokeMethod(CREATE_SYSTEM_RESTORE_POINT, oInParams, null));

                // The same in-parameter object is reused, so the end call carries the same
                // description and type as the begin call.
                oInParams[SYSTEM_RESTORE_EVENTTYPE] = EndSystemChange;

                var resultEnd = GetReturnValue(oManagementClass.InvokeMethod(CREATE_SYSTEM_RESTORE_POINT, oInParams, null));

                // 0u = ERROR_SUCCESS (CreateRestorePoint); anything else (incl. an unreadable ReturnValue) counts as a failed SRP creation
                if (resultBegin != 0u || resultEnd != 0u)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Creating the system restore point failed: CreateRestorePoint returned {0} (begin) / {1} (end).", resultBegin, resultEnd);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Creating the system restore point failed: {0}", ex.Message);
                return false;
            }
            finally
            {
                // A failed restore is only logged, so the creation result still stands.
                if (restoreFrequencyChanged && !SetSystemRestorePointCreationFrequency(oldValueSystemRestorePointCreationFrequency))
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Could not restore SystemRestorePointCreationFrequency to {0}.", oldValueSystemRestorePointCreationFrequency?.ToString() ?? "(not set)");
                }
            }
        }

        /// <summary>
        /// Reads the ReturnValue of a CreateRestorePoint result object.<br/>
        /// The property may be missing or unreadable - this is reported as <see cref="uint.MaxValue"/> (never a success code), so a missing value can not masquerade as a successful creation.
        /// </summary>
        private static uint GetReturnValue(ManagementBaseObject output)
        {
            try
            {
                var value = output?["ReturnValue"];
                return value == null ? uint.MaxValue : Convert.ToUInt32(value);
            }
            catch
            {
                return uint.MaxValue;
            }
        }

        public static bool GetSystemRestoreEnabled()
        {

            //Path: HKLM 
            //Software\Microsoft\Windows NT\CurrentVersion\SystemRestore\RPSessionInterval = REG_DWORD = 0 = Off; 0x1 = On
            try
            {
                object readValue = RegistryWrapper.Read(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "RPSessionInterval");
                if (readValue != null)
                {
                    // Only exactly 1 counts as enabled. Any other number, a missing value or a
                    // read error means disabled.
                    return Convert.ToUInt32(readValue) == 1;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads the SystemRestorePointCreationFrequency value (null if it does not exist).
        /// </summary>
        public static uint? GetSystemRestorePointCreationFrequency()
        {
            //Path: HKLM 
            //Software\Microsoft\Windows NT\CurrentVersion\SystemRestore\SystemRestorePointCreationFrequency = DWORD = Seconds between two restore points
            try
            {
                object readValue = RegistryWrapper.Read(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "SystemRestorePointCreationFrequency");
                if (readValue != null)
                {
                    // An absent or unconvertible value gives null. Writing null back through
                    // SetSystemRestorePointCreationFrequency deletes the value.
                    return Convert.ToUInt32(readValue);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes the SystemRestorePointCreationFrequency value - null deletes the value ("not set").
        /// </summary>
        public static bool SetSystemRestorePointCreationFrequency(uint? value)
        {
            try
            {
                var result = true;

                if (value == null)
                    result &= RegistryWrapper.DeleteKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "SystemRestorePointCreationFrequency");
                else
                    result &= RegistryWrapper.Write(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore", "SystemRestorePointCreationFrequency", value.Value, RegistryValueKind.DWord);

                return result;
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
