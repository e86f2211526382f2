/*
 * Sends mail over SMTP, either as an S/MIME-signed message when a certificate and a password file
 * exist for the sender, or otherwise as a plain HTML message, and can also post a chat message as
 * JSON to a web endpoint. SendMail is the entry point: it looks for the sender's .pfx and .pwd
 * files, tries SendSignedMail, and falls back to the unsigned path when that returns false. Both
 * paths read the same server, port, SSL, login and password fields, which the properties expose.
 * Each step is reported through writeToLogFile.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using WelraNex;
using Newtonsoft.Json;

namespace elements
{
  public class clsMail
  {
    public string SMTPServer
    {
      get
      {
        return csSMTPServer;
      }
      set
      {
        csSMTPServer = value;
      }
    }
    public int Port
    {
      get
      {
        return ciPort;
      }
      set
      {
        ciPort = value;
      }
    }
    public bool SSL
    {
      get
      {
        return cbSSL;
      }
      set
      {
        cbSSL = value;
      }
    }
    public string Login
    {
      get
      {
        return csLogin;
      }
      set
      {
        csLogin = value;
      }
    }
    public string Password
    {
      get
      {
        return csPassword;
      }
      set
      {
        csPassword = value;
      }
    }
    public string TargetName
    {
      get
      {
        return csTargetName;
      }
      set
      {
        csTargetName = value;
      }
    }
    /// <summary>
    /// These are the defaults until the properties change them, and both sending paths read these
    /// fields directly.
    /// </summary>
    private string csSMTPServer = "smtp.office365.com";
    private int ciPort = 587;
    private bool cbSSL = true;
    private string csLogin = "shop@mailer.example";
    private string csPassword = "<smtp-password>";
    private string csTargetName = "";
    /// <summary>
    /// certDir is the folder that holds the sender's certificate files. lsTo and lsBCC are
    /// semicolon-separated address lists.
    /// </summary>
    public void SendMail(string lsSubject, string lsText, string lsFrom, string lsFromTitle, string lsTo, string lsBCC, string certDir = "")
    {
      if(certDir != "")
      {
        // Collapses doubled backslashes and ensures a trailing one, so a path given as C:\\certs
        // becomes C:\certs\.
        certDir = certDir.Replace("\\\\", "\\");
        if(!certDir.EndsWith("\\"))
        {
          certDir = certDir + "\\";
        }
      }

      string lsCertFile = certDir + lsFrom + ".pfx";
      string lsPwFile = certDir + lsFrom + ".pwd";
      writeToLogFile("looking for certificate at " + lsCertFile);
      // Both files must exist. If SendSignedMail returns false, the method goes on to send the
      // same message unsigned.
      if(System.IO.File.Exists(lsCertFile) && System.IO.File.Exists(lsPwFile))
      {
        writeToLogFile("send signed");
        if (SendSignedMail(lsSubject, lsText, lsFrom, lsFromTitle, lsTo, lsBCC, lsCertFile, lsPwFile))
        {
          return;
        }
        else
        {
          writeToLogFile("could not send securely...");
        }
      }
      // Errors while the message is being built are rethrown to the caller. An error from Send
      // itself is caught further down and only logged.
      try
      {
        System.Net.Mail.SmtpClient lcSMTP = new System.Net.Mail.SmtpClient(csSMTPServer);
        lcSMTP.Port = ciPort;
        lcSMTP.EnableSsl = cbSSL;
        // An empty TargetName or password leaves the client's own setting in place, so no
        // credentials are attached when the password is empty.
        if (csTargetName != "")
        {
          lcSMTP.TargetName = csTargetName;
        }
        if (csPassword != "")
        {
          System.Net.NetworkCredential lsaCred = new System.Net.NetworkCredential(csLogin, csPassword);
          lcSMTP.Credentials = lsaCred;
        }

        System.Net.Mail.MailMessage lcMsg;

        lcMsg = new System.Net.Mail.MailMessage();
        writeToLogFile("from address is: " + lsFrom);
        try
        {
          // This first assignment sets a From address even if the call with the display name below
          // throws. If both calls throw, the message has no From address.
          lcMsg.From = new System.Net.Mail.MailAddress(lsFrom);
        }
        catch { }
        writeToLogFile("now lsfrom: " + lsFrom);
        if (lsFromTitle == "")
        {
          lsFromTitle = lsFrom;
        }
        try
        {
          lcMsg.From = new System.Net.Mail.MailAddress(lsFrom, lsFromTitle);
        }
        catch { }

        //To
        //checks if the same mail addi is twice in to...
        DataTable ldtCheck = new DataTable();
        // A single table of lowercased addresses is shared by the To and BCC loops, so each
        // address is added only once across both lists.
        ldtCheck.Columns.Add("mail", typeof(String));
        foreach (String ls in lsTo.Split(Convert.ToChar(";")))
        {
          if (ls != "")
          {
            try
            {
              if(ldtCheck.Select("mail='" + ls.ToLower().Replace("'", "''") + "'").Length == 0)
              {
                try
                {
                  DataRow ldrCheck = ldtCheck.NewRow();
                  ldrCheck["mail"] = ls.ToLower();
                  ldtCheck.Rows.Add(ldrCheck);
                }
                catch { }
                // An address that MailAddress rejects throws here. The empty catch skips that
                // address, although its row was already stored.
                lcMsg.To.Add(ls);
              }
            }
            catch { }
          }
        }
        //BCC
        foreach (String ls in lsBCC.Split(Convert.ToChar(";")))
        {
          if (ls != "")
          {
            try
            {
              // BCC addresses are checked against the To rows as well, so an address listed in
              // both is sent only as a To recipient.
              if (ldtCheck.Select("mail='" + ls.ToLower().Replace("'", "''") + "'").Length == 0)
              {
                try
                {
                  DataRow ldrCheck = ldtCheck.NewRow();
                  ldrCheck["mail"] = ls.ToLower();
                  ldtCheck.Rows.Add(ldrCheck);
                }
                catch { }
                lcMsg.Bcc.Add(ls);
              }
            }
            catch { }
          }
        }
        ldtCheck.Dispose();
        lcMsg.Subject = lsSubject;
        lcMsg.Body = lsText;
        // The body text is always sent as HTML.
        lcMsg.IsBodyHtml = true;
        writeToLogFile("****************************************************************");
        writeToLogFile("from is " + lsFrom);
        writeToLogFile("sending mail " + lsSubject + " to " + lsTo);
        writeToLogFile("content is " + lsText);
        writeToLogFile("mailserver is " + csSMTPServer);
        writeToLogFile("port is " + ciPort.ToString());
        writeToLogFile("login is " + csLogin);
        writeToLogFile("password is " + (string.IsNullOrEmpty(csPassword) ? "" : "***"));
        writeToLogFile("ssl is " + cbSSL.ToString());
        writeToLogFile("targetname is " + csTargetName);
        try
        {
          // A failed send is logged together with its inner exception and is not rethrown, so the
          // caller cannot tell success from failure.
          lcSMTP.Send(lcMsg);
          writeToLogFile("sending mail: sucess!");
        }
        catch (Exception ex)
        {
          writeToLogFile("sending mail: failure " + ex.Message);
          try
          {
            writeToLogFile("sending mail: failure " + ex.InnerException?.ToString());
          }
          catch { }
        }
        writeToLogFile("****************************************************************");
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Serializes receiver and content into JSON and posts it, using the process's default
    /// credentials. The response text is logged, and errors from UploadString reach the caller.
    /// </summary>
    public void SendTeamsMessage(string lsSubject, string lsText, string lsTo)
    {
      writeToLogFile("SendTeamsMessage start: " + lsText + " " + lsTo);
      using (var client = new System.Net.WebClient())
      {
        string lsOut = "";

        string lcUrlPushAuth = "https://chat.example/shared/interface/chatrobot.aspx?cmd=sendmessage";
        string lcJsonAuth = JsonConvert.SerializeObject(new { receiver = lsTo, content = lsText });
        writeToLogFile("_jsonAuth send: " + lcJsonAuth);
        client.UseDefaultCredentials = true;
        client.Headers["ContentType"] = "application/json";
        client.Encoding = Encoding.UTF8;
        lsOut = client.UploadString(lcUrlPushAuth, "POST", lcJsonAuth);
        writeToLogFile("SendTeamsMessage received: " + lsOut);
      }
    }

    /// <summary>
    /// Returns false when building or sending the signed message fails, which makes SendMail fall
    /// back to the plain path. Errors from loading the certificate are not caught here.
    /// </summary>
    private bool SendSignedMail(string lsSubject, string lsText, string lsFrom, string lsFromTitle, string lsTo, string lsBCC, string certFile, string passwordFile)
    {
      writeToLogFile(
          "SendSignedMail" + 
          "\r\n  lsFrom:" + lsFrom +
          "\r\n  lsFromTitle:" + lsFromTitle +
          "\r\n  lsTo:" + lsTo +
          "\r\n  lsSubject:" + lsSubject +
          "\r\n  lsBCC:" + lsBCC +
          "\r\n certFile:" + certFile +
          "\r\n passwordFile:" + passwordFile
        );
      bool bOk = true;

      // The signed content is a full MIME entity with its own headers, so the recipient's client
      // can render the HTML once the signature is unwrapped.
      string mimeContent = "Content-Type: text/html; charset=UTF-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n" + lsText;
      // Passing false keeps the content inside the CMS structure rather than detaching it.
      System.Security.Cryptography.Pkcs.SignedCms cms = new System.Security.Cryptography.Pkcs.SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(System.Text.Encoding.UTF8.GetBytes(mimeContent)), false);
      
      writeToLogFile("reading passwordfile " + passwordFile);
      string lsPassword = "";
      try
      {
        // If the password file cannot be read, the certificate is opened with an empty password.
        lsPassword = System.IO.File.ReadAllText(passwordFile);
      }
      catch { }
      writeToLogFile("password is " + (string.IsNullOrEmpty(lsPassword) ? "" : "***"));
      writeToLogFile("now " + certFile);
      System.Security.Cryptography.X509Certificates.X509Certificate2 signingCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certFile, lsPassword);
      writeToLogFile("ok");
      // IssuerAndSerialNumber identifies the signer's certificate in the signature.
      System.Security.Cryptography.Pkcs.CmsSigner cmsSigner = new System.Security.Cryptography.Pkcs.CmsSigner(System.Security.Cryptography.Pkcs.SubjectIdentifierType.IssuerAndSerialNumber, signingCert);
      writeToLogFile("still ok, signer is " + cmsSigner?.ToString());
      try
      {
        // A signing failure is only logged, and the flow continues to build the view.
        cms.ComputeSignature(cmsSigner);
      }
      catch (Exception ex)
      {
        writeToLogFile("ex." + ex.Message);
      }
      writeToLogFile("create view");
      // Any error from here to the end is logged and returns false.
      try {

        //create signed cms view
        System.Net.Mail.AlternateView avCms = new System.Net.Mail.AlternateView(new System.IO.MemoryStream(cms.Encode()), "application/pkcs7-mime; smime-type=signed-data;name=smime.p7m");

        System.Net.Mail.MailMessage oMsg = new System.Net.Mail.MailMessage();
        if (lsFromTitle == "")
        {
          lsFromTitle = lsFrom;
        }
        oMsg.From = new System.Net.Mail.MailAddress(lsFrom, lsFromTitle);
        oMsg.Subject = lsSubject;
        
        foreach (String ls in lsTo.Split(';'))
        {
          if (ls != "")
          {
            oMsg.To.Add(ls);
          }
        }
        foreach (String ls in lsBCC.Split(';'))
        {
          if (ls != "")
          {
            oMsg.Bcc.Add(ls);
          }
        }
        // The encoded CMS is the message's only view, and it is sent with the pkcs7-mime type.
        oMsg.AlternateViews.Add(avCms);

        writeToLogFile("now sending");
        writeToLogFile("csLogin " + csLogin);
        writeToLogFile("csPassword " + (string.IsNullOrEmpty(csPassword) ? "" : "***"));

        System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(csSMTPServer);
        smtp.Port = ciPort;
        smtp.EnableSsl = cbSSL;
        // Unlike the unsigned path, credentials are set even when the password is empty.
        // TargetName is not applied here.
        System.Net.NetworkCredential lsaCred = new System.Net.NetworkCredential(csLogin, csPassword);
        smtp.Credentials = lsaCred;

        // The signing certificate is also offered to the server as a TLS client certificate.
        smtp.ClientCertificates.Add(signingCert);
        try {
          smtp.Send(oMsg);
          writeToLogFile("SendSignedMail sucess!");
        }
        catch (Exception ex)
        {
          writeToLogFile("SendSignedMail ERROR: " + ex.Message);
          bOk = false;
        }
      }
      catch(Exception ex)
      {
        writeToLogFile("error general: " + ex.Message);
        bOk = false;
      }

      return bOk;
    }

    public static void writeToLogFile(string logMessage)
    {
        // Every message goes to ClueLog at INFO level with the email.log path under %temp%.
        ClueLog.log(logMessage, ClueLogLevel._2_INFO, @"%temp%\email.log", "", false);
    }

  }
}
