using System;
using System.Security.Cryptography;
using System.Text;

namespace RemixOSPlayer.Utilities
{
    class SerialNumber
    {
        public static string Get()
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
}
