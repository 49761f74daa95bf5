using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Windows.Forms;

// The tests decrypt dumps through this internal class.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace QuateTec {
    /// <summary>
    /// Summary description for Decryptor.
    /// </summary>
    internal static class Decryptor {
        ///////////////////////////////////////////////////////////////////////////////
        // generalized encryption method
        ///////////////////////////////////////////////////////////////////////////////


        public static byte[] Encrypt_Data(byte[] DataToEncrypt) {
            // Default RijndaelManaged settings apply: 256-bit key, 128-bit block, CBC mode and
            // PKCS7 padding.
            var RetVal = new RijndaelManaged(); // a wrapper around the Rijndael symmetric encryption/decryption algorithm

            // derive a password from the password string and salt value
            PasswordDeriveBytes PasswordBytes = new PasswordDeriveBytes(_Password, Salt);
            // Key and IV come from one PasswordDeriveBytes stream, one after the other. The 32 key
            // bytes must be read before the 16 IV bytes, and Decrypt_Data must use the same order,
            // or the file will not decrypt.
            RetVal.Key = PasswordBytes.GetBytes(RetVal.KeySize / 8);
            RetVal.IV = PasswordBytes.GetBytes(RetVal.BlockSize / 8);

            var encryptor = RetVal.CreateEncryptor();

            // Padding always adds 1 to 16 bytes, so the output is the next multiple of 16 above
            // the input length. An empty input gives 16 bytes.
            return encryptor.TransformFinalBlock(DataToEncrypt, 0, DataToEncrypt.Length);
        }


        ///////////////////////////////////////////////////////////////////////////////
        // generalized decryption method.  
        ///////////////////////////////////////////////////////////////////////////////
        public static byte[] Decrypt_Data(byte[] EncryptedData) {
            // The RijndaelManaged class is a wrapper around the Rijndael
            // symmetric encryption/decryption algorithm and allows us to perform
            // the symmetric encryption.
            var RetVal = new RijndaelManaged();

            // derive a key from the password string and salt value
            PasswordDeriveBytes PasswordBytes = new PasswordDeriveBytes(_Password, Salt);
            // Must match the order in Encrypt_Data exactly: key first, then IV, from a new
            // derivation with the same password and salt.
            RetVal.Key = PasswordBytes.GetBytes(RetVal.KeySize / 8);
            RetVal.IV = PasswordBytes.GetBytes(RetVal.BlockSize / 8);

            // perform the actual decryption on the cypher string 
            var decryptor = RetVal.CreateDecryptor();

            // Throws CryptographicException if the input is not a multiple of 16 bytes or the
            // padding is wrong.
            return decryptor.TransformFinalBlock(EncryptedData, 0, EncryptedData.Length);
        }

        ///////////////////////////////////////////////////////////////////////////////
        // encrypt a string and save the encrypted results into a file
        ///////////////////////////////////////////////////////////////////////////////
        public static void SaveStringToEncryptedFile(string OutputFileName, string DataString) {
            // Written as UTF-8 with no byte-order mark, so the decrypted bytes decode directly as
            // UTF-8.
            byte[] Data = Encoding.UTF8.GetBytes(DataString);
            byte[] DataEncrypted = Encrypt_Data(Data);

            // Overwrites any file that already exists at this path.
            File.WriteAllBytes(OutputFileName, DataEncrypted);
        }

        /// <summary>
        /// Changing the salt or the password makes every dump file written before unreadable.
        /// </summary>
        static byte[] Salt = Encoding.ASCII.GetBytes("<SALT_PLACEHOLDER>");
        static byte[] _Password = Encoding.ASCII.GetBytes("<PASSWORD_PLACEHOLDER>");
    } // class Decryptor
} // namespace QuateTec
