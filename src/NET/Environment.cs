/*
 * Gives static helpers about the running assembly and the local network. They read the assembly's
 * version from its file, test whether a dotted IPv4 address is in the 10, 172.16–31 or 192.168
 * private range, and return the first address the local host name resolves to.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Reflection;

namespace Calsanix
{
    public sealed class Environment
    {
        public static Version CalsanixRuntimeVersion
        {
            get
            {
                string CodeBase = typeof(Environment).Assembly.CodeBase;
                CodeBase = Regex.Replace(CodeBase, @"file://", "");

                AssemblyName Name = AssemblyName.GetAssemblyName(CodeBase);
                return Name.Version;
            }
        }

        public static bool IsPrivateIP(IPAddress Address)
        {
            string StrIPAddr = Address.ToString();

            char[] Delimiter = { '.' };
            string[] DividedAddr = StrIPAddr.Split(Delimiter);
            byte[] IPnum = new byte[4];

            for (byte i = 0; i <= 3; i++)
            {
                IPnum[i] = System.Convert.ToByte(DividedAddr[i]);
            }

            if (IPnum[0] == 10)
            {
                return true;
            }
            if (IPnum[0] == 172)
            {
                if ((IPnum[1] >= 16) & (IPnum[1] <= 31))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            if ((IPnum[0] == 192) & (IPnum[1] == 168))
            {
                return true;
            }

            return false;
        }

        public static IPAddress LocalIPAddress
        {
            get
            {
                return Dns.Resolve(Dns.GetHostName()).AddressList[0];
            }
        }
    }
}
