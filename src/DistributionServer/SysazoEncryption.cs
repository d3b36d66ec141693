using DistributionServer;
using System;
using System.Linq;

namespace DistributionServer
{
    public static class SysazoEncryption
    {
        public static string DecryptString(string input)
        {
            input = new string(input.Reverse().ToArray());
            int Itr = input.Length;
            string output = "";
            while (input.Length > 0)
            {
                string sub;
                if (input.Length > 1)
                {
                    sub = input.Substring(0, 2);
                }
                else
                {
                    sub = input;
                }
                if (input.Length > 2)
                {
                    input = input.Substring(2);
                }
                else
                {
                    input = "";
                }
                byte value = Convert.ToByte(sub, 16);

                int ithash = value;
                ithash ^= 9000;

                byte output1 = (byte)ithash;
                output += (char)output1;
            }
            return output;
        }
    }
}

namespace ZalveDex
{
    public static class SysazoEncryption
    {
        public static string DecryptString(string input)
        {
            input = new string(input.Reverse().ToArray());
            int Itr = input.Length;
            string output = "";
            while (input.Length > 0)
            {
                string sub;
                if (input.Length > 1)
                {
                    sub = input.Substring(0, 2);
                }
                else
                {
                    sub = input;
                }
                if (input.Length > 2)
                {
                    input = input.Substring(2);
                }
                else
                {
                    input = "";
                }
                byte value = Convert.ToByte(sub, 16);

                int ithash = value;
                ithash ^= 9000;

                byte output1 = (byte)ithash;
                output += (char)output1;
            }
            return output;
        }
    }
}
