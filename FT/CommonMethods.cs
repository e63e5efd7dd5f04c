using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Security.Cryptography;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.iNetNet
{
    public static class CommonMethods
    {
        /// <summary>
        /// Decrypts a stored value: base64 of a 16-byte IV followed by the AES-CBC cipher text,
        /// under the base64 key PG_DECRYPT_KEY of Web.config
        /// </summary>
        public static string Decrypting(string strCipherText)
        {
            byte[] arrData = Convert.FromBase64String(strCipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(ConfigurationManager.AppSettings["PG_DECRYPT_KEY"]);
                byte[] arrIV = new byte[16];
                Array.Copy(arrData, arrIV, 16);
                aes.IV = arrIV;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return System.Text.Encoding.UTF8.GetString(decryptor.TransformFinalBlock(arrData, 16, arrData.Length - 16));
                }
            }
        }

        /// <summary>
        /// Records the bank response with the requested parameters and returns the customer's status HTML.
        /// strReserved is passed as "" by its caller and not used.
        /// </summary>
        public static string ProcessBankResponse(string strPage, string strRequestedParameters, NameValueCollection nvcResponse, string strReserved)
        {
            Database dbCommon = DatabaseFactory.CreateDatabase(FT.GenericBL.GenericConfigManager.PG_CONN_STRING, true);
            dbCommon.ExecuteDataSet("stp_PGSaveBankResponse", nvcResponse["BankRefNo"], nvcResponse["TxnRefNo"], nvcResponse["Amount"],
                nvcResponse["ResponseTime"], nvcResponse["Status"], nvcResponse["StatusDescription"], nvcResponse["VPABuyer"],
                nvcResponse["AccountNo"], nvcResponse["UPIPaymentId"], strRequestedParameters);
            FT.LogWriter.WriteLog(strPage, "ProcessBankResponse", "Recorded TxnRefNo: " + nvcResponse["TxnRefNo"] + " :: Status: " + nvcResponse["Status"], "PG");
            if (nvcResponse["Status"] == "SUCCESS")
            {
                return "<p>Transaction Successful for Transaction Reference No: <b>" + nvcResponse["TxnRefNo"] + "</b> Bank Reference No: <b>" + nvcResponse["BankRefNo"] + "</b> Amount: <b>" + nvcResponse["Amount"] + "</b></p>";
            }
            return "<p>Transaction Failed: <b>" + nvcResponse["StatusDescription"] + "</b></p>";
        }
    }
}
