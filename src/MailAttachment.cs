/*
 * Holds attachment content in memory, either raw bytes labelled application/octet-stream or UTF-8
 * text labelled text/html, and builds System.Net.Mail attachments from it.
 */
using System;
using System.Net.Mail;
using System.IO;
using System.Media;
using System.Text;

public class MailAttachment {

    private MemoryStream stream;
    private string filename;
    private string mediaType;
    
    public Stream Data {
        get {
            return stream;
        }
    }
    
    public string Filename {
        get {
            return filename;
        }
    }

    public string MediaType {
        get {
            return mediaType;
        }
    }
    
    /// <summary>
    /// Each read copies the buffer into a new stream, so every Attachment can be disposed without
    /// closing Data.
    /// </summary>
    public Attachment File {
        get {
            return new Attachment(new MemoryStream(stream.ToArray()), Filename, MediaType);                   
        }
    }
    
    public MailAttachment(Byte[] data, string filename) {
        stream = new MemoryStream(data);
        this.filename = filename;
        mediaType = "application/octet-stream";
    }
    
    public MailAttachment(string data, string filename) {
        stream = new MemoryStream(Encoding.UTF8.GetBytes(data));
        this.filename = filename;
        mediaType = "text/html";
    }
}
