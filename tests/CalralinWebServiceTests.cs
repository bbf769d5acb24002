/*
 * Tests the Calralin web service end to end: its XML, DataSet and string results for client 1 and
 * for one stored person, and, in three tests, that the XML also lands as the newest file under
 * strPath and, base64-encoded, in the newest mail. One test goes over HTTP SOAP to the host on
 * port 8080, and one reaches a private method through reflection. The rest call a
 * CalralinWebService instance directly. The file writer and the mail attachment class are checked
 * on their own.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Xml;
using Calralin;
using Xunit;

// Runs on the rows of data.sql, which ./start.sh test loads, with the database, the SQL Server stand-in,
// the mail server and the host that it starts.
public class CalralinWebServiceTests
{
    /// <summary>
    /// Maildir folder whose newest file is taken as the mail just sent.
    /// </summary>
    private const string Maildir = "/tmp/calralin/mail/new";
    private readonly CalralinWebService service = new CalralinWebService();
    /// <summary>
    /// The credentials come from the same app config the service reads, and the wrong-password test
    /// relies on the configured password not being "wrong".
    /// </summary>
    private readonly string username = ConfigurationManager.AppSettings["FideUsername"];
    private readonly string password = ConfigurationManager.AppSettings["FidePassword"];

    /// <summary>
    /// The XPath searches from the document root, so card rows are found at any depth, such as
    /// inside a SOAP body, and come back in document order.
    /// </summary>
    private static string[] CardNumbers(XmlNode xml)
    {
        return xml.SelectNodes("//DigicardRow/CardNumber").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
    }

    private static FileInfo Newest(string folder)
    {
        // Last throws if the folder is empty, so each check needs at least one file already
        // written there.
        return new DirectoryInfo(folder).GetFiles().OrderBy(f => f.LastWriteTimeUtc).Last();
    }

    // The XML lands as a file in strPath and, attached, in the newest mail.
    private static void AssertSavedAndMailed(XmlElement xml)
    {
        FileInfo saved = Newest(ConfigurationManager.AppSettings["strPath"]);
        XmlDocument file = new XmlDocument();
        file.Load(saved.FullName);
        Assert.Equal(xml.Name, file.DocumentElement.Name);
        Assert.Equal(xml.InnerXml, file.DocumentElement.InnerXml);
        // Line breaks are stripped because the mail's base64 body is wrapped over several lines,
        // and only once joined does it contain the one-line base64 of the saved file.
        string mail = File.ReadAllText(Newest(Maildir).FullName).Replace("\r", "").Replace("\n", "");
        Assert.Contains("filename=" + saved.Name, mail);
        Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(saved.FullName)), mail);
    }

    [Fact]
    public void DigicardXML_over_SOAP_returns_the_configured_clients_cards_saves_and_mails_them()
    {
        string ns = " http://webservice.example/calralin/";
        WebClient client = new WebClient();
        client.Headers["Content-Type"] = "text/xml; charset=utf-8";
        client.Headers["SOAPAction"] = "\"" + ns + "DigicardXML\"";
        string response = client.UploadString("http://127.0.0.1:8080/CalralinWebService.asmx",
            "<Envelope xmlns='http://schemas.xmlsoap.org/soap/envelope/'><Body><DigicardXML xmlns='" + ns + "'><username>" + username
            + "</username><password>" + password + "</password><ClientID>1</ClientID></DigicardXML></Body></Envelope>");
        XmlDocument xml = new XmlDocument();
        xml.LoadXml(response);
        // The method's result is the first CalralinWS element inside the response envelope.
        XmlElement result = (XmlElement)xml.GetElementsByTagName("CalralinWS")[0];
        Assert.Equal(new[] { "1001", "1002" }, CardNumbers(result));
        AssertSavedAndMailed(result);
    }

    [Fact]
    public void DigicardXML_with_a_wrong_password_returns_an_empty_document_saves_and_mails_it()
    {
        XmlDocument xml = service.DigicardXML(username, "wrong", 1);
        Assert.Equal("<CalralinDigicard />", xml.OuterXml);
        AssertSavedAndMailed(xml.DocumentElement);
    }

    [Fact]
    public void DigicardXMLDiferencial_returns_the_unsent_cards_once()
    {
        XmlDocument first = service.DigicardXMLDiferencial(username, password, 1);
        Assert.Equal(new[] { "1001", "1002" }, CardNumbers(first));
        AssertSavedAndMailed(first.DocumentElement);
        // The second call for the same client must find no cards, so the order of the two calls
        // matters.
        Assert.Empty(CardNumbers(service.DigicardXMLDiferencial(username, password, 1)));
    }

    [Fact]
    public void DigicardDSFull_returns_the_cards_as_the_table_DigicardRow()
    {
        DataSet ds = service.DigicardDSFull(username, password, 1);
        // Rows are compared in table order, and the cast needs CardNumber to hold a string.
        Assert.Equal(new[] { "1001", "1002" }, ds.Tables["DigicardRow"].Rows.Cast<DataRow>().Select(r => (string)r["CardNumber"]));
    }

    [Fact]
    public void VDO3SyncDataAccessSPCF_returns_a_reader_that_reads_the_rows()
    {
        // The method is private, so it is found by reflection. Its arguments are a procedure name,
        // an array of name and value pairs, and a third string passed empty.
        MethodInfo method = typeof(CalralinWebService).GetMethod("VDO3SyncDataAccessSPCF", BindingFlags.NonPublic | BindingFlags.Instance);
        // Only the first row is read, and the using block closes the reader afterwards.
        using (SqlDataReader reader = (SqlDataReader)method.Invoke(service, new object[] { "Calralin_Digicard_Full", new[,] { { "@ClientID", "1" } }, "" }))
        {
            Assert.True(reader.Read());
            Assert.Equal("1001", reader["CardNumber"]);
        }
    }

    [Fact]
    public void Verification_Request_verifies_only_a_stored_persons_exact_data()
    {
        string verified = service.Verification_Request(username, password, "Ana", "Pérez", "F", "Calle 1", "1000", "1980-01-02", "20111222");
        // The result is a string, not an XmlDocument, and its XML declaration uses single quotes.
        Assert.StartsWith("<?xml version='1.0' encoding='ISO-8859-1'?><CalralinWS>", verified);
        Assert.Contains("<IDNumber>20111222</IDNumber>", verified);
        Assert.Contains("<Verified>1</Verified>", verified);
        // The same data with the accent dropped from the surname must give Verified 0, so the
        // match compares characters exactly.
        Assert.Contains("<Verified>0</Verified>", service.Verification_Request(username, password, "Ana", "Perez", "F", "Calle 1", "1000", "1980-01-02", "20111222"));
    }

    [Fact]
    public void VDO3XML2File_appends_a_line_or_replaces_the_file()
    {
        // GetTempFileName creates an empty file, so the first call already appends to an existing
        // file.
        string path = Path.GetTempFileName();
        service.VDO3XML2File(path, "one");
        service.VDO3XML2File(path, "two");
        Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(path));
        // With true as the third argument, the contents are replaced instead of appended.
        service.VDO3XML2File(path, "three", true);
        Assert.Equal(new[] { "three" }, File.ReadAllLines(path));
    }

    [Fact]
    public void MailAttachment_is_octet_stream_from_bytes_and_html_from_a_string()
    {
        var cases = new[] { Tuple.Create(new MailAttachment(new byte[] { 1, 2, 3 }, "a.bin"), "application/octet-stream", new byte[] { 1, 2, 3 }),
                            Tuple.Create(new MailAttachment("<p>hí</p>", "b.html"), "text/html", new byte[] { 60, 112, 62, 104, 195, 173, 60, 47, 112, 62 }) };
        foreach (var c in cases)
        {
            System.Net.Mail.Attachment file = c.Item1.File;
            Assert.Equal(c.Item2, file.ContentType.MediaType);
            Assert.Equal(c.Item1.Filename, file.Name);
            MemoryStream content = new MemoryStream();
            // CopyTo reads from the stream's current position, so this needs File to hand back a
            // stream not yet read.
            file.ContentStream.CopyTo(content);
            Assert.Equal(c.Item3, content.ToArray());
        }
    }
}
