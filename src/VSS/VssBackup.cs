using System;
using System.Management;

namespace SSDMigrationTool.VSS
{
    /// <summary>
    /// A shadow copy of one volume, made through WMI's Win32_ShadowCopy and deleted on Dispose.
    /// </summary>
    public class VssBackup : IDisposable
    {
        #region Types
        public class Snapshot
        {
            /// <summary>
            /// The shadow copy's device object, \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN.
            /// </summary>
            public string Root;
        }
        #endregion

        #region Field
        internal Snapshot _snap;
        private ManagementObject shadowCopy;
        #endregion

        #region Methods
        /// <summary>
        /// Takes a shadow copy of volume, for example "C:\".
        /// </summary>
        public void Setup(string volume)
        {
            using (var shadowClass = new ManagementClass("root\\cimv2", "Win32_ShadowCopy", null))
            using (ManagementBaseObject input = shadowClass.GetMethodParameters("Create"))
            {
                input["Volume"] = volume;
                input["Context"] = "ClientAccessible";
                using (ManagementBaseObject output = shadowClass.InvokeMethod("Create", input, null))
                {
                    uint result = (uint)output["ReturnValue"];
                    if (result != 0)
                        throw new ApplicationException(string.Format("Shadow copy of {0} failed ({1}).", volume, result));
                    shadowCopy = new ManagementObject("root\\cimv2", "Win32_ShadowCopy.ID='" + output["ShadowID"] + "'", null);
                    shadowCopy.Get();
                    _snap = new Snapshot { Root = (string)shadowCopy["DeviceObject"] };
                }
            }
        }

        public void Dispose()
        {
            if (shadowCopy == null) return;
            shadowCopy.Delete();
            shadowCopy.Dispose();
            shadowCopy = null;
        }
        #endregion
    }
}
