using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TViewService {
    public class TViewEncryption {
        const string initVector = "pemgail9uzpgzl88";
        // This constant is used to determine the keysize of the encryption algorithm
        const int keysize = 256;
        const string passPhrase = "";


        public string CipherText { get; private set; }

        public TViewEncryption(string clearText) {
            byte[] initVectorBytes = Encoding.UTF8.GetBytes(initVector);
            byte[] clearTextBytes = Encoding.UTF8.GetBytes(clearText);

            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);
            byte[] keyBytes = password.GetBytes(keysize / 8);

            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;

            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

            MemoryStream memStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(memStream, encryptor, CryptoStreamMode.Write);

            cryptoStream.Write(clearTextBytes, 0, clearTextBytes.Length);
            cryptoStream.FlushFinalBlock();

            byte[] cipherTextBytes = memStream.ToArray();
            memStream.Close();
            cryptoStream.Close();

            CipherText = Convert.ToBase64String(cipherTextBytes);
        }
    }

    public class TViewDecryption {
        const string initVector = "pemgail9uzpgzl88";
        // This constant is used to determine the keysize of the encryption algorithm
        const int keysize = 256;
        const string passPhrase = "";

        public string ClearText { get; private set; }

        public TViewDecryption(string cipherText) {
            byte[] initVectorBytes = Encoding.UTF8.GetBytes(initVector);
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, null);
            byte[] keyBytes = password.GetBytes(keysize / 8);

            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;

            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

            MemoryStream memStream = new MemoryStream(cipherTextBytes);
            CryptoStream cryptoStream = new CryptoStream(memStream, decryptor, CryptoStreamMode.Read);

            cipherTextBytes = new byte[cipherTextBytes.Length];
            int decryptedByteCount = 0;
            int bytesRead;
            while ((bytesRead = cryptoStream.Read(cipherTextBytes, decryptedByteCount, cipherTextBytes.Length - decryptedByteCount)) > 0) {
                decryptedByteCount += bytesRead;
            }
            memStream.Close();
            cryptoStream.Close();

            ClearText = Encoding.UTF8.GetString(cipherTextBytes, 0, decryptedByteCount);
        }
    }

    public class SMTPEmailConfig {
        public string SMTPClient { get; set; } = "";
        public string EmailPort { get; set; } = "";
        public string CredentialEmail { get; set; } = "";
        public string CredentialPassword { get; set; } = "";
        public bool EnableTls { get; set; } = true;
        public TempUnit EmailTempUnit { get; set; } = TempUnit.F;
        public PressureUnit EmailPressureUnit { get; set; }
        public string GlobalEmailNote { get; set; } = "";

        /// <summary>
        /// Alarm email dedup window in hours. When <see cref="DedupEnabled"/> is
        /// true, an AlarmStart email for the same (device, alarmType) is
        /// suppressed while an earlier one for that combination was sent within
        /// this many hours.
        /// </summary>
        public int DedupWindowHours { get; set; } = 24;

        /// <summary>
        /// Global on/off toggle for alarm email dedup. When false, every
        /// AlarmStart sends a fresh email regardless of any recent send for the
        /// same (device, alarmType).
        /// </summary>
        public bool DedupEnabled { get; set; }
    }
}
