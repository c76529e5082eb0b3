/*
 * Answers whether the current user may read a file, read a directory's contents, or write into a
 * directory. Each public method reads the path's access rules as SIDs and hands them to
 * IsAccessAllowedUnderRulesUsingIdentity. Where ACLs are not supported, it asks the POSIX access
 * call instead.
 */
using System;
using System.Linq;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;

namespace RFAToAXMAddon
{
    /// <summary>
    /// Decides access from the ACL entries that apply to the current Windows user SID or to any of
    /// its group SIDs; where the platform has no ACLs, from the POSIX permission bits. A null or
    /// empty path, or any other error while reading the ACL, gives false.
    /// </summary>
    class PermissionHelper
    {
        public static bool CanReadFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            try
            {
                FileSecurity security = File.GetAccessControl(filePath);
                // Both explicit and inherited rules are included, and identities come back as SIDs
                // so they can be compared with the SIDs held by WindowsIdentity.
                AuthorizationRuleCollection collection = security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                return IsAccessAllowedUnderRulesUsingIdentity(FileSystemRights.Read, collection, WindowsIdentity.GetCurrent());
            }
            catch (PlatformNotSupportedException)
            {
                // The access call returns 0 only when every requested permission is granted.
                return Mono.Unix.Native.Syscall.access(filePath, Mono.Unix.Native.AccessModes.R_OK) == 0;
            }
            catch
            {
                ;
            }

            return false;
        }

        public static bool CanReadFilesInDirectory(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                return false;
            }

            try
            {
                DirectorySecurity security = Directory.GetAccessControl(directoryPath);
                AuthorizationRuleCollection collection = security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                return IsAccessAllowedUnderRulesUsingIdentity(FileSystemRights.Read, collection, WindowsIdentity.GetCurrent());
            }
            catch (PlatformNotSupportedException)
            {
                // Listing and opening the entries of a directory needs both read and execute
                // (search) permission on it.
                return Mono.Unix.Native.Syscall.access(directoryPath, Mono.Unix.Native.AccessModes.R_OK | Mono.Unix.Native.AccessModes.X_OK) == 0;
            }
            catch
            {
                ;
            }

            return false;
        }

        public static bool CanWriteFilesInDirectory(string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                return false;
            }

            try
            {
                DirectorySecurity security = Directory.GetAccessControl(directoryPath);
                AuthorizationRuleCollection collection = security.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                return IsAccessAllowedUnderRulesUsingIdentity(FileSystemRights.Write, collection, WindowsIdentity.GetCurrent());
            }
            catch (PlatformNotSupportedException)
            {
                // Creating files in a directory needs write plus execute permission on that
                // directory.
                return Mono.Unix.Native.Syscall.access(directoryPath, Mono.Unix.Native.AccessModes.W_OK | Mono.Unix.Native.AccessModes.X_OK) == 0;
            }
            catch
            {
                ;
            }

            return false;
        }

        /// <summary>
        /// A rule counts only if it names the user's SID or one of the user's groups and covers
        /// every bit of access. Any such Deny rule returns false at once, whether it comes before
        /// or after an Allow rule; otherwise a single such Allow rule is enough. Example:
        /// FileSystemRights.Read combines several read flags, so a rule granting only ReadData does
        /// not count, and a Deny for only ReadData does not block.
        /// </summary>
        private static bool IsAccessAllowedUnderRulesUsingIdentity(FileSystemRights access, AuthorizationRuleCollection rules, WindowsIdentity identity)
        {
            bool isAllow = false;

            foreach (FileSystemAccessRule rule in rules)
            {
                if (identity.Groups.Contains(rule.IdentityReference) || identity.User.Value == rule.IdentityReference.ToString())
                {
                    if ((access & rule.FileSystemRights) == access)
                    {
                        if (rule.AccessControlType == AccessControlType.Allow)
                        {
                            isAllow = true;
                        }

                        if (rule.AccessControlType == AccessControlType.Deny)
                        {
                            return false;
                        }
                    }
                }
            }

            return isAllow;
        }
    }
}
