// Stand-in for the phone's Pocket Outlook: the contacts are contacts.txt in the working folder (a line each:
// name, tab, mobile number, which may be empty), and Send() stands in for the radio by recording the
// message in outbox.txt (recipient, tab, 1 if a delivery report is asked else 0, tab, text).
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.WindowsMobile.PocketOutlook
{
    public class OutlookSession : IDisposable
    {
        public ContactFolder Contacts = new ContactFolder();

        public void Dispose()
        {
        }
    }

    public class Contact
    {
        public string FileAs;
        public string MobileTelephoneNumber;
    }

    public class ContactFolder
    {
        public List<Contact> Items = new List<Contact>();

        public ContactFolder()
        {
            foreach (string line in File.Exists("contacts.txt") ? File.ReadAllLines("contacts.txt") : new string[0])
            {
                string[] fields = line.Split('\t');
                Items.Add(new Contact { FileAs = fields[0], MobileTelephoneNumber = fields.Length > 1 ? fields[1] : "" });
            }
        }
    }

    public class SmsMessage
    {
        public bool RequestDeliveryReport;
        private string recipient;
        private string body;

        public SmsMessage(string recipient, string body)
        {
            this.recipient = recipient;
            this.body = body;
        }

        public void Send()
        {
            if (string.IsNullOrEmpty(recipient))
            {
                throw new InvalidOperationException("The message has no recipient.");
            }
            File.AppendAllText("outbox.txt", recipient + "\t" + (RequestDeliveryReport ? 1 : 0) + "\t" + body + "\n");
        }
    }
}
