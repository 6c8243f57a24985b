/*
 * Implements RC4. Key scheduling permutes a 256-byte state s using the key bytes. Each output byte
 * is then a clear-text byte XORed with a keystream byte taken from s as it keeps being swapped.
 * Each call rebuilds s, so the same two fields always give the same bytes.
 */
using System;
using System.Text;

namespace LANDETRO.Common.AutoUpdate.Base
{
    /// <summary>
    /// RC4 stream cipher: encrypts InClearText with EncryptionKey, both taken as UTF-8 bytes
    /// </summary>
    public class RC4Engine
    {
        public string EncryptionKey;
        public string InClearText;

        public byte[] Encrypt()
        {
            // A null field makes GetBytes throw. An empty key makes key.Length zero, so the modulo
            // below divides by zero.
            byte[] key = Encoding.UTF8.GetBytes(EncryptionKey);
            byte[] data = Encoding.UTF8.GetBytes(InClearText);
            byte[] s = new byte[256];
            int i, j = 0;

            // key scheduling
            for (i = 0; i < 256; i++)
            {
                s[i] = (byte)i;
            }
            for (i = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 0xFF;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }

            // keystream XOR clear text
            i = 0;
            j = 0;
            byte[] result = new byte[data.Length];
            for (int n = 0; n < data.Length; n++)
            {
                i = (i + 1) & 0xFF;
                j = (j + s[i]) & 0xFF;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                // The result has exactly as many bytes as the UTF-8 clear text.
                result[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 0xFF]);
            }
            return result;
        }
    }
}
