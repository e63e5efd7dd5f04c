/*
 * Exposes gateway settings from appSettings and the PG connection-string name, and looks up
 * message texts: GetMsgCodeValue creates a Database from that name on each call and runs
 * stp_PGGetMsgCodeValue with the code as its only parameter.
 */
using System;
using System.Configuration;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.GenericBL
{
    public static class PGConfigManager
    {
        public static string PG_UPIRAZORPAY_SECRET { get { return ConfigurationManager.AppSettings["PG_UPIRAZORPAY_SECRET"]; } }
        /// <summary>
        /// The tests switch this between OFF and ON in Web.config.
        /// </summary>
        public static string PG_RAZORPAY_WEBHOOK { get { return ConfigurationManager.AppSettings["PG_RAZORPAY_WEBHOOK"]; } }
    }

    public static class GenericConfigManager
    {
        /// <summary>
        /// Name of the PG connection string in Web.config
        /// </summary>
        public static string PG_CONN_STRING { get { return "PGConnString"; } }
    }

    public static class MsgManager
    {
        /// <summary>
        /// Message text for a code, from the message table
        /// </summary>
        public static string GetMsgCodeValue(string sMsgCode)
        {
            Database dbCommon = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
            DataSet dsMessage = dbCommon.ExecuteDataSet("stp_PGGetMsgCodeValue", sMsgCode);
            // No rows gives an empty string; with several rows only the first is used, and a null
            // sMsgValue also becomes empty.
            return dsMessage.Tables[0].Rows.Count > 0 ? Convert.ToString(dsMessage.Tables[0].Rows[0]["sMsgValue"]) : string.Empty;
        }
    }
}
