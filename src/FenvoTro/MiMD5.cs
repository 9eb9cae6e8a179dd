/*
 * Each read of FingerPrint hashes the current ValueAsByte with a new MD5 instance and returns a
 * new 16-byte array.
 */
using System.Security.Cryptography;

namespace FenvoTro
{
    // MD5 fingerprint of a byte value
    public class MiMD5
    {
        public byte[] ValueAsByte { get; set; }

        public byte[] FingerPrint
        {
            get
            {
                using (var md5 = MD5.Create())
                {
                    return md5.ComputeHash(ValueAsByte);
                }
            }
        }
    }
}
