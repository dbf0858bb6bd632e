/*
 * Computes the rights that a file's or folder's security descriptor grants to each configured user
 * SID, and adds one report row per user with those rights written out as text. CheckCondition
 * reads the item's descriptor once in binary form. For each entry of the inherited UsersList it
 * converts the SID string to bytes and calls GetEffectivePermissions, which runs the Windows Authz
 * sequence: create a resource manager, build a client context from the SID, then run an access
 * check that asks for the maximum allowed mask. GetPermissionList turns that mask into a
 * description, chosen by whether the item is a directory. A failure in any Authz step gives a mask
 * of 0 instead of an exception, so a row is still written.
 */
using Agent.Common;
using Agent.Log;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System;
namespace Agent.Reports.ServerReport.OndemandReport
{
    class EffectivePermissionsReport : OdReportGenerator
    {
        public EffectivePermissionsReport(Hashtable _reportConf)
            : base(_reportConf)
        {

        }

        /// <summary>
        /// Managed form of the request passed by reference to AuthzAccessCheck. Only DesiredAccess
        /// gets a real value here; the object type list and optional arguments stay empty.
        /// </summary>
        public struct AUTHZ_ACCESS_REQUEST
        {
            public int DesiredAccess;
            public byte[] PrincipalSelfSid;
            public OBJECT_TYPE_LIST[] ObjectTypeList;
            public int ObjectTypeListLength;
            public IntPtr OptionalArguments;

            public AUTHZ_ACCESS_REQUEST(int desiredAccess)
            {
                DesiredAccess = desiredAccess;
                PrincipalSelfSid = null;
                ObjectTypeList = null;
                ObjectTypeListLength = 0;
                OptionalArguments = IntPtr.Zero;
            }
        }
        /// <summary>
        /// Reply for AuthzAccessCheck. The native call writes the granted mask into the unmanaged
        /// memory at GrantedAccessMask, so that memory must be allocated before the call and
        /// released afterwards with free().
        /// </summary>
        public struct AUTHZ_ACCESS_REPLY
        {
            public int ResultListLength;
            public IntPtr GrantedAccessMask;
            public IntPtr SaclEvaluationResults;
            public IntPtr Error;

            /// <summary>
            /// Allocates grantedAMsize bytes for the granted mask and error bytes for the Error
            /// buffer on the unmanaged heap. ResultListLength tells the check how many result slots
            /// those buffers hold.
            /// </summary>
            public AUTHZ_ACCESS_REPLY(int error, int grantedAMsize, int resultLength)
            {
                this.ResultListLength = resultLength;
                this.GrantedAccessMask = System.Runtime.InteropServices.Marshal.AllocHGlobal(grantedAMsize);
                this.SaclEvaluationResults = System.IntPtr.Zero;
                this.Error = System.Runtime.InteropServices.Marshal.AllocHGlobal(error);

            }
            /// <summary>
            /// Frees each non-null buffer. The struct is copied by value and the pointers are not
            /// cleared afterwards, so call this once, on the instance that was passed to the native
            /// call.
            /// </summary>
            internal void free()
            {
                if (this.GrantedAccessMask != System.IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(GrantedAccessMask);
                if (this.SaclEvaluationResults != System.IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(SaclEvaluationResults);
                if (this.Error != System.IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(Error);
            }
        }


        public enum OBJECT_TYPE_LEVEL
        {
            ACCESS_OBJECT_GUID = 0,
            ACCESS_PROPERTY_SET_GUID = 1,
            ACCESS_PROPERTY_GUID = 2,
            ACCESS_MAX_LEVEL = 4
        }

        /// <summary>
        /// Gives the request struct its matching field type. Its fields are private and never
        /// filled, and every request here passes a null list with length 0.
        /// </summary>
        public struct OBJECT_TYPE_LIST
        {
            OBJECT_TYPE_LEVEL Level;
            Int32 Sbz;
            IntPtr ObjectType;
        }
        /// <summary>
        /// Evaluates the descriptor against the client context and writes the granted mask into
        /// pReply. It returns false on failure; SetLastError makes the cause readable through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("authz.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern bool AuthzAccessCheck(
          [In()] Int32 flags,
          [In()] System.IntPtr hAuthzClientContext,
          ref AUTHZ_ACCESS_REQUEST pRequest,
          IntPtr AuditEvent,
          [In(), MarshalAs(UnmanagedType.LPArray)] byte[] pSecurityDescriptor,
          [In(), MarshalAs(UnmanagedType.LPArray)] byte[] OptionalSecurityDescriptorArray,
          [In()] Int32 OptionalSecurityDescriptorCount,
          ref AUTHZ_ACCESS_REPLY pReply,
          out IntPtr phAccessCheckResults);

        [DllImport("authz.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern bool AuthzInitializeResourceManager(
          [In()] Int32 flags,
          [In()] IntPtr pfnAccessCheck,
          [In()] IntPtr pfnComputeDynamicGroups,
          [In()] IntPtr pfnFreeDynamicGroups,
          [In(), MarshalAs(UnmanagedType.LPWStr)] string szResourceManagerName,
          out IntPtr phAuthzResourceManager);

        /// <summary>
        /// Builds a client context for the binary SID under the given resource manager. The handle
        /// it returns must later be released with AuthzFreeContext.
        /// </summary>
        [DllImport("authz.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern bool AuthzInitializeContextFromSid(
          [In()] Int32 flags,
          [In(), MarshalAs(UnmanagedType.LPArray)] byte[] UserSid,
          [In()] IntPtr hAuthzResourceManager,
          [In()] IntPtr pExpirationTime,
          [In()] LUID Identifier,
          [In()] IntPtr DynamicGroupArgs,
          out IntPtr pAuthzClientContext);

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public UInt32 LowPart;
            public int HighPart;
        }

        [Flags]
        public enum AuthzGenerateFlags
        {
            NONE = 0,
            SUCCESS_AUDIT = 1,
            FAILURE_AUDIT = 2
        }

        [Flags]
        public enum AuthzAccessCheckFlags
        {
            NONE = 0,
            NO_DEEP_COPY_SD = 1
        }

        [Flags]
        public enum AuthzResourceManagerFlags
        {
            NONE = 0,
            NO_AUDIT = 1,
            INITIALIZE_UNDER_IMPERSONATION = 2,
            VALID_INIT_FLAGS = 3
        }

        [Flags]
        public enum AuthzContextFlags
        {
            NONE = 0,
            SKIP_TOKEN_GROUPS = 2,
            REQUIRE_S4U_LOGON = 4,
            COMPUTE_PRIVILEGES = 8
        }


        [System.Runtime.InteropServices.DllImport("authz.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern bool AuthzFreeContext(
          [In()] IntPtr hAuthzCLientContext);
        [DllImport("authz.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern bool AuthzFreeResourceManager(
          [In()] IntPtr hAuthzResourceManager);
        [DllImport("authz.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern bool AuthzFreeHandle(
          [In()] IntPtr hAccessCheckResults);


        /// <summary>
        /// Sent as DesiredAccess so the check reports every right the SID is granted, instead of
        /// testing one fixed set of rights.
        /// </summary>
        public const Int32 MAXIMUM_ALLOWED = 0x02000000;

        public override void CheckCondition(FileSystemInfo file)
        {
            string fileFolderName = file.FullName;
            FileSystemSecurity fileSysSec = null;
            // Directories and files expose their access control through different types, so the
            // item is cast by its Directory attribute before the descriptor is read.
            if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                fileSysSec = ((DirectoryInfo)file).GetAccessControl();
            }
            else
            {
                fileSysSec = ((FileInfo)file).GetAccessControl();
            }
            // Read once and reused for every user in the loop below.
            byte[] binaryForm = fileSysSec.GetSecurityDescriptorBinaryForm();
            foreach (var item in UsersList)
            {
                Hashtable dtRow = new Hashtable();
                // Each UsersList value is a SID string such as S-1-5-32-544; the long key is not
                // used here. A malformed string makes the SecurityIdentifier constructor throw,
                // and that exception is not caught in this method.
                SecurityIdentifier secId = new SecurityIdentifier(item.Value);
                byte[] sidBytes = new byte[secId.BinaryLength];
                secId.GetBinaryForm(sidBytes, 0);
                // This returns 0 when any Authz step fails, so a failed check still produces a
                // row, with whatever description AccessRights gives for a zero mask.
                int grantedAccess = GetEffectivePermissions(
                    binaryForm,
                    sidBytes);


                String permissionDescription = GetPermissionList(
                    grantedAccess,
                    file.Attributes);
                dtRow.Add("EffectivePermissions", permissionDescription);
                dtRow.Add("ReportID", reportId);
                dtRow.Add("FileFolderName", fileFolderName);

                dtRow.Add("Sid", item.Value);
                // An account that cannot be mapped to a name falls back to the SID string, because
                // translating to SecurityIdentifier yields the same SID value.
                try
                {
                    dtRow.Add("UserName", secId.Translate(typeof(NTAccount)).Value);
                }
                catch (IdentityNotMappedException)
                {
                    dtRow.Add("UserName", secId.Translate(typeof(SecurityIdentifier)).Value);
                }
                AddReportData(dtRow, serverid);
            }
        }

        /// <summary>
        /// Wraps the mask in AccessRights and calls its ToString with true for directories and
        /// false for files, so the same mask can be described differently for the two kinds of
        /// item.
        /// </summary>
        public String GetPermissionList(long grantedAccess, FileAttributes fileAttribute)
        {
            AccessRights rights = new AccessRights(grantedAccess);
            String permissionDescription = null;
            if ((fileAttribute & FileAttributes.Directory) == FileAttributes.Directory)
            {
                permissionDescription = rights.ToString(true);
            }
            else
            {
                permissionDescription = rights.ToString(false);
            }
            return permissionDescription;
        }

        /// <summary>
        /// Makes three Authz calls in order, each using the handle made by the one before: resource
        /// manager, client context for sid_bytes, then the access check on securityDesc. Every
        /// failure, whether a false return or an exception, is logged and returns 0. The finally
        /// block still releases whatever was created, even on those early returns.
        /// </summary>
        private static int GetEffectivePermissions(byte[] securityDesc, byte[] sid_bytes)
        {
            IntPtr hRM = IntPtr.Zero;
            IntPtr hClientContext = IntPtr.Zero;
            IntPtr pStaticGroupSids = IntPtr.Zero;
            IntPtr pszGroupSids = IntPtr.Zero;
            IntPtr refResults = IntPtr.Zero;
            LUID luidNotUsed = new LUID();
            // Allocates 4 bytes for one Int32 granted mask, a 1020-byte Error buffer and a result
            // count of 1. These buffers stay on the unmanaged heap until reply.free() runs in the
            // finally block.
            AUTHZ_ACCESS_REPLY reply = new AUTHZ_ACCESS_REPLY(
                1020,
                sizeof(Int32),
                1);
            AUTHZ_ACCESS_REQUEST request = new AUTHZ_ACCESS_REQUEST(
              MAXIMUM_ALLOWED);
            int effectiveRights = 0;
            try
            {
                // NO_AUDIT creates a resource manager that generates no audit events.
                if (!AuthzInitializeResourceManager(
                  (int)AuthzResourceManagerFlags.NO_AUDIT,
                  IntPtr.Zero,
                  IntPtr.Zero,
                  IntPtr.Zero,
                  "",
                  out hRM))
                {
                    // GetLastWin32Error is read straight after the failed call, before any later
                    // call can overwrite it.
                    var lastErr = Marshal.GetLastWin32Error();
                    Win32Exception e = new Win32Exception(lastErr);
                    Logger.ServerReports.InfoFormat("error AuthzInitializeResourceManager " + lastErr + e.Message);
                    return effectiveRights;
                }
                if (!AuthzInitializeContextFromSid(
                  (int)AuthzContextFlags.NONE,
                  sid_bytes,
                  hRM,
                  IntPtr.Zero,
                  luidNotUsed,
                  IntPtr.Zero,
                  out hClientContext))
                {
                    var lastErr = Marshal.GetLastWin32Error();
                    Win32Exception e = new Win32Exception(lastErr);
                    Logger.ServerReports.InfoFormat("error AuthzInitializeContextFromSid " + lastErr + e.Message);
                    return effectiveRights;
                }

                // With no object type list and a null optional descriptor array (count 0), only
                // securityDesc is evaluated.
                if (!AuthzAccessCheck(
                  (int)AuthzAccessCheckFlags.NONE,
                  hClientContext,
                  ref request,
                  IntPtr.Zero,
                  securityDesc,
                  null,
                  0,
                  ref reply,
                  out refResults))
                {
                    var lastErr = Marshal.GetLastWin32Error();
                    Win32Exception e = new Win32Exception(lastErr);
                    Logger.ServerReports.InfoFormat("error AuthzInitializeContextFromSid " + lastErr + e.Message);
                    return effectiveRights;
                }
                // The check stored the mask in unmanaged memory; it is copied into a managed int
                // before the finally block frees that buffer.
                effectiveRights = Marshal.ReadInt32(reply.GrantedAccessMask);
            }
            catch (Exception e)
            {
                Logger.ServerReports.InfoFormat("error in calculating effective rights " + e.ToString());
                return 0;
            }
            finally
            {
                // Handles are freed in reverse order of creation, and the IntPtr.Zero checks skip
                // steps that never ran. For example, if the resource manager fails, only the reply
                // buffers are freed.
                reply.free();
                if (pStaticGroupSids != System.IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pStaticGroupSids);
                if (pszGroupSids != System.IntPtr.Zero)
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pszGroupSids);
                if (refResults != IntPtr.Zero)
                    AuthzFreeHandle(refResults);
                if (hClientContext != IntPtr.Zero)
                    AuthzFreeContext(hClientContext);
                if (hRM != IntPtr.Zero)
                    AuthzFreeResourceManager(hRM);
            }

            return effectiveRights;
        }
    }
}
