/*
 * Wraps three netapi32 enumerations for a server (shares, sessions and open files), each returned
 * as a managed list copied out of the native buffer. Each Build method calls the API with
 * MAX_PREFERRED_LENGTH, walks the returned buffer one marshalled struct size at a time with
 * PtrToStructure, and then frees it with NetApiBufferFree. The status enums are shared with
 * Connection, which compares WNet results against NET_API_STATUS.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DistributionServer
{
    public class GetNetShares
    {
        /// <summary>
        /// This is the level-2 share record; its field order and Unicode string pointers must match
        /// the native layout for PtrToStructure to read the buffer correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string NetName;
            public int ShareType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Remark;
            public int Permissions;
            public int MaxUsers;
            public int CurrentUsers;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;
        }
        /// <summary>
        /// This is the level-3 open-file record. CharSet.Auto has no effect on the strings, which
        /// are marshalled explicitly as wide pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct FILE_INFO_3
        {
            public int fi3_id;
            public int fi3_permission;
            public int fi3_num_locks;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string fi3_pathname;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string fi3_username;
        }
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetFileEnum(
               string servername,
               string basepath,
               string username,
               int level,
               ref IntPtr bufptr,
               int prefmaxlen,
               out int entriesread,
               out int totalentries,
               IntPtr resume_handle
              );

        #region Private Declaration

        /// <summary>
        /// -1 lets the API allocate as much memory as the whole result needs instead of capping the
        /// buffer.
        /// </summary>
        protected const int MAX_PREFERRED_LENGTH = -1;

        [DllImport("netapi32", CharSet = CharSet.Unicode)]
        protected static extern int NetShareEnum(
                    System.String lpServerName,
                    int dwLevel, 
                    out IntPtr lpBuffer,  
                    int dwPrefMaxLen,  
                    out int entriesRead,  
                    out int totalEntries,  
                    ref int hResume);

        
        /// <summary>
        /// Collects every share, repeating the call while the status is ERROR_MORE_DATA; hResume
        /// carries the position between calls. Each call's buffer is freed before the next, and any
        /// other status ends the loop with what has been collected so far.
        /// </summary>
        public static List<SHARE_INFO_2> BuildNetShareEnumList(string server)
        {
            List<SHARE_INFO_2> list = new List<SHARE_INFO_2>();

            int entriesRead;
            int totalEntries;

            int nStatus;
            int hResume = 0;

            do
            {
                IntPtr bufPtr = IntPtr.Zero;
                nStatus = NetShareEnum(server, 2, out bufPtr, MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, ref hResume);
                if (entriesRead > 0)
                {
                    Type type = typeof(SHARE_INFO_2);
                    int structSize = Marshal.SizeOf(type);
                    // Entries lie back to back, so with three entries the reads happen at base,
                    // base+structSize and base+2*structSize.
                    long iLong = bufPtr.ToInt64();

                    long entries = 0;
                    while (entries < entriesRead)
                    {
                        IntPtr pEntry = new IntPtr(iLong);
                        SHARE_INFO_2 entry = (SHARE_INFO_2)Marshal.PtrToStructure(pEntry, type);

                        list.Add(entry);
                        entries++;
                        iLong += structSize;
                    }
                }
                NetApiBufferFree(bufPtr);
            } while (nStatus == (int)NERR.ERROR_MORE_DATA);
            return list;
        }






        /// <summary>
        /// Has no StructLayout attribute, and C# structs default to sequential layout; the field
        /// order must match the native level-502 session record.
        /// </summary>
        public struct SESSION_INFO_502
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_cname;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_username;
            public uint si502_num_opens;
            public uint si502_time;
            public uint si502_idle_time;
            public uint si502_user_flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_cltype_name;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string si502_transport;
        }
        public enum NERR : int
        {
            NERR_Success = 0,
            ERROR_MORE_DATA = 234,
            ERROR_NO_BROWSER_SERVERS_FOUND = 6118,
            ERROR_INVALID_LEVEL = 0x7C,
            ERROR_ACCESS_DENIED = 5,
            ERROR_INVALID_PARAMETER = 0x57,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_NETWORK_BUSY = 54,
            ERROR_BAD_NETPATH = 53,
            ERROR_NO_NETWORK = 0x4C6,
            ERROR_INVALID_HANDLE_STATE = 0x649,
            ERROR_EXTENDED_ERROR = 1208,
            NERR_BASE = 2100,
            /// <summary>
            /// These are offsets from NERR_BASE (2100), giving 2116, 2118 and 2123.
            /// </summary>
            NERR_UnknownDevDir = NERR_BASE + 16,
            NERR_DuplicateShare = NERR_BASE + 18,
            NERR_BufTooSmall = NERR_BASE + 23,
        }

        /// <summary>
        /// The type is unsigned, so Connection casts members to int before comparing them with WNet
        /// results; ERROR_SESSION_CREDENTIAL_CONFLICT (1219) triggers its cancel-and-retry.
        /// </summary>
        public enum NET_API_STATUS : uint
        {
            NERR_Success = 0,
            NERR_InvalidComputer = 2351,
            NERR_NotPrimary = 2226,
            NERR_SpeGroupOp = 2234,
            NERR_LastAdmin = 2452,
            NERR_BadPassword = 2203,
            NERR_PasswordTooShort = 2245,
            NERR_UserNotFound = 2221,
            ERROR_ACCESS_DENIED = 5,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_NAME = 123,
            ERROR_INVALID_LEVEL = 124,
            ERROR_MORE_DATA = 234,
            ERROR_SESSION_CREDENTIAL_CONFLICT = 1219,
        }

        [DllImport("netapi32.dll", SetLastError = true)]
        public static extern Int32 NetSessionEnum(
        [In,
        MarshalAs(UnmanagedType.LPWStr)]
        string ServerName,
        [In,
        MarshalAs(UnmanagedType.LPWStr)]
        string UncClientName,
        [In,
        MarshalAs(UnmanagedType.LPWStr)]
        string UserName,
        Int32 Level,
        out IntPtr bufptr,
        int prefmaxlen,
        ref Int32 entriesread,
        ref Int32 totalentries,
        ref Int32 resume_handle);
        /// <summary>
        /// Makes a single level-502 call and copies the returned entries when the status is success
        /// or ERROR_MORE_DATA. Any other status gives an empty list, and the buffer is freed either
        /// way.
        /// </summary>
        public static List<SESSION_INFO_502> BuildNetSessionEnumList(string server)
        {
            List<SESSION_INFO_502> list = new List<SESSION_INFO_502>();

            int entriesRead = 0;
            int totalEntries = 0;

            uint nStatus = 0;
            int hResume = 0;
            IntPtr bufPtr = IntPtr.Zero;

            SESSION_INFO_502[] sessionInfo = new SESSION_INFO_502[0];

            nStatus = (uint)NetSessionEnum(server, null, null, 502, out bufPtr, MAX_PREFERRED_LENGTH, ref entriesRead, ref totalEntries, ref hResume);

            sessionInfo = new SESSION_INFO_502[entriesRead];

            if ((nStatus == (uint)NERR.ERROR_MORE_DATA) || (nStatus == (uint)NERR.NERR_Success))
            {
                long iStructPtr = bufPtr.ToInt64();
                for (int i = 0; i < entriesRead; i++)
                {
                    SESSION_INFO_502 entry = (SESSION_INFO_502)Marshal.PtrToStructure(new IntPtr(iStructPtr), typeof(SESSION_INFO_502));
                    sessionInfo[i] = entry;
                    iStructPtr += Marshal.SizeOf(typeof(SESSION_INFO_502));

                    list.Add(entry);
                }
            }
            NetApiBufferFree(bufPtr);
            return list;
        }


        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetFileClose(string servername, int id);

      
                

        /// <summary>
        /// Makes one level-3 call. Entries are read, and the buffer freed, only when the call
        /// returns NERR_Success; otherwise the list is empty.
        /// </summary>
        public static List<FILE_INFO_3> BuildNetFileEnumList(string server)
        {
            List<FILE_INFO_3> list = new List<FILE_INFO_3>();
            int entriesread, totalentries;
            IntPtr buf_ptr = IntPtr.Zero;
            FILE_INFO_3 entry = new FILE_INFO_3();

            int ret = NetFileEnum(server, null, null, 3,
                    ref buf_ptr, MAX_PREFERRED_LENGTH,
                   out entriesread, out totalentries, IntPtr.Zero);
            if (ret == (int)NERR.NERR_Success)
            {
                for (int i = 0; i < entriesread; i++)
                {
                    // Entry i starts i struct sizes past the buffer start, so entry 2 begins two
                    // struct lengths in.
                    IntPtr currentPtr = new IntPtr(buf_ptr.ToInt64() + (i * Marshal.SizeOf(entry)));
                    entry = (FILE_INFO_3)Marshal.PtrToStructure(currentPtr, typeof(FILE_INFO_3));

                    list.Add(entry);
                }

                NetApiBufferFree(buf_ptr);
            }
            return list;
        }



        /// <summary>
        /// Releases a buffer allocated by a netapi32 enumeration; the Build methods call this once
        /// they finish reading.
        /// </summary>
        [DllImport("Netapi32.dll", SetLastError = true)]
        public static extern int NetApiBufferFree(IntPtr Buffer);


        #endregion
    }
}
