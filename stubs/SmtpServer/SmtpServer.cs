// Stand-in for an SMTP server (the mail server a client's SMTP settings name). The served test
// SMTP packages do not run here (netDumbster 3.1.1 rejects every recipient under Mono, SmtpServer
// 11.1.0 is netstandard2.1 only), so this small receiver on 127.0.0.1 takes mails the way a
// server does (EHLO/HELO, MAIL FROM, RCPT TO, DATA, RSET, NOOP, QUIT; no TLS, no AUTH) and keeps
// them in memory for the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SmtpServer
{
    public class ReceivedMail
    {
        public string From = "";
        public List<string> To = new List<string>();
        public string Data = "";
    }

    public class LocalSmtpServer : IDisposable
    {
        private readonly TcpListener coListener;
        private readonly List<ReceivedMail> coMails = new List<ReceivedMail>();
        private volatile bool cbRunning = true;

        public int Port { get; private set; }

        public LocalSmtpServer()
        {
            coListener = new TcpListener(IPAddress.Loopback, 0);
            coListener.Start();
            Port = ((IPEndPoint)coListener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public List<ReceivedMail> Mails
        {
            get { lock (coMails) { return new List<ReceivedMail>(coMails); } }
        }

        private void Accept()
        {
            while (cbRunning)
            {
                TcpClient loClient;
                try { loClient = coListener.AcceptTcpClient(); }
                catch { return; }
                new Thread(() => Serve(loClient)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient loClient)
        {
            using (loClient)
            using (NetworkStream loStream = loClient.GetStream())
            {
                StreamReader loReader = new StreamReader(loStream, Encoding.ASCII);
                StreamWriter loWriter = new StreamWriter(loStream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                loWriter.WriteLine("220 localhost SMTP ready");
                ReceivedMail loMail = new ReceivedMail();
                string lsLine;
                while ((lsLine = loReader.ReadLine()) != null)
                {
                    string lsCommand = lsLine.ToUpperInvariant();
                    if (lsCommand.StartsWith("EHLO"))
                    {
                        loWriter.WriteLine("250-localhost");
                        loWriter.WriteLine("250 8BITMIME");
                    }
                    else if (lsCommand.StartsWith("HELO") || lsCommand.StartsWith("NOOP"))
                        loWriter.WriteLine("250 OK");
                    else if (lsCommand.StartsWith("MAIL FROM:"))
                    {
                        loMail = new ReceivedMail { From = Address(lsLine.Substring(10)) };
                        loWriter.WriteLine("250 OK");
                    }
                    else if (lsCommand.StartsWith("RCPT TO:"))
                    {
                        loMail.To.Add(Address(lsLine.Substring(8)));
                        loWriter.WriteLine("250 OK");
                    }
                    else if (lsCommand == "DATA")
                    {
                        // DATA is accepted here even with no MAIL FROM or RCPT TO before it, where
                        // a real SMTP server answers 503 (bad sequence of commands).
                        loWriter.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        StringBuilder loData = new StringBuilder();
                        while ((lsLine = loReader.ReadLine()) != null && lsLine != ".")
                            loData.Append(lsLine.StartsWith("..") ? lsLine.Substring(1) : lsLine).Append("\r\n");
                        loMail.Data = loData.ToString();
                        lock (coMails) { coMails.Add(loMail); }
                        loWriter.WriteLine("250 OK queued");
                    }
                    else if (lsCommand.StartsWith("RSET"))
                    {
                        loMail = new ReceivedMail();
                        loWriter.WriteLine("250 OK");
                    }
                    else if (lsCommand.StartsWith("QUIT"))
                    {
                        loWriter.WriteLine("221 Bye");
                        return;
                    }
                    else
                        loWriter.WriteLine("502 Command not implemented");
                }
            }
        }

        private static string Address(string lsValue)
        {
            // Keeps only the text before the first space, with angle brackets trimmed, so ESMTP
            // parameters such as SIZE= are dropped here rather than checked as a real server does.
            return lsValue.Trim().Split(' ')[0].Trim('<', '>');
        }

        public void Dispose()
        {
            cbRunning = false;
            coListener.Stop();
        }
    }
}
