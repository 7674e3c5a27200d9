/*
 * Serves a session-gated web page for reading the phone's SMS inbox and sending text messages.
 * MessagingService.Exec takes a session ID from the "SID" cookie or query parameter and checks it
 * against the server's session store together with the client IP. It then either redirects to
 * /authent/ or hands the ID to a MessagingResponse. MessagingResponse.Send writes headers, the
 * page shell and the menu, then takes one of three branches: send a posted message, show the
 * new-message form, or list one page of the inbox. Inbox records come from native MSGUtil.dll as
 * an array of pointers to SMSMessage records, and each sent message is stored back through the
 * same DLL. A per-process HMAC key ties the form's hidden token to the session ID, and the send
 * branch runs only when the posted token matches.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.WindowsMobile.PocketOutlook;

using httpserv;
using httpserv.Responses;
using httpserv.Utils;

namespace MessagingService
{
    class MessagingService : httpserv.Services.Service
    {
        public MessagingService() : base()
        {
        }

        /// <summary>
        /// Returns whatever sendResponse reports for the redirect, but always returns true once the
        /// messaging page has been sent.
        /// </summary>
        public override bool Exec()
        {
            bool loggedIn = false;
            string sessionID = null;
            // The cookie wins over the query parameter: if both are present, the cookie value is
            // used even when it is not a valid session.
            if (Request.Cookies.ContainsKey("SID"))
            {
                sessionID = Request.Cookies["SID"];
            }
            else if (Request.GetParams.ContainsKey("SID"))
            {
                sessionID = Request.GetParams["SID"];
            }

            if (sessionID != null)
            {
                // A session counts only when the lookup with both the SID and the client IP
                // returns non-null; any other outcome leaves loggedIn false.
                httpserv.Session s = this.Request.ServerInstance.sessions.getSessionFromSID(sessionID, ClientIP.getClientIP(Request.client));
                if (s != null)
                {
                    loggedIn = true;
                }
            }

            if (!loggedIn)
            {
                httpserv.Responses.ErrorResponse page = new ErrorResponse(Request, ErrorResponse.ResponseType.Redirect);
                page.newLocation = "/authent/";
                // The redirect does not read the request body, so only a request that carries one
                // has its connection marked to close after the redirect.
                if (Request.ContentLength != 0)
                {
                    page.mustCloseConnection = true;
                }
                return sendResponse(page);
            }

            MessagingResponse msgResp = new MessagingResponse(Request);
            // Must be set before Send runs, because formToken hashes this value to build and check
            // the form token.
            msgResp.sessionID = sessionID;
            this.sendResponse(msgResp);
            return true;
        }
    }

    class MessagingResponse : httpserv.Responses.Response
    {
        /// <summary>
        /// On success, messages points to an array of record pointers; startIndex is a zero-based
        /// offset, countmessages receives how many records this call returned, and totalRows
        /// receives the size of the whole inbox.
        /// </summary>
        [DllImport("MSGUtil.dll")]
        public static extern bool readMessages(out IntPtr messages, int startIndex, int maxmessages, ref int countmessages, ref int totalRows);

        /// <summary>
        /// Stores a copy of a sent message under the given recipient number and display name; it is
        /// only called after SmsMessage.Send has not thrown.
        /// </summary>
        [DllImport("MSGUtil.dll")]
        public static extern bool saveSentSMS(string messageBody, string dest, string destName);
        
        /// <summary>
        /// Sequential layout must match the native record field for field: two string pointers,
        /// then eight Int16 fields in SYSTEMTIME order, then the read flag. Reordering fields would
        /// misread every record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SMSMessage
        {
            public IntPtr sender;
            public IntPtr subject;
            private Int16 wYear;
            private Int16 wMonth;
            private Int16 wDayOfWeek;
            private Int16 wDay;
            private Int16 wHour;
            private Int16 wMinute;
            private Int16 wSecond;
            private Int16 wMilliseconds;
            public bool read;

            /// <summary>
            /// Builds a DateTime from the stored fields, dropping milliseconds and day of week, and
            /// shifts it by the device's current UTC offset. Example: at UTC+2, UtcNow - Now is
            /// -2h, so a stored 10:00 becomes 12:00. The offset in effect now is applied, not the
            /// one in effect on the day the message arrived.
            /// </summary>
            public DateTime dateReceived
            {
                get
                {
                    // Convert DateTime struct from UTC to local time
                    DateTime dateUTC = new DateTime(wYear, wMonth, wDay, wHour, wMinute, wSecond);

                    TimeSpan tsDiff = DateTime.UtcNow - DateTime.Now;
                    return dateUTC - tsDiff;
                }
            }
        }

        /// <summary>
        /// Filled in Send and rendered straight away; each entry's text is HTML-encoded when the
        /// entry is added.
        /// </summary>
        List<httpserv.HtmlPage.MenuItem> menu = new List<httpserv.HtmlPage.MenuItem>();
        /// <summary>
        /// Set in the constructor and read by htmlImage to pick how each image is emitted.
        /// </summary>
        private bool isDesktopIE6;
        /// <summary>
        /// Static, so it is generated once per process and shared by all responses; form tokens
        /// issued before a restart no longer match afterwards.
        /// </summary>
        private static byte[] tokenKey = RandomNumberGenerator.GetBytes(32);
        public string sessionID;

        /// <summary>
        /// HMAC-SHA256 of the UTF-8 session ID under tokenKey, written as 64 uppercase hex
        /// characters. The same session always gets the same token while the process lives.
        /// sessionID must be non-null here, or GetBytes throws.
        /// </summary>
        private string formToken
        {
            get
            {
                // Anti-forgery token of the form: tied to the session, unknown to other sites
                return Convert.ToHexString(HMACSHA256.HashData(tokenKey, Encoding.UTF8.GetBytes(sessionID)));
            }
        }

        /// <summary>
        /// Desktop IE6 is recognised by "MSIE 6" in the user agent together with a null UaPixels
        /// value; every other client gets plain img tags.
        /// </summary>
        public MessagingResponse(httpserv.HttpRequest req) : base(req)
        {
            this.encoding = "utf-8";
            if (request.SUserAgent != null
                && request.SUserAgent.IndexOf("MSIE 6") != -1
                && request.UaPixels == null
                )
            {
                isDesktopIE6 = true;
            }
        }

        /// <summary>
        /// Headers go out before any body data. The OutlookSession is disposed when Send returns,
        /// and it is shared with the send branch and the new-message form.
        /// </summary>
        public override bool Send()
        {
            SendResponseHeaders();

            using OutlookSession outlook = new OutlookSession();

            //Display HTML page
            string title = httpserv.HtmlPage.HtmlEncode(httpserv.Languages.getText("textmessaging"));
            this.SendData(httpserv.HtmlPage.docStart1);
            this.SendData("<link rel=\"stylesheet\" type=\"text/css\" href=\"/style2.css\">");
            // Declares the localized label before common.js loads, so that script can use it.
            this.SendData("<script type=\"text/javascript\">var txtCharacters='" + httpserv.Languages.getText("characters") + "';</script>");
            this.SendData("<script type=\"text/javascript\" src=\"/common.js\"></script>");
            this.SendData("<title>" + title + "</title>");
            this.SendData(httpserv.HtmlPage.docStart2);

            this.SendData("<h1>");
            htmlImage("/img/messaging.png", 64, 64);
            this.SendData("&nbsp;" + title + "</h1>");

            //List menus
            this.menu.Add(new httpserv.HtmlPage.MenuItem(httpserv.HtmlPage.HtmlEncode(httpserv.Languages.getText("home")), "/fs/", "/img/favorites.png", "menu"));
            this.menu.Add(new httpserv.HtmlPage.MenuItem(httpserv.HtmlPage.HtmlEncode(httpserv.Languages.getText("writeamessage")), "/messaging/?page=newmessage", "/img/messaging.png", "newmessage"));
            this.menu.Add(new httpserv.HtmlPage.MenuItem(httpserv.HtmlPage.HtmlEncode(httpserv.Languages.getText("inbox")), "/messaging/", "/img/message.png", "inbox"));
            //Display list of menus
            for (int i = 0; i < this.menu.Count; i++)
            {
                // Menu text was HTML-encoded when each item was added, so it is written here
                // without further encoding.
                this.SendData("<a id=\"" + this.menu[i].id + "\" class=\"menuItem\" href=\"" + this.menu[i].url + "\">");
                htmlImage(this.menu[i].image, 24, 24);
                this.SendData(this.menu[i].text + "</a>");
            }

            this.SendData("<div class=\"separator\">&nbsp;</div>");
            this.SendData("<div style=\"margin:5px 5px 5px 5px;\">");

            // A message is sent only when all three hold: smsbody is present, the method is POST,
            // and the posted token equals formToken. A GET carrying smsbody, or a wrong token,
            // falls through to the form or the inbox.
            string body = request.AllParams["smsbody"];
            if (body != null && request.Method == "POST" && request.AllParams["token"] == formToken)
            {
                string recipient = request.AllParams["recipient"];

                SmsMessage smsToSend = new SmsMessage(recipient, body);

                string reqDR = request.AllParams["RequestDeliveryReport"];
                // Only the exact value "chk", which the form's checkbox posts, turns on the
                // delivery report; an unchecked box posts nothing, so the report stays off.
                if (reqDR == "chk")
                {
                    smsToSend.RequestDeliveryReport = true;
                }
                else
                {
                    smsToSend.RequestDeliveryReport = false;
                }

                try
                {
                    smsToSend.Send();

                    // A posted display name is kept only if some contact has exactly this mobile
                    // number and this FileAs; otherwise the number itself is saved as the name, so
                    // a typed number never gets a contact's label.
                    string recipientName = request.AllParams["recipientName"];
                    if (recipientName == null)
                    {
                        recipientName = recipient;
                    }
                    else
                    { //search contact in outlook db
                        bool found = false;
                        ContactFolder contacts = outlook.Contacts;
                        for (int i = 0; i < contacts.Items.Count; i++)
                        {
                            Contact c = contacts.Items[i];
                            if (c.MobileTelephoneNumber == recipient && c.FileAs == recipientName)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            recipientName = recipient;
                        }
                    }
                    // Runs only after smsToSend.Send returned; if sending throws, control goes
                    // straight to the catch and nothing is saved.
                    saveSentSMS(body, recipient, recipientName);

                    this.SendData("<div class=\"success\">");
                    this.SendData("<span style=\"font-weight:bold;\">" + httpserv.Languages.getText("messagesent") + " :</span><br/> " + httpserv.HtmlPage.HtmlEncode(body));
                    this.SendData("<br/><br/>" + httpserv.Languages.getText("msgto") + " : " + httpserv.HtmlPage.HtmlEncode(recipient));

                    if (smsToSend.RequestDeliveryReport)
                    {
                        this.SendData("<br/>" + httpserv.Languages.getText("deliveryreportrequested"));
                    }

                    this.SendData("</div>");
                }
                catch (Exception e)
                {
                    // The exception message is HTML-encoded before it is written into the error
                    // box.
                    this.SendData("<div class=\"error\"><span style=\"font-weight:bold;color:red;\">" + httpserv.Languages.getText("messagenotsent") + " :</span><br/>" + httpserv.HtmlPage.HtmlEncode(e.Message) + "</div>");
                }

                this.SendData("<a href=\"/messaging/\"><p>");
                htmlImage("/img/messaging.png", 32, 32);
                this.SendData(httpserv.Languages.getText("backtomsglist") + "</p></a>");
            }
            else
            {
                // "page" is either "newmessage" or an inbox page number; when it is absent page 1
                // is shown, and numbers below 1 are raised to 1.
                string page = request.AllParams["page"];
                if (page == "newmessage")
                {
                    displayNewMessageForm(outlook);
                }
                else
                {
                    int nbrPage = 1;
                    if (page != null)
                    {
                        nbrPage = int.Parse(page);
                    }
                    if (nbrPage < 1)
                    {
                        nbrPage = 1;
                    }
                    displayMessages(nbrPage);
                }
            }

            this.SendData("<a href=\"http://www.app-updates.example/windows_mobile_wifi_remote_access/?src=smspremium\" target=\"_blank\"><p>" + httpserv.Languages.getText("checkupdatesms") + "</p></a>");
            this.SendData("</div>");

            this.SendData(httpserv.HtmlPage.docEnd);
            return true;
        }
        
        /// <summary>
        /// Lists one page of ten inbox messages followed by a pager. Page p asks the DLL for up to
        /// 10 records starting at offset (p-1)*10; for example, page 3 starts at 20.
        /// </summary>
        private void displayMessages(int page)
        {
            //Display SMS inbox messages
            IntPtr messages;
            int countmessages=0;
            int totalRows=0;
            readMessages(out messages, (page-1) * 10, 10, ref countmessages, ref totalRows);

            this.SendData("<h3>" + httpserv.Languages.getText("inbox") + " (" + httpserv.Languages.getText("messagecount").Replace("XX", totalRows.ToString()) + ") :</h3><div style=\"\">");
            
            IntPtr smsPtr;
            for (int i = 0; i < countmessages; i++)
            {
                // messages walks the native pointer array: each pass reads the record pointer at
                // the current slot, and the last line of the loop moves on by IntPtr.Size bytes.
                smsPtr = Marshal.ReadIntPtr(messages);
                SMSMessage sms = (SMSMessage)Marshal.PtrToStructure(smsPtr,typeof(SMSMessage));

                string sender = Marshal.PtrToStringUni(sms.sender);
                string subject = Marshal.PtrToStringUni(sms.subject);
                if (sms.read == false)
                {
                    this.SendData("<div class=\"unreadMsg\">");
                }
                else
                {
                    this.SendData("<div class=\"readMsg\">");
                }
                this.SendData("<span class=\"msgDesc\">" + httpserv.Languages.getText("msgfrom") + " :</span> " + httpserv.HtmlPage.HtmlEncode(sender));
                
                string dateInterval = "";
                // Chooses the age label by the first bucket that fits. For example, 90 minutes is
                // not under 60 minutes but is under 24 hours, so Hours is 1 and the singular
                // "hourago" text shows 1.
                TimeSpan dateDelta = DateTime.Now - sms.dateReceived;
                if (dateDelta < TimeSpan.FromSeconds(60))
                {
                    dateInterval = "(" + httpserv.Languages.getText("afewsecondsago") + ")";
                }
                else if (dateDelta < TimeSpan.FromMinutes(60))
                {
                    dateInterval = "(" + httpserv.Languages.getText((dateDelta.Minutes>1?"minutesago":"minuteago")).Replace("XX", dateDelta.Minutes.ToString()) + ")";
                }
                else if (dateDelta < TimeSpan.FromHours(24))
                {
                    dateInterval = "(" + httpserv.Languages.getText((dateDelta.Hours > 1 ? "hoursago" : "hourago")).Replace("XX", dateDelta.Hours.ToString()) + ")";
                }
                else if (dateDelta < TimeSpan.FromDays(7))
                {
                    dateInterval = "(" + httpserv.Languages.getText((dateDelta.Days > 1 ? "daysago" : "dayago")).Replace("XX", dateDelta.Days.ToString()) + ")";
                }
                else
                {
                    dateInterval = "(" + httpserv.Languages.getText("morethanaweekago") + ")";
                }

                // The received date is written with DateTime's default string form for the current
                // culture.
                this.SendData("<br/><span class=\"msgDesc\">" + httpserv.Languages.getText("msgreceiveddate") + " :</span> " + sms.dateReceived + " " + dateInterval);
                // Encoding comes before the CR LF replacement, so the inserted br tags stay markup
                // while everything else in the message is escaped.
                this.SendData("<br/>" + httpserv.HtmlPage.HtmlEncode(subject).Replace("\r\n", "<br/>"));
                this.SendData("</div>");

                messages = new IntPtr(messages.ToInt64() + IntPtr.Size);
            }
            this.SendData("</div>");

            // When countmessages is zero, as for an empty inbox or a page past the end, only the
            // empty-inbox note appears and no pager is drawn.
            if (countmessages > 0)
            {
                this.SendData("<div style=\"width:100%;text-align:center;\">");
                // Rounds up to whole pages; for example, 23 messages give 3 pages.
                int totalPages = (int)Math.Ceiling(((float)totalRows) / 10);
                // Previous and next appear as links only when such a page exists; otherwise they
                // appear as plain text.
                if (page > 1)
                {
                    this.SendData("<a href=\"?page=" + (page - 1) + "\">" + httpserv.Languages.getText("previous") + "</a> - ");
                }
                else
                {
                    this.SendData(httpserv.Languages.getText("previous") + " - ");
                }
                for (int i = 0; i < totalPages; i++)
                {
                    if (page == i + 1)
                    {
                        this.SendData("<span style=\"background-color:#FFDDAA;\">" + (i + 1) + "</span> - ");
                    }
                    else
                    {

                        this.SendData("<a href=\"?page=" + (i + 1) + "\">" + (i + 1) + "</a> - ");
                    }
                }
                if (totalPages > page)
                {
                    this.SendData("<a href=\"?page=" + (page + 1) + "\">" + httpserv.Languages.getText("next") + "</a>");
                }
                else
                {
                    this.SendData(httpserv.Languages.getText("next"));
                }
                this.SendData("</div>");
            }
            else
            {
                this.SendData("<p>" + httpserv.Languages.getText("nomsginbox") + "</p>");
            }

        }
        
        /// <summary>
        /// Lists contacts that have a mobile number as links that fill the recipient fields, then
        /// writes the send form carrying the session's token.
        /// </summary>
        private void displayNewMessageForm(OutlookSession outlook)
        {
            ContactFolder contacts = outlook.Contacts;
            this.SendData("<h3>" + httpserv.Languages.getText("contacts") + " :</h3><div style=\"max-height:150px;overflow-Y:auto;width:600px;\">");

            for (int i = 0; i < contacts.Items.Count; i++)
            {
                Contact c = contacts.Items[i];
                if (c.MobileTelephoneNumber != "")
                {
                    // Each value is escaped for a single-quoted JavaScript string (backslashes
                    // first, so the backslashes added for quotes are not doubled) and then
                    // HTML-encoded, because the string sits inside an onclick attribute.
                    this.SendData("<a href=\"javascript:void(0);\" onclick=\"document.getElementById('recipient').value='" + httpserv.HtmlPage.HtmlEncode(c.MobileTelephoneNumber.Replace("\\", "\\\\").Replace("'", "\\'")) + "';document.getElementById('recipientName').value='" + httpserv.HtmlPage.HtmlEncode(c.FileAs.Replace("\\", "\\\\").Replace("'", "\\'")) + "';\">" + httpserv.HtmlPage.HtmlEncode(c.FileAs) + " (" + httpserv.HtmlPage.HtmlEncode(c.MobileTelephoneNumber) + ")</a><br/>");
                }
            }
            // The no-contact note depends on the folder being empty; if contacts exist but none
            // has a mobile number, the list is simply empty.
            if (contacts.Items.Count == 0)
            {
                this.SendData("<p>" + httpserv.Languages.getText("nocontact") + "</p>");
            }
            this.SendData("<p>" + httpserv.Languages.getText("contactsnote") + "</p>");
            this.SendData("</div>");
            this.SendData("<br/><form method=\"post\" action=\"\">");
            // Posted back as "token" and compared with formToken before anything is sent.
            this.SendData("<input type=\"hidden\" name=\"token\" value=\"" + formToken + "\"/>");
            this.SendData("<br/><h3>" + httpserv.Languages.getText("msgto") + " :</h3>");
            this.SendData("<input type=\"text\" id=\"recipient\" name=\"recipient\" value=\"\"/>");
            // Filled only by clicking a contact link; a number typed by hand leaves it empty, and
            // the send branch then falls back to the number.
            this.SendData("<input type=\"hidden\" id=\"recipientName\" name=\"recipientName\" value=\"\"/>");
            this.SendData("<br/>");
            this.SendData("<h3>" + httpserv.Languages.getText("msgcontent") + " :</h3>");
            this.SendData("<textarea id=\"smsText\" name=\"smsbody\" style=\"width:600px;height:100px;\" onkeyup=\"smsTextChanged();\"></textarea><br/>");
            this.SendData("<div style=\"width:600px;text-align:right;\"><span id=\"nbcharsSMS\">&nbsp;</span><br/>");
            this.SendData("<input class=\"submitbtn\" type=\"submit\" value=\"" + httpserv.Languages.getText("sendtextmessage") + "\"/></div>");
            // Checked by default, and its value "chk" is the one the send branch tests for.
            this.SendData("<label><input type=\"checkbox\" name=\"RequestDeliveryReport\" value=\"chk\" checked=\"true\"/>" + httpserv.Languages.getText("requestdeliveryreport") + "</label><br/>");
            this.SendData("</form>");
            // Replaces the literal backslash-r backslash-n characters in the localized text, not
            // real line breaks as in the inbox listing.
            this.SendData(httpserv.Languages.getText("sendsmsinfo").Replace("\\r\\n","<br/>") + "<br/>");
        }

        /// <summary>
        /// For desktop IE6, draws the image through the AlphaImageLoader filter on a sized
        /// inline-block span; for every other client, writes a plain img tag with the same width
        /// and height.
        /// </summary>
        private void htmlImage(string img, int w, int h)
        {
            if (isDesktopIE6)
            {
                this.SendData("<span style=\"line-height:1px;display:inline-block;vertical-align:middle;filter:progid:DXImageTransform.Microsoft.AlphaImageLoader(src='" + img + "', sizingMethod='scale');width:" + w + "px;height:" + h + "px;\"></span>");
            }
            else
            {
                this.SendData("<img src=\"" + img + "\" style=\"width:" + w + "px;height:" + h + "px;\">");
            }
        }
    }
}
