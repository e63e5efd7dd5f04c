// Posts callbacks to the running page (./start.sh) the way Razorpay's checkout does, and reads
// what it recorded in MariaDB and wrote to the PG log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MySqlConnector;
using Xunit;

/// <summary>
/// Needs the site and MariaDB running; each test makes its own order id, so it reads only its own
/// rows, though all tests share one log file and Web.config.
/// </summary>
public class ResultUPIRazorPayTests
{
    const string Page = "http://127.0.0.1:8080/ResultUPIRazorPay.aspx?order_id=";
    /// <summary>
    /// Default key for Sign; the page accepts a signature only when it was made with the secret
    /// stored, encrypted, in the order's row.
    /// </summary>
    const string Secret = "SampleRazorpaySecret";
    // Secret encrypted once for CommonMethods.Decrypting under PG_DECRYPT_KEY of Web.config
    const string StoredSecret = "806plwoy4egQ7Pa2XbABU0SAUFJ204qum28eNe1+AZz2V/gLlXu6Z/7/IE7AvsB4";
    const string Db = "Server=127.0.0.1;Database=pg;User ID=pg;Password=pg";
    /// <summary>
    /// Four directories up from the test output folder, then src: the site's folder, which holds
    /// Web.config and the log files.
    /// </summary>
    static readonly string Src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src"));
    static readonly HttpClient Http = new HttpClient();

    static string NewOrder(string name)
    {
        // For NewOrder("success") this gives order_success_ followed by the first eight hex digits
        // of a new GUID.
        string order = "order_" + name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // Three values in column order: the order id, a pipe-separated request whose second and
        // fourth fields (TXN-order and 150.00) come back in the success HTML, and the encrypted
        // secret.
        Sql("INSERT INTO tblPGRazorpayRequest VALUES (@p0, @p1, @p2)", order,
            "UPI|TXN-" + order + "|buyer@upi|150.00|1234567890||amount=150.00|||||||||" + order, StoredSecret);
        return order;
    }

    static List<string[]> Sql(string sql, params object[] values)
    {
        using var connection = new MySqlConnection(Db);
        connection.Open();
        using var command = new MySqlCommand(sql, connection);
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        using var reader = command.ExecuteReader();
        var rows = new List<string[]>();
        while (reader.Read()) rows.Add(new[] { reader.GetString(0), reader.GetString(1), reader.GetString(2) });
        return rows;
    }

    static List<string[]> Recorded(string order) =>
        Sql("SELECT sStatus, sStatusDescription, sUPIPaymentId FROM tblPGBankResponse WHERE sBankRefNo = @p0", order);

    /// <summary>
    /// Lower-case hex HMAC-SHA256 of "order|payment", keyed with the ASCII bytes of the secret.
    /// </summary>
    static string Sign(string order, string payment, string secret = Secret) =>
        Convert.ToHexString(new HMACSHA256(Encoding.ASCII.GetBytes(secret)).ComputeHash(Encoding.ASCII.GetBytes(order + "|" + payment))).ToLower();

    static string Post(string order, params string[] fields)
    {
        var form = new Dictionary<string, string>();
        // Fields alternate name and value; a repeated name keeps its last value.
        for (int i = 0; i < fields.Length; i += 2) form[fields[i]] = fields[i + 1];
        string html = Http.PostAsync(Page + order, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        // Takes the text between the first '>' after divTransactionStatus and the next </div>,
        // which is the inner HTML of the status element.
        int start = html.IndexOf('>', html.IndexOf("divTransactionStatus")) + 1;
        return html.Substring(start, html.IndexOf("</div>", start) - start);
    }

    static string PostSigned(string order, string secret = Secret) =>
        Post(order, "razorpay_payment_id", "pay_1", "razorpay_order_id", order, "razorpay_signature", Sign(order, "pay_1", secret));

    /// <summary>
    /// Today's PG log, named by local date as LogWriter names it; the path assumes LOG_FOLDER is
    /// App_Data/Logs.
    /// </summary>
    static string Log() => File.ReadAllText(Path.Combine(Src, "App_Data/Logs/PG", DateTime.Now.ToString("yyyyMMdd") + ".log"));

    [Fact]
    public void SignedSuccessIsRecordedShownAndLogged()
    {
        string order = NewOrder("success");
        Assert.Equal("<p>Transaction Successful for Transaction Reference No: <b>TXN-" + order + "</b> Bank Reference No: <b>" + order + "</b> Amount: <b>150.00</b></p>", PostSigned(order));
        Assert.Equal(new[] { new[] { "SUCCESS", "Transcation Success", "pay_1" } }, Recorded(order));
        Assert.Contains("7_Page_Load_ProcessBankResponse1 | Payment_ID: pay_1 ::Process Order ID: " + order, Log());
    }

    [Fact]
    public void WrongSignatureIsRecordedAsFail()
    {
        string order = NewOrder("badsig");
        // A signature made with a different key still gets a row, recorded as FAIL with the same
        // description the page shows.
        Assert.Equal("<p>Transaction Failed: <b>Invalid signature passed</b></p>", PostSigned(order, "another secret"));
        Assert.Equal(new[] { new[] { "FAIL", "Invalid signature passed", "pay_1" } }, Recorded(order));
    }

    [Fact]
    public void GatewayErrorIsRecordedAsFailWithCodeDescriptionAndPaymentId()
    {
        string order = NewOrder("error");
        Post(order, "error[code]", "BAD_REQUEST_ERROR", "error[description]", "Payment failed",
            "error[metadata]", "{\"order_id\":\"" + order + "\",\"payment_id\":\"pay_err\"}");
        // Code and description are joined with " | ", and the payment id comes from the metadata
        // JSON.
        Assert.Equal(new[] { new[] { "FAIL", "BAD_REQUEST_ERROR | Payment failed", "pay_err" } }, Recorded(order));
    }

    [Fact]
    public void ErrorMetadataWithoutOrderIdFallsBackToQueryOrderId()
    {
        string order = NewOrder("fallback");
        Post(order, "error[code]", "E1", "error[description]", "Declined", "error[metadata]", "{\"payment_id\":\"\"}");
        // An empty payment_id is recorded as "0", and the order is still matched through the query
        // string.
        Assert.Equal(new[] { new[] { "FAIL", "E1 | Declined", "0" } }, Recorded(order));
    }

    [Fact]
    public void RepeatCallbackShowsOnlyTheStatus()
    {
        string order = NewOrder("repeat");
        PostSigned(order);
        // A second callback for the same order gets the already-processed notice and adds no row.
        Assert.Equal("<p>Transaction has been processed for Transaction Reference No: <b> TXN-" + order + " Bank Reference Number: <b> " + order + "</b></p>", PostSigned(order));
        Assert.Single(Recorded(order));
    }

    [Fact]
    public void PostWithoutFieldsShowsInProcessNotice()
    {
        Assert.Equal("<p><b>Transaction is in Process, Kindly check the status in Funds Report/Funds View !!! </b></p>", Post(NewOrder("empty")));
    }

    [Fact]
    public void UnknownOrderShowsInProcessAndLogsException()
    {
        // With no request row, the page logs the IndexOutOfRangeException and shows the in-process
        // notice.
        Assert.Equal("<p><b>Transaction is in Process, Kindly check the status in Funds Report/Funds View !!! </b></p>", PostSigned("order_unknown_" + Guid.NewGuid().ToString("N")));
        Assert.Contains("Page_Load | System.IndexOutOfRangeException", Log());
    }

    [Fact]
    public void WebhookModeShowsInProcessAndRecordsNothing()
    {
        // Web.config is rewritten in place and restored in finally, so a failed assertion still
        // leaves the webhook setting OFF.
        string config = Path.Combine(Src, "Web.config"), original = File.ReadAllText(config);
        string order = NewOrder("webhook");
        try
        {
            File.WriteAllText(config, original.Replace("\"PG_RAZORPAY_WEBHOOK\" value=\"OFF\"", "\"PG_RAZORPAY_WEBHOOK\" value=\"ON\""));
            Thread.Sleep(3000); // Mono restarts the application when Web.config changes
            // In webhook mode the callback shows the reference numbers but records nothing.
            Assert.Equal("<p>Your Transaction Reference No: TXN-" + order + " Bank Reference No: " + order + "<b> is in Process, Kindly check the status in Funds Report/Funds View !!! </b></p>", PostSigned(order));
            Assert.Empty(Recorded(order));
        }
        finally
        {
            File.WriteAllText(config, original);
            // Waits for the restart again before other tests post to the page.
            Thread.Sleep(3000);
        }
    }
}
