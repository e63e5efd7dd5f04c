/*
 * Handles the callback Razorpay posts back after a UPI payment attempt and writes the outcome into
 * divTransactionStatus. Page_Load reads the order_id query value and sorts the posted form into a
 * success callback, an error callback or an invalid one. For either callback it loads the stored
 * request record and secret through GetRazorpayRequest, which also sets strTransProcessed when the
 * record has already been handled. A success callback is then checked by recomputing its
 * HMAC-SHA256 signature. Unprocessed transactions go to ProcessBankResponse when the webhook
 * setting is OFF; otherwise they are only reported as in process.
 */
using System;
using System.Data;
using FT.PG;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Profile;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;

public partial class PaymentGateway_ResultUPIRazorPay : System.Web.UI.Page
{
    /// <summary>
    /// Receives the result HTML from every path through Page_Load, including the catch block.
    /// </summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl divTransactionStatus;

    /// <summary>
    /// Starts as the configured secret, but GetRazorpayRequest replaces it with the decrypted
    /// stored secret whenever it finds a record. Signature checks therefore use the stored value
    /// only after that lookup has run.
    /// </summary>
    public string strRazorUPISecret=FT.GenericBL.PGConfigManager.PG_UPIRAZORPAY_SECRET;
    /// <summary>
    /// Only the exact value "OFF" makes this page call ProcessBankResponse itself. Any other value
    /// shows the in-process message instead.
    /// </summary>
    public string strRazorWebHook = FT.GenericBL.PGConfigManager.PG_RAZORPAY_WEBHOOK;
    /// <summary>
    /// Holds "0" until GetRazorpayRequest finds rows in the second result table, which sets it to
    /// "1". Page_Load uses it to choose between processing the transaction and only reporting it.
    /// </summary>
    public string strTransProcessed = "0";
    // Shown when the callback is unusable or its handling fails
    private const string strInProcessMessage = "<p><b>Transaction is in Process, Kindly check the status in Funds Report/Funds View !!! </b></p>";

    #region protected properties
    /// <summary>
    /// Function to return Profile object
    /// </summary>
    protected DefaultProfile Profile
    {
        get
        {
            // A direct cast, so a profile of another type throws InvalidCastException rather than
            // returning null.
            return ((DefaultProfile)Context.Profile);
        }
    }

    /// <summary>
    /// Function to return Application Type of global.asax
    /// </summary>
    protected ASP.global_asax ApplicationInstance
    {
        get
        {
            // A direct cast, so it throws if the running application object is not the global.asax
            // type.
            return ((ASP.global_asax)Context.ApplicationInstance);
        }
    }

    #endregion

    /// <summary>
    /// Get and verify the response from Razorpay
    /// and update the status of the transaction
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "Page_Load", "Result UPI RazorPay Start ", "PG");
            bool isSignatureVerify = false;
            string sBankResponseMessage = string.Empty;
            string sBankResponseStatus = string.Empty;
            string strResponseString = string.Empty;
            string[] arrRequestQuery = null;
            string strRequestedParameters = string.Empty;
            string strErrorStatus = string.Empty;
            string strRazorpayPaymentID = string.Empty;
            string strRazorpayOrderID = string.Empty;
            string strOrderID = string.Empty;
            // This session value is replaced by the database record in both callback branches. The
            // invalid-response branch never reads it.
            strResponseString = Convert.ToString(Session["ResponseString"]);
            strOrderID = Convert.ToString(Request.QueryString["order_id"]);
            FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "Page_Load", "Razorpay order_id in Query parameter: " + strOrderID , "PG");
            // An empty order_id query value skips all handling, and the page is left without any
            // status text. A missing one throws and ends in the catch below.
            if (strOrderID.Length > 0)
            {
                Dictionary<string, string> attributes =
                new Dictionary<string, string>();
                // A success callback is recognised only when all three fields are present. A
                // partial set falls through to the error or invalid checks.
                if (Request.Form.AllKeys.Contains("razorpay_payment_id") && Request.Form.AllKeys.Contains("razorpay_order_id") && Request.Form.AllKeys.Contains("razorpay_signature"))
                {
                    attributes.Add("razorpay_payment_id", Convert.ToString(Request.Form["razorpay_payment_id"]));
                    attributes.Add("razorpay_order_id", Convert.ToString(Request.Form["razorpay_order_id"]));
                    attributes.Add("razorpay_signature", Convert.ToString(Request.Form["razorpay_signature"]));
                    strRazorpayPaymentID = Convert.ToString(Request.Form["razorpay_payment_id"]);
                    strRazorpayOrderID = Convert.ToString(Request.Form["razorpay_order_id"]);
                    // This lookup must run before verifyPaymentSignature because it loads the
                    // secret that the check uses.
                    strResponseString = GetRazorpayRequest(strRazorpayOrderID);
                    // The stored request is a pipe-separated record. Index 1 is the transaction
                    // reference, 2 the buyer VPA, 3 the amount, 4 the account number, 6 the
                    // original request parameters and 15 the gateway order id. A record with fewer
                    // than 16 fields throws, and the outer catch logs it and shows the in-process text.
                    arrRequestQuery = strResponseString.Split('|');
                    strRequestedParameters = arrRequestQuery[6].Trim();
                    isSignatureVerify = verifyPaymentSignature(attributes);

                    FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "1_Page_Load_RazorpayResponse", "Payment_ID: " + Convert.ToString(Request.Form["razorpay_payment_id"]) + " ::razorpay Order ID: " + Convert.ToString(Request.Form["razorpay_order_id"]) + " ::Order ID from DB: " + arrRequestQuery[15].Trim() + " :: Signature: " + Convert.ToString(Request.Form["razorpay_signature"]), "PG");
                    FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "2_Page_Load", "OrderID: " + strRazorpayOrderID+ " :: StoredDetails: " + strResponseString , "PG");
                    FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "3_Page_Load_RazorpayResponse", "Payment_ID: " + Convert.ToString(Request.Form["razorpay_payment_id"]) + " ::razorpay Order ID: " + Convert.ToString(Request.Form["razorpay_order_id"]) + " ::Session Order ID: " + arrRequestQuery[15].Trim()+" :: Signature Verified: "+ isSignatureVerify, "PG");
                    // The order id from the stored record must match the posted razorpay_order_id.
                    // Only then does the signature result decide between SUCCESS and FAIL.
                    if (arrRequestQuery != null && arrRequestQuery.Length > 0 && arrRequestQuery[15].Trim() == strRazorpayOrderID.Trim())
                    {
                        if (isSignatureVerify)
                        {
                            sBankResponseStatus = "SUCCESS";
                            sBankResponseMessage = "Transcation Success";
                        }
                        else
                        {
                            sBankResponseStatus = "FAIL";
                            sBankResponseMessage = "Invalid signature passed";
                        }
                    }
                    else
                    {
                        sBankResponseStatus = "FAIL";
                        sBankResponseMessage = "Invalid Order ID";
                    }
                    FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "4_Page_Load_RazorpayResponse", "Payment_ID: " + Convert.ToString(Request.Form["razorpay_payment_id"]) + " ::razorpay Order ID: " + strRazorpayOrderID.Trim() + " ::Session Order ID: " + arrRequestQuery[15].Trim() + " :: Signature Verified: " + isSignatureVerify + " :: TransactionStatus: " + sBankResponseStatus + sBankResponseMessage+ " :: strTransProcessed:"+ strTransProcessed, "PG");
                }
                else if (Request.Form.AllKeys.Contains("error[code]") && Request.Form.AllKeys.Contains("error[description]") && Request.Form.AllKeys.Contains("error[metadata]"))
                {
                    // Code and description are joined with " | ". For example, code C and
                    // description D give "C | D". The payment id stays "0" unless the metadata
                    // below supplies one.
                    sBankResponseMessage = Convert.ToString(Request.Form["error[code]"]) + " | " + Convert.ToString(Request.Form["error[description]"]);
                    sBankResponseStatus = "FAIL";
                    strRazorpayPaymentID = "0";
                    FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "5_1_Page_Load", "Error: " + sBankResponseMessage + " :: Order ID: " + strRazorpayOrderID + " :: Metadata: " + Convert.ToString(Request.Form["error[metadata]"]) + " ", "PG");

                    string strMetadata = Convert.ToString(Request.Form["error[metadata]"]);
                    // error[metadata] must be valid JSON, otherwise JObject.Parse throws and the
                    // page shows the in-process text. The order id falls back to the order_id query
                    // value when the metadata has none.
                    JObject joMetadataObject = JObject.Parse(strMetadata);
                    if (joMetadataObject.ContainsKey("order_id") && Convert.ToString(joMetadataObject["order_id"]).Length > 0)
                    {
                        strRazorpayOrderID = Convert.ToString(joMetadataObject["order_id"]);
                    }
                    else
                    {
                        strRazorpayOrderID = strOrderID;
                    }
                    if (joMetadataObject.ContainsKey("payment_id") && Convert.ToString(joMetadataObject["payment_id"]).Length > 0)
                    {
                        strRazorpayPaymentID = Convert.ToString(joMetadataObject["payment_id"]);
                    }
                    // The record is found by the order id taken from the metadata or the query
                    // string, not from a posted razorpay_order_id.
                    strResponseString = GetRazorpayRequest(strRazorpayOrderID);
                    arrRequestQuery = strResponseString.Split('|');
                    strRequestedParameters = arrRequestQuery[6].Trim();
                     FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "5_2_Page_Load", "Error: " + sBankResponseMessage.Replace("'", "") + " :: Order ID: " + strRazorpayOrderID + " :: strTransProcessed:" + strTransProcessed, "PG");
                }
                else
                {
                    // With no recognised callback shape, no database lookup happens, so
                    // arrRequestQuery stays null. strErrorStatus is set to "Invalid", which sends
                    // the display to the in-process message.
                    sBankResponseStatus = "FAIL";
                    sBankResponseMessage = "Invalid response object passed";
                    strRazorpayPaymentID = "0";
                    strErrorStatus = "Invalid";
                    FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "6_Page_Load", "error: " + sBankResponseMessage + " ", "PG");
                }

                // Processing happens only for a recognised callback whose record has not been
                // marked processed by GetRazorpayRequest.
                if (arrRequestQuery != null && arrRequestQuery.Length > 0 && strErrorStatus.Length == 0 && strTransProcessed == "0")
                {

                    //Re-Send request for Processing to Bank Processing page
                    NameValueCollection nvc_ResponseData = new NameValueCollection();
                    // Apart from status, description and payment id, every value sent on is taken
                    // from the stored record rather than from the posted form.
                    nvc_ResponseData.Add("BankRefNo", arrRequestQuery[15].Trim());
                    nvc_ResponseData.Add("TxnRefNo", arrRequestQuery[1].Trim());
                    nvc_ResponseData.Add("Amount", arrRequestQuery[3].Trim());
                    // DateTime.Now is formatted with the current culture, so the text layout
                    // depends on server settings.
                    nvc_ResponseData.Add("ResponseTime", Convert.ToString(DateTime.Now));
                    nvc_ResponseData.Add("Status", sBankResponseStatus);
                    // Apostrophes are removed from the description before it is passed on.
                    nvc_ResponseData.Add("StatusDescription", sBankResponseMessage.Replace("'", ""));
                    nvc_ResponseData.Add("VPABuyer", arrRequestQuery[2].Trim());
                    nvc_ResponseData.Add("AccountNo", arrRequestQuery[4].Trim());
                    nvc_ResponseData.Add("UPIPaymentId", strRazorpayPaymentID);
                    
                    // On the error-callback path isSignatureVerify is still false and no
                    // razorpay_order_id was posted, so this check always yields FAIL there. The
                    // collection above already holds the earlier status.
                    if (arrRequestQuery[15].Trim() == strRazorpayOrderID.Trim() && isSignatureVerify != false && nvc_ResponseData["BankRefNo"] == strRazorpayOrderID.Trim()  && strRazorpayOrderID== Convert.ToString(Request.Form["razorpay_order_id"]))
                    {
                        sBankResponseStatus = "SUCCESS";
                        sBankResponseMessage = "Transcation Success";
                    }
                    else
                    {
                        sBankResponseStatus = "FAIL";
                        sBankResponseMessage = "Invalid Order ID";
                    }
                    FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "7_Page_Load_ProcessBankResponse1", "Payment_ID: " + Convert.ToString(Request.Form["razorpay_payment_id"]) + " ::Process Order ID: " + nvc_ResponseData["BankRefNo"] + " ::razorpay Order ID: " + strRazorpayOrderID.Trim() + " ::Order ID from DB: " + arrRequestQuery[15].Trim() + " :: Signature Verified: " + isSignatureVerify + " :: TransactionStatus: " + sBankResponseStatus + sBankResponseMessage, "PG");

                    if (strRazorWebHook == "OFF")
                    {
                        // ProcessBankResponse receives the original request parameters (field 6 of
                        // the record) together with the response collection, and its returned HTML
                        // becomes the page content.
                        divTransactionStatus.InnerHtml = FT.iNetNet.CommonMethods.ProcessBankResponse("ResultUPIRazorPay.aspx", strRequestedParameters, nvc_ResponseData,"");
                    }
                    else
                    {

                        // This shows the transaction and bank references from the stored record
                        // without processing anything here.
                        divTransactionStatus.InnerHtml = "<p>Your Transaction Reference No: " + arrRequestQuery[1].Trim() + " Bank Reference No: " + arrRequestQuery[15].Trim() + "<b> is in Process, Kindly check the status in Funds Report/Funds View !!! </b></p>";
                    }
                    FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "8_Page_Load_ProcessBankResponse2", "Transaction Processed For Payment_ID: " + Convert.ToString(Request.Form["razorpay_payment_id"]) + " ::Process Order ID: " + nvc_ResponseData["BankRefNo"] + " ::razorpay Order ID: " + strRazorpayOrderID.Trim() + " ::Session Order ID: " + arrRequestQuery[15].Trim() + " :: Signature Verified: " + isSignatureVerify + " :: TransactionStatus: " + sBankResponseStatus + sBankResponseMessage, "PG");
                }
                else if (strErrorStatus.Length > 0 && strErrorStatus == "Invalid")
                {
                    divTransactionStatus.InnerHtml = strInProcessMessage;
                }
                else if (strTransProcessed != "0")
                {
                    // Reached when the record was already marked processed. The page only reports
                    // the result and does not call ProcessBankResponse again. The failed text is
                    // the default, and SUCCESS from the callback branch switches it.
                    string sDetails = "<p>Transaction Failed for Transaction Reference No: <b> " + arrRequestQuery[1].Trim() + " Bank Reference Number: <b> " + arrRequestQuery[15].Trim() + "</b></p>";
                    if (sBankResponseStatus == "SUCCESS")
                    {
                        sDetails = "<p>Transaction has been processed for Transaction Reference No: <b> " + arrRequestQuery[1].Trim() + " Bank Reference Number: <b> " + arrRequestQuery[15].Trim() + "</b></p>";
                    }
                    divTransactionStatus.InnerHtml = sDetails;
                }
                else
                {
                    // The message text comes from MsgManager under code A5.
                    divTransactionStatus.InnerHtml = FT.GenericBL.MsgManager.GetMsgCodeValue("A5");
                    FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "9_Page_Load", "error: Response Not Received, Check Reconcilation", "PG");
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, such as a short record, malformed metadata JSON or a missing query
            // value, is logged in full. The user sees only the in-process text.
            FT.LogWriter.WriteLog("ResultUPIRazorPay.aspx", "Page_Load", ex.ToString(), "PG");
            divTransactionStatus.InnerHtml = strInProcessMessage;
        }

    }

    /// <summary>
    /// The dictionary must contain all three keys; a missing one throws KeyNotFoundException. The
    /// payload is the order id, a pipe, then the payment id. For example, "order_1" and "pay_2"
    /// give "order_1|pay_2".
    /// </summary>
    public bool verifyPaymentSignature(Dictionary<string, string> attributes)
    {
        /*Verifying Signature*/
        string signature = attributes["razorpay_signature"];
        string orderId = attributes["razorpay_order_id"];
        string paymentId = attributes["razorpay_payment_id"];
        string payload = String.Format("{0}|{1}", orderId, paymentId);

        return verifySignature(payload, signature, strRazorUPISecret);
    }

    private static bool verifySignature(string payload, string expectedSignature, string secret)
    {
        string actualSignature = getActualSignature(payload, secret);

        // String.Equals is ordinal and case-sensitive, so the posted signature must match the
        // lowercase hex digest exactly.
        return actualSignature.Equals(expectedSignature);
    }

    /// <summary>
    // Get Actual RazorPay signature Value Using Payload and Secret 
    /// </summary>
    private static string getActualSignature(string payload, string secret)
    {
        // The secret becomes the HMAC key, and the payload bytes are hashed with HMAC-SHA256.
        byte[] secretBytes = StringEncode(secret);

        using (HMACSHA256 hashHmac = new HMACSHA256(secretBytes))
        {
            byte[] hashBytes = StringEncode(payload);
            return HashEncode(hashHmac.ComputeHash(hashBytes));
        }
    }

    /// <summary>
    // Get Encoded Value for Payload and Secret
    /// </summary>
    private static byte[] StringEncode(string text)
    {
        // ASCIIEncoding turns each non-ASCII character into '?', so such characters in the secret
        // or payload change the digest.
        var encoding = new ASCIIEncoding();
        return encoding.GetBytes(text);
    }

    /// <summary>
    // Get Hash Values for payload and Secret
    /// </summary>
    private static string HashEncode(byte[] hash)
    {
        // BitConverter writes dash-separated uppercase hex pairs. For example, bytes 0xAB, 0x01
        // give "AB-01", which becomes "ab01".
        return BitConverter.ToString(hash).Replace("-", "").ToLower();
    }


    /// <summary>
    /// Get and Update Request strings 
    /// </summary>

    public string GetRazorpayRequest(string strOrderID)
    {
        string strResult = string.Empty;
        try
        {
            // The stored procedure takes the order id as its only parameter. It is expected to
            // return one table with the request record and secret and a second table whose rows
            // mark the transaction as processed.
            Database dbCommon = DatabaseFactory.CreateDatabase(FT.GenericBL.GenericConfigManager.PG_CONN_STRING, true);
            DataSet dsUpiData = dbCommon.ExecuteDataSet("stp_PGGetRazorpayRequest", strOrderID);
            if (dsUpiData.Tables[0].Rows.Count > 0)
            {
                strResult = Convert.ToString(dsUpiData.Tables[0].Rows[0]["sRequestQuery"]);
                string strUPIRazorpaySecret = Convert.ToString(dsUpiData.Tables[0].Rows[0]["sMemberPassword"]);
                // Decrypting the stored secret replaces the instance field, so later signature
                // checks on this page use this value.
                strRazorUPISecret = FT.iNetNet.CommonMethods.Decrypting(strUPIRazorpaySecret);

            }
            // Reading Tables[1] throws if only one table comes back. That exception is caught
            // below, and whatever strResult already holds is returned.
            if (dsUpiData.Tables[0].Rows.Count > 0 && dsUpiData.Tables[1].Rows.Count > 0)
            {
                strTransProcessed = "1";
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("ResultUPIRazorPay.aspx.cs", "GetRazorpayRequest", ex.ToString());
        }
        // Returns an empty string when no row is found or the lookup fails early. The caller's
        // split then gives a single field, and indexing field 6 throws in Page_Load.
        return strResult;
    }
}
