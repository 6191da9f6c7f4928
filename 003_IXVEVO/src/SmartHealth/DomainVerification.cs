using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using static IXVEVO.SmartHealthLib.Constants;

namespace IXVEVO.SmartHealth
{
    class DomainVerification
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(SmartHealthEngine));

        // structure for struct returned by NetGetAadJoinInformation
        private struct DSREG_JOIN_INFO
        {
            /// <summary>
            /// Marshal.PtrToStructure reads this struct, so the order and types of these fields fix
            /// the offsets copied from native memory. Native fields after these are not copied.
            /// </summary>
            public int joinType;
            public IntPtr JoinCertificate;
            public IntPtr DeviceId;
            public IntPtr IdpDomain;
            public IntPtr TenantId;
            public IntPtr JoinUserEmail;
            public IntPtr TenantDisplayName;
            // Ignore fields not used
        }

        private enum DSREG_JOIN_TYPE
        {
            DSREG_UNKNOWN_JOIN = 0,
            DSREG_DEVICE_JOIN = 1,
            DSREG_WORKPLACE_JOIN = 2
        }

        // Try to get the join type using NetAPIs
        [System.Runtime.InteropServices.DllImport("Netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int NetGetAadJoinInformation(
            string pcszTenantId,
            out IntPtr ppJoinInfo);

        [System.Runtime.InteropServices.DllImport("Netapi32.dll", SetLastError = true)]
        private static extern void NetFreeAadJoinInformation(
            IntPtr pJoinInfo);

        /// <summary>
        /// The cloud join user's email comes first, then the on-premises domain from WMI. The
        /// list can be empty and may hold a null entry.
        /// </summary>
        internal List<string> GetDomainList()
        {
            List<string> list = new List<string>();

            IntPtr pJoinInfo = IntPtr.Zero;

            // Check the type of join via NetAPI
            if (NetGetAadJoinInformation(null, out pJoinInfo) == 0)
            {
                if (pJoinInfo != IntPtr.Zero)
                {
                    try
                    {
                        DSREG_JOIN_INFO pJoin = new DSREG_JOIN_INFO();
                        pJoin = ((DSREG_JOIN_INFO)(System.Runtime.InteropServices.Marshal.PtrToStructure(pJoinInfo, typeof(DSREG_JOIN_INFO))));

                        // The string is copied to managed memory before the finally frees the
                        // native buffer. A zero pointer gives a null entry.
                        list.Add(System.Runtime.InteropServices.Marshal.PtrToStringUni(pJoin.JoinUserEmail));
                    }
                    finally
                    {
                        NetFreeAadJoinInformation(pJoinInfo);
                    }
                }
            }

            // PartOfDomain is checked because Domain holds the workgroup name on machines not
            // joined to a domain.
            using (var searcher = new ManagementObjectSearcher("SELECT PartOfDomain, Domain FROM Win32_ComputerSystem"))
            {
                foreach (var wmiItem in searcher.Get())
                {
                    var isDomain = Convert.ToBoolean(wmiItem["PartOfDomain"]);
                    var domain = wmiItem["Domain"] as string;
                    if(isDomain && !string.IsNullOrEmpty(domain))
                    {
                        list.Add(domain);
                    }
                }
            }

            return list;

        }

        internal bool IsDomainJoined()
        {
            bool isDomainJoined = false;
            var list = GetDomainList();
            // Any entry, even a null one, counts as joined.
            if(list != null && list.Any())
            {
                isDomainJoined = true;
            }

            foreach (var item in list)
            {
                LOG.Info("Domain: " + item);
            }

            return isDomainJoined;
        }

        /// <summary>
        /// Get the list of domain via NetGetAadJoinInformation and WMI
        /// </summary>
        /// <param name="configList">List of domain inputs from server configuration</param>
        /// <returns>True if at least once domain is joined, otherwise false</returns>
        internal bool VerifyDomainList(List<string> configList)
        {
            var domainJoinlist = GetDomainList();
            var domainNames = new List<string>();

            // configList must not be null. Only entries that contain '@' with text after it are
            // compared; entries without '@' are skipped.
            if (configList.Any() && domainJoinlist.Any())
            {
                foreach (var domain in domainJoinlist)
                {
                    if (!string.IsNullOrWhiteSpace(domain))
                    {
                        // Check to see if domain even contains an @
                        // extract domain from value with an @ if domain contains an @ 
                        int index = domain.IndexOf('@');
                        if (index > -1 && index < domain.Length - 1)
                        {
                            // Add domain part of email (without @) to domain list to compare against
                            string extractedDomainName = domain.Substring(index + 1).Trim();
                            if (!string.IsNullOrEmpty(extractedDomainName))
                            {
                                domainNames.Add(extractedDomainName);
                            }
                        }
                    }
                }

                //Verify Domain List from Domain Join
                return domainNames.Any(name => configList.Contains(name, StringComparer.OrdinalIgnoreCase));
            }

            return false;
        }
    }
}
