using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DistributionServer
{
    /// <summary>
    /// NTFS alternate data streams of a file (path:stream), through kernel32.
    /// </summary>
    public class PInvokeWin32Api
    {
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint CREATE_ALWAYS = 2;
        private const uint OPEN_EXISTING = 3;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", EntryPoint = "DeleteFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFile(string lpFileName);

        /// <summary>
        /// The text of the file's stream, "" when there is none.
        /// </summary>
        public static string ReadAlternateStream(string FilePath, string StreamName)
        {
            string strValue = "";
            try
            {
                IntPtr hFile = CreateFile(FilePath + ":" + StreamName, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (hFile != INVALID_HANDLE_VALUE)
                {
                    try
                    {
                        MemoryStream ObjValue = new MemoryStream();
                        byte[] Buffer = new byte[4096];
                        uint iRead;
                        while (ReadFile(hFile, Buffer, (uint)Buffer.Length, out iRead, IntPtr.Zero) && iRead > 0)
                        {
                            ObjValue.Write(Buffer, 0, (int)iRead);
                        }
                        strValue = Encoding.UTF8.GetString(ObjValue.ToArray());
                    }
                    finally
                    {
                        CloseHandle(hFile);
                    }
                }
            }
            catch (Exception)
            {
            }
            return strValue;
        }

        public bool WriteAlternateStream(string FilePath, string StreamName, string Value)
        {
            bool bIsSuccess = false;
            try
            {
                IntPtr hFile = CreateFile(FilePath + ":" + StreamName, GENERIC_WRITE, 0, IntPtr.Zero, CREATE_ALWAYS, 0, IntPtr.Zero);
                if (hFile != INVALID_HANDLE_VALUE)
                {
                    try
                    {
                        byte[] Buffer = Encoding.UTF8.GetBytes(Value ?? "");
                        uint iWritten;
                        bIsSuccess = WriteFile(hFile, Buffer, (uint)Buffer.Length, out iWritten, IntPtr.Zero) && iWritten == Buffer.Length;
                    }
                    finally
                    {
                        bIsSuccess = CloseHandle(hFile) && bIsSuccess;
                    }
                }
            }
            catch (Exception)
            {
            }
            return bIsSuccess;
        }

        public bool DeleteAlternateStream(string FilePath, string StreamName)
        {
            bool bIsSuccess = false;
            try
            {
                bIsSuccess = DeleteFile(FilePath + ":" + StreamName);
            }
            catch (Exception)
            {
            }
            return bIsSuccess;
        }
    }
}
