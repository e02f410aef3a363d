/*
 * Polls eBay for every account a remote server lists and picks at most one alert to show: outbid,
 * auction ending soon, items sold or new bid. UpdateStatus reads the notification settings from
 * the registry, gets the accounts through getTokens, then runs CheckIBuy and CheckISell for each
 * account. Both send XML calls through makeeBayAPICall and compare the replies with per-user,
 * per-item counters kept in the mceAuctionListener table through getValue and updateValue. The
 * first alert fills sAlertItemID and sAlertMessage; a second sets bMultiItemAlert and ends the
 * scan at once. The constructor opens the one OleDbConnection that every query and the translation
 * lookup share.
 */
using System;
using System.Data.OleDb;
using System.Net;
using System.Text;
using System.IO;
using System.Xml;

using Microsoft.Win32;

using MediaCenter = Microsoft.MediaCenter;

using Galvira.Utils;

namespace Galvira.mceAuction
{
    public class eBayHandling {
    
	    /// <summary>
	    /// The developer, application and certificate IDs are sent as headers with every API call;
	    /// the constructor picks the set from the UseSandBox registry value.
	    /// </summary>
	    private string seBayDeveloper;
	    private string seBayApplication;
	    private string seBayCertificate;
	    /// <summary>
	    /// Endpoint for every API call; the eBayAPIUrl registry value replaces the sandbox or
	    /// production default.
	    /// </summary>
	    private string sBayAPICallURL;
	    private string sCUID;
	    
	    /// <summary>
	    /// The three notification settings are re-read on each UpdateStatus pass. The two minute
	    /// counts give how many minutes before the end to alert, and 0 turns that alert off.
	    /// </summary>
	    private bool NotifyOutbid;
	    private int NotifyBeforeEndBuy;
	    private int NotifyBeforeEndSell;
	    
	    /// <summary>
	    /// Opened by the constructor and used by every query, insert and update in the class.
	    /// </summary>
	    private OleDbConnection mobjSysDataConn;
	    
	    /// <summary>
	    /// Item of the first alert found in the current pass. Every alert branch tests it for empty
	    /// to decide between "first alert" and "second alert".
	    /// </summary>
	    public string sAlertItemID;
	    /// <summary>
	    /// Set when a second alert turns up. The checks then return at once and AlertMessage gives
	    /// a general text instead of sAlertMessage.
	    /// </summary>
	    public bool bMultiItemAlert;
	    private string sAlertMessage;

	    public eBayHandling() {
		    // Only the value "1" selects the sandbox; a missing value or any other text selects
		    // production.
		    string UseSandBox = RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "UseSandBox", "0");
		    if (UseSandBox == "1") {
		        seBayDeveloper = "SANDBOX_DEV_ID_PLACEHOLDER";
		        seBayApplication = "SANDBOX_APP_ID_PLACEHOLDER";
		        seBayCertificate = "SANDBOX_CERT_ID_PLACEHOLDER";
			    sBayAPICallURL = "https://api.sandbox.ebay.com/ws/api.dll";
		    } else {
		        seBayDeveloper = "PRODUCTION_DEV_ID_PLACEHOLDER";
		        seBayApplication = "PRODUCTION_APP_ID_PLACEHOLDER";
		        seBayCertificate = "PRODUCTION_CERT_ID_PLACEHOLDER";
			    sBayAPICallURL = "https://api.ebay.com/ws/api.dll";
		    }
		    // Read after the sandbox switch, so a stored URL wins in both modes.
		    sBayAPICallURL = RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "eBayAPIUrl", sBayAPICallURL);
		    // InstallDir is joined straight to "sysdata.mdb", so the stored directory must end
		    // with a path separator for the file to be found.
		    mobjSysDataConn = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "InstallDir", "") + "sysdata.mdb");
		    try {
		        mobjSysDataConn.Open();
		    }
		    catch (System.Data.OleDb.OleDbException e) {
		        // Any open failure ends construction with the first OLE DB error text, so no
		        // instance exists without an open connection.
		        throw new Exception("Unable to open User Database " + e.Errors[0].Message);
		    }
		    // Sent by getTokens to the account server to choose which accounts come back.
		    sCUID = RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "CUID", "");
	    }
	    /// <summary>
	    /// Deletes every counter row, so on the next pass each item starts again from -1 and its
	    /// first values are stored without alerting. Failures are only logged.
	    /// </summary>
	    public void Cleanup() {
            try
            {
                string sSQL = "DELETE FROM mceAuctionListener";
    			
                OleDbCommand dataCommand = new OleDbCommand(sSQL, mobjSysDataConn);
                dataCommand.ExecuteNonQuery();
		    }
		    catch (Exception e) {
		        ToolsLib.LogStr("Deconstructor: " + e.Message);
		    }
	    }
	    // workhorse of eBay handling
	    private string makeeBayAPICall(string callName, string callParameters, string sUserToken, string siteid)
	    {
		    String  requestXmlBody;
		    string	retValue = "";
		    Stream	requestStream;
		    Stream	responseStream;
		    StreamReader streamRead;
		    HttpWebResponse  httpWRes = null;
		    
		    try
		    {
		        // The throw is caught below, so an empty token makes the call return "". CheckIBuy
		        // and CheckISell then throw when LoadXml gets that empty text, and the account is
		        // skipped by UpdateStatus.
		        if (sUserToken == "") throw new Exception("No Token");
		        ASCIIEncoding encoding = new ASCIIEncoding();
			
		        // The current tick count makes every request URL different.
		        HttpWebRequest request = (HttpWebRequest) WebRequest.Create(sBayAPICallURL + "?" + "nocache=" + DateTime.Now.Ticks);
		        request.Method = "POST";
		        request.ContentType = "text/xml";
    			
		        request.Headers.Add("X-EBAY-API-COMPATIBILITY-LEVEL","543");
		        // The session-certificate header joins the three IDs with semicolons, in the same
		        // order as the three single headers below.
		        request.Headers.Add("X-EBAY-API-SESSION-CERTIFICATE" ,seBayDeveloper + ";" + seBayApplication + ";" + seBayCertificate);
		        request.Headers.Add("X-EBAY-API-DEV-NAME",seBayDeveloper);
		        request.Headers.Add("X-EBAY-API-APP-NAME", seBayApplication );
		        request.Headers.Add("X-EBAY-API-CERT-NAME", seBayCertificate);
		        request.Headers.Add("X-EBAY-API-CALL-NAME", callName);
		        request.Headers.Add("X-EBAY-API-SITEID", siteid);
    			
			    requestXmlBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";
    			
			    // The root element is the call name plus "Request" in the eBL namespace.
			    // callParameters is appended as raw text, so callers must pass well-formed XML
			    // fragments.
			    requestXmlBody = requestXmlBody + "<" + callName + "Request xmlns=\"urn:ebay:apis:eBLBaseComponents\">\n";

			    if (sUserToken != "") {
				    requestXmlBody = requestXmlBody + "<RequesterCredentials>\n";
				    requestXmlBody = requestXmlBody + "<eBayAuthToken>" + sUserToken + "</eBayAuthToken>\n";
				    requestXmlBody = requestXmlBody + "</RequesterCredentials>\n";
			    }

			    requestXmlBody = requestXmlBody + callParameters;

			    requestXmlBody = requestXmlBody + "</" + callName + "Request>\n";
						
		        // ASCIIEncoding writes one byte per character, so the character count matches the
		        // number of bytes written below.
		        request.ContentLength = requestXmlBody.Length;
		        // The log copy replaces every occurrence of the token with asterisks.
		        ToolsLib.LogStr("X-EBAY-API-CALL-NAME: " + callName + "\r\n" + requestXmlBody.Replace(sUserToken, "********"));
			    requestStream = request.GetRequestStream();
			    Byte[] buffer = encoding.GetBytes(requestXmlBody);
			    requestStream.Write(buffer, 0, buffer.Length);
			    requestStream.Close();
			    // GetResponse throws on an error HTTP status. The catch then returns the empty
			    // retValue.
			    httpWRes = (HttpWebResponse) request.GetResponse();
			
			    responseStream = httpWRes.GetResponseStream();
			    Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
			    streamRead = new StreamReader(responseStream, encode);
  
			    Char[] read = new Char[1024];

			    int count = 0;
			    StringBuilder sbResults = new StringBuilder();
			    // Reads 1024 characters at a time until Read returns 0 at the end of the stream.
			    while ((count = streamRead.Read(read, 0, 1024)) > 0)
			        sbResults.Append(read,0,count);

			    retValue = sbResults.ToString();
			    ToolsLib.LogStr(retValue);
			
			    httpWRes.Close();
			    streamRead.Close();
			    responseStream.Close();
		    }
		    catch (Exception ex)
		    {
		        // Any failure closes the response if one was received and leaves retValue as "".
		        if (httpWRes != null) httpWRes.Close();
		        ToolsLib.LogStr("Exception in makeeBayAPICall: " + ex.Message);
		    }
		    return retValue;
	    }
    	
	    public bool UpdateStatus() {
		    int enableNotifications;
		    // The alert state is cleared at the start of every pass, so the result covers only
		    // changes found in this pass.
		    sAlertItemID = "";
		    bMultiItemAlert = false;
		    sAlertMessage = "";
		    NotifyBeforeEndBuy = ToolsLib.Val(RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "NotifyBeforeEndBuy", "5"));
		    NotifyBeforeEndSell = ToolsLib.Val(RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "NotifyBeforeEndSell", "5"));
		    NotifyOutbid = ToolsLib.Val(RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "NotifyOutbid", "1")) == 1;
		
		    enableNotifications = ToolsLib.Val(RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "NotificationsEnabled", "1"));
		    
		    // Master switch; any value other than 1 stops the pass before any network call.
		    if (enableNotifications != 1)
		    {
		        ToolsLib.LogStr("notifications disabled: " + RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "NotificationsEnabled", "1"));
		        return false;
		    }
		
		    // With all three alerts off there is nothing to check, so no accounts are fetched.
		    if (NotifyBeforeEndBuy == 0 && NotifyBeforeEndSell == 0 && !NotifyOutbid) {
		        ToolsLib.LogStr("notifications disabled: NotifyBeforeEndBuy" 
		        + RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "NotifyBeforeEndBuy", "5")
		        + " NotifyBeforeEndSell: "
		        + RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "NotifyBeforeEndSell", "5")
		        + " NotifyOutbid: " 
		        + RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "NotifyOutbid", "1"));
		        return false;
		    }
		    // Values from 1 to 4 are raised to 5, so 3 becomes 5. A value of 0 or below stays as
		    // it is, and the "> 0" tests below treat it as off.
		    if (NotifyBeforeEndBuy > 0 && NotifyBeforeEndBuy < 5) NotifyBeforeEndBuy = 5;
		    if (NotifyBeforeEndSell > 0 && NotifyBeforeEndSell < 5) NotifyBeforeEndSell = 5;
		
		    // getTokens returns an empty document when the download fails, so no account is checked.
		    XmlDocument userDataXML = getTokens(sCUID);
		    // Each user element is read for token, siteid, ebayname and displayname children. A
		    // missing child gives a null node, and the exception is caught by the per-account
		    // handler.
		    XmlNodeList userNodeList = userDataXML.SelectNodes(".//userdata/user");
		
		    foreach(XmlNode userNode in userNodeList) {
		      // An account whose check fails is logged and skipped; the other accounts are still checked.
		      try {
			    // The token and the eBay name are stored encrypted and decrypted with the fixed
			    // key argument. The site ID and display name are used as stored.
			    string sToken = ToolsLib.Decrypt(userNode.SelectSingleNode("token").InnerText,"DECRYPTION_KEY_PLACEHOLDER");
			    string sSiteID = userNode.SelectSingleNode("siteid").InnerText;
			    string sUserID = ToolsLib.Decrypt(userNode.SelectSingleNode("ebayname").InnerText,"DECRYPTION_KEY_PLACEHOLDER");
			    string sDisplayname = userNode.SelectSingleNode("displayname").InnerText;
			    // The buy-side check runs when either ending or outbid alerts are on. After each
			    // check a second alert ends the whole pass and skips the remaining accounts.
			    if (NotifyBeforeEndBuy > 0 || NotifyOutbid) {
			        CheckIBuy(sUserID, sToken, sSiteID, sDisplayname);
			        if (bMultiItemAlert) return true;
			    }
				if (NotifyBeforeEndSell > 0) {
			        CheckISell(sUserID, sToken, sSiteID, sDisplayname);
			        if (bMultiItemAlert) return true;
			    }
		      } catch (Exception e) {
		        ToolsLib.LogStr("UpdateStatus: " + e.Message);
		      }
		    }
		    // Reaching here means no second alert was found, so true means exactly one alert is
		    // waiting in sAlertItemID and sAlertMessage.
		    return (sAlertItemID != "");
	    }
    	
	    //
	    // Check Auctions, where user is buying
	    //
	        private bool CheckIBuy(string sUserID, string sToken, string sSiteID, string sDisplayname) {
	        string sListingType = "";
	        // Asks for the bid list and the watch list, both sorted by time left and without
	        // notes.
	        string requestParameter = "<BidList>\n  <Sort>TimeLeft</Sort>\n  <IncludeNotes>false</IncludeNotes>\n</BidList>\n<WatchList>\n  <Sort>TimeLeft</Sort>\n  <IncludeNotes>false</IncludeNotes>\n</WatchList>\n";
	        
		    string responseXml = makeeBayAPICall("GetMyeBayBuying", requestParameter, sToken, sSiteID);
		    
		    XmlDocument eBayMyBidding = new XmlDocument();
		    // Removing the default namespace lets the unprefixed XPath below match. Without it
		    // SelectNodes would find no items.
		    responseXml = responseXml.Replace(" xmlns=\"urn:ebay:apis:eBLBaseComponents\"", "");
		    eBayMyBidding.LoadXml(responseXml);
		    
		    XmlNodeList bidItemList = eBayMyBidding.SelectNodes(".//BidList/ItemArray/Item");
		    if (bidItemList.Count > 0) {
		        foreach (XmlNode bidItem in bidItemList) {
		            // TimeLeft is an xs:duration such as PT4M30S, which XmlConvert parses to 4.5
		            // minutes.
		            System.TimeSpan tsTimeLeft = XmlConvert.ToTimeSpan(bidItem.SelectSingleNode("TimeLeft").InnerText);
			        
			        // Items with no time left are skipped for both outbid and ending alerts.
			        if (tsTimeLeft.TotalSeconds > 0) {
			        
                    // GetItem is called for every running bid item only to learn its listing type.
                    string getItemRequestParameter = "<ItemID>" + bidItem.SelectSingleNode("ItemID").InnerText + "</ItemID>\n<DetailLevel>ItemReturnAttributes</DetailLevel>";

                    String getItemResponse = makeeBayAPICall("GetItem", getItemRequestParameter, sToken, sSiteID);
                    XmlDocument itemDetailXML = new XmlDocument();
                    getItemResponse = getItemResponse.Replace(" xmlns=\"urn:ebay:apis:eBLBaseComponents\"", "");
                    itemDetailXML.LoadXml(getItemResponse); 
                    
                    XmlNode xnListType = itemDetailXML.SelectSingleNode(".//Item/ListingType");
                    // sListingType is declared outside the loop, so a missing ListingType leaves
                    // the previous item's type in place.
                    if (xnListType != null) sListingType = xnListType.InnerText;
                    
                    // This if has no braces, so the whole Dutch/non-Dutch chain below runs only
                    // when outbid alerts are on.
                    if (NotifyOutbid) // check only if NotifyOutbid is true
                    if (sListingType == "Dutch") { // more complex
                        string highBiddersRequestParameter = "<ItemID>" + bidItem.SelectSingleNode("ItemID").InnerText + "</ItemID>\n";
                        String highBiddersResponse = makeeBayAPICall("GetHighBidders", highBiddersRequestParameter, sToken, sSiteID);
                        XmlDocument highBiddersXML = new XmlDocument();
                        highBiddersResponse = highBiddersResponse.Replace(" xmlns=\"urn:ebay:apis:eBLBaseComponents\"", "");
                        highBiddersXML.LoadXml(highBiddersResponse);
                        // Offers are walked in the order returned, and iHighBidder counts the
                        // position starting at 1.
                        XmlNodeList userOfferNodeList = highBiddersXML.SelectNodes(".//BidArray/Offer/User");
                        
                        int iHighBidder = 1;
                        if (userOfferNodeList.Count > 0) {
                            bool bIHaveDutch = false;
                            foreach (XmlNode xnUserOffer in userOfferNodeList) {
                                XmlNode xnUserOfferUserID = xnUserOffer.SelectSingleNode("UserID");
                                if (xnUserOfferUserID != null && xnUserOfferUserID.InnerText == sUserID) { // found details for current user => my bidding place
                                    bIHaveDutch = true;
                                    // The first time the user's position is seen it is only
                                    // stored. Afterwards a larger number than the stored one
                                    // counts as being pushed down: stored 2, now at 3, gives an
                                    // alert and stores 3. A smaller number is not stored.
                                    if (getValue("oldplaceInDutch", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, -1) == -1) // init
                                        updateValue("oldplaceInDutch", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, iHighBidder); 
                                    else if (iHighBidder > getValue("oldplaceInDutch", sUserID, bidItem.SelectSingleNode("ItemID").InnerText))
                                    { // got an outbid
                                        updateValue("oldplaceInDutch", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, iHighBidder);
                                        // bidListOutbids is 1 once the user has been alerted.
                                        // Here the alert is raised only while it is still -1, so
                                        // a multi-quantity item is alerted once; single-item
                                        // auctions below alert unless it is 1, and leading sets 0.
                                        if (getValue("bidListOutbids", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, -1) == -1) {
                                            updateValue("bidListOutbids", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, 1);
                                            if (sAlertItemID == "") {
                                                sAlertMessage = getTranslation("$1 got outbid in auction \"$2\".", sDisplayname, bidItem.SelectSingleNode("Title").InnerText);
                                                sAlertItemID = bidItem.SelectSingleNode("ItemID").InnerText;
                                            } else {
                                                bMultiItemAlert = true;
                                                return true;
                                            }
                                        }
                                    }
                                }
                                // The counter rises for every offer, including ones without a
                                // UserID, so positions follow the returned order.
                                iHighBidder++;
                            }
                            // No offer carries the user's ID, so the user holds no winning place
                            // and is treated as outbid, again at most once per item.
                            if (!bIHaveDutch) { // not found, so I am outbid
                                if (getValue("bidListOutbids", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, -1) == -1) {
                                    updateValue("bidListOutbids", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, 1);
                                    if (sAlertItemID == "") {
                                        sAlertMessage = getTranslation("$1 got outbid in auction \"$2\".", sDisplayname, bidItem.SelectSingleNode("Title").InnerText);
                                        sAlertItemID = bidItem.SelectSingleNode("ItemID").InnerText;
                                    } else {
                                        bMultiItemAlert = true;
                                        return true;
                                    }
                                }
                            }
                        }
                    } else {
                        // Non-Dutch items read the high bidder from the bid list itself, so no
                        // extra call is needed.
                        XmlNode xnHighBidder = bidItem.SelectSingleNode(".//HighBidder/UserID");
                        if (xnHighBidder != null) {
                            string sHighBidder = xnHighBidder.InnerText;
                            if (sHighBidder != sUserID) 
                            {
                                // Leading stores 0 and being outbid stores 1 after alerting. So
                                // lead, outbid (alert), lead, outbid alerts twice, while repeated
                                // passes while outbid alert only once.
                                if (getValue("bidListOutbids", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, -1) != 1) {
                                    updateValue("bidListOutbids", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, 1);
                                    if (sAlertItemID == "") {
                                        sAlertMessage = getTranslation("$1 got outbid in auction \"$2\".", sDisplayname, bidItem.SelectSingleNode("Title").InnerText);
                                        sAlertItemID = bidItem.SelectSingleNode("ItemID").InnerText;
                                    } else {
                                        bMultiItemAlert = true;
                                        return true;
                                    }
                                }
                            } else updateValue("bidListOutbids", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, 0);
                        }
                    }
                    }
                    
                    //  Notifying about to end #
                    if (NotifyBeforeEndBuy > 0 &&
                        (getValue("notifyCheck", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, -1) == -1) &&
                        (tsTimeLeft.TotalMinutes <= NotifyBeforeEndBuy)
                    ) {
                        // notifyCheck goes from -1 to 1 on the first ending alert, so each item
                        // gets at most one. With NotifyBeforeEndBuy 5 and 4.5 minutes left, it
                        // alerts on this pass and never again.
                        updateValue("notifyCheck", sUserID, bidItem.SelectSingleNode("ItemID").InnerText, 1);
                        // The ending check runs after the outbid check for the same item, so one
                        // item can raise both alerts and end the scan as a multiple alert.
                        if (sAlertItemID == "") {
                            sAlertMessage = getTranslation("$1: The auction \"$2\" will end within $3 minute(s).", sDisplayname, bidItem.SelectSingleNode("Title").InnerText, NotifyBeforeEndBuy.ToString());
                            sAlertItemID = bidItem.SelectSingleNode("ItemID").InnerText;
                        } else {
                            bMultiItemAlert = true;
                            return true;
                        }
                    }
                }
            }
            
            if (NotifyBeforeEndBuy > 0) {
                // Watched items use the same notifyCheck row, so an item that is both bid on and
                // watched gets one ending alert at most.
                XmlNodeList watchItemsList = eBayMyBidding.SelectNodes(".//WatchList/ItemArray/Item");
                if (watchItemsList.Count > 0) {
                    foreach (XmlNode watchItem in watchItemsList) {
                        System.TimeSpan tsTimeLeft = XmlConvert.ToTimeSpan(watchItem.SelectSingleNode("TimeLeft").InnerText);
                        if (tsTimeLeft.TotalSeconds > 0 &&
                            getValue("notifyCheck", sUserID, watchItem.SelectSingleNode("ItemID").InnerText, -1) == -1 &&
                            (tsTimeLeft.TotalMinutes <= NotifyBeforeEndBuy)
                        ) {
                            updateValue("notifyCheck", sUserID, watchItem.SelectSingleNode("ItemID").InnerText, 1);
                            if (sAlertItemID == "") {
                                sAlertMessage = getTranslation("$1: The auction \"$2\" will end within $3 minute(s).", sDisplayname, watchItem.SelectSingleNode("Title").InnerText, NotifyBeforeEndBuy.ToString());
                                sAlertItemID = watchItem.SelectSingleNode("ItemID").InnerText;
                            } else {
                                bMultiItemAlert = true;
                                return true;
                            }
                        }
                    }
                }
            }            
            return (sAlertItemID != "");
        }
	    //
	    // Check Auctions, where user is selling
	    //
	    private bool CheckISell(string sUserID, string sToken, string sSiteID, string sDisplayname) {
	        // These variables live outside the loop, so a missing node leaves the previous item's
	        // value in place.
	        int iBidCount = 0;
	        int iQuantitySold = 0;
	        string sListingType = "";
	        XmlNode xnListType;
	        XmlDocument itemDetailXML = null;
	        // Only active listings are requested; ended and unsold lists are not checked.
	        string requestParameter = "<ActiveList>\n</ActiveList>\n";
			
	        String strXmlResponse = makeeBayAPICall("GetMyeBaySelling", requestParameter, sToken, sSiteID);
	        
	        XmlDocument eBayMySelling = new XmlDocument();
	        strXmlResponse = strXmlResponse.Replace(" xmlns=\"urn:ebay:apis:eBLBaseComponents\"", "");
	        eBayMySelling.LoadXml(strXmlResponse);
	        
	        XmlNodeList sellingItemsList = eBayMySelling.SelectNodes(".//ActiveList/ItemArray/Item");
	        if (sellingItemsList.Count > 0) {
	        
	            foreach (XmlNode sellingItem in sellingItemsList) {
	                System.TimeSpan tsTimeLeft = XmlConvert.ToTimeSpan(sellingItem.SelectSingleNode("TimeLeft").InnerText);
	                
	                xnListType = sellingItem.SelectSingleNode("ListingType");
	                if (xnListType != null) sListingType = xnListType.InnerText;
	                // Detail is fetched only for these four listing types, which are also the only
	                // types the checks below read it for.
	                if (sListingType == "FixedPriceItem" || sListingType == "StoresFixedPrice" || sListingType == "Chinese" || sListingType == "Dutch") {
                        string getItemRequestParameter = "<ItemID>" + sellingItem.SelectSingleNode("ItemID").InnerText + "</ItemID>\n<DetailLevel>ItemReturnAttributes</DetailLevel>";
                        String getItemResponse = makeeBayAPICall("GetItem", getItemRequestParameter, sToken, sSiteID);
                        itemDetailXML = new XmlDocument();
                        getItemResponse = getItemResponse.Replace(" xmlns=\"urn:ebay:apis:eBLBaseComponents\"", "");
                        itemDetailXML.LoadXml(getItemResponse);
	                }
	                
	                // The detail is fetched even for ended items, but only running items are
	                // compared below.
	                if (tsTimeLeft.TotalSeconds > 0) {
                        if (sListingType == "FixedPriceItem" || sListingType == "StoresFixedPrice" || sListingType == "Chinese") { // QuantitySold
				            // On first sight the sold quantity is only stored. Later a higher
				            // count alerts with the difference: stored 2, now 5, gives "sold 3
				            // item(s)". The message is built before the stored value is raised.
				            XmlNode xnQuantitySold = itemDetailXML.SelectSingleNode(".//Item/SellingStatus/QuantitySold");
				            if (xnQuantitySold != null) { 
					            iQuantitySold = ToolsLib.Val(xnQuantitySold.InnerText);
					            if (getValue("oldQuantitySold", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText, -1) == -1) // init
						            updateValue("oldQuantitySold", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText, iQuantitySold);
						        else if (getValue("oldQuantitySold", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText) < iQuantitySold) // selling on auction
					                if (sAlertItemID == "") {
						                sAlertMessage = getTranslation("$1 has sold $2 item(s) from auction \"$3\".", sDisplayname, (iQuantitySold - getValue("oldQuantitySold", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText)).ToString(), sellingItem.SelectSingleNode("Title").InnerText);
						                sAlertItemID = sellingItem.SelectSingleNode("ItemID").InnerText;
						                updateValue("oldQuantitySold", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText, iQuantitySold);
					                } else {
					                    updateValue("oldQuantitySold", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText, iQuantitySold);
					                    bMultiItemAlert = true;
					                    return true;
					                }
				            }
				        }                       
				        if (sListingType == "Chinese" || sListingType == "Dutch") { // BidCount
				            // Bids are compared only once a stored count exists, so the first pass
				            // stores the count without alerting. A higher count then gives one bid
				            // alert whatever the increase.
				            XmlNode xnBidCount = itemDetailXML.SelectSingleNode(".//Item/SellingStatus/BidCount");
				            if (xnBidCount != null) iBidCount = ToolsLib.Val(xnBidCount.InnerText);
					        if (getValue("oldBidCount", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText, -1) != -1 &&
						        getValue("oldBidCount", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText) < iBidCount)
					            if (sAlertItemID == "") {
						            sAlertMessage = getTranslation("$1: There is a bid for your auction \"$2\".", sDisplayname, sellingItem.SelectSingleNode("Title").InnerText);
						            sAlertItemID = sellingItem.SelectSingleNode("ItemID").InnerText;
					            } else {
						            bMultiItemAlert = true;
						            return true;
					            }
					        // The bid count is stored on each pass that gets this far, so each new
					        // increase is measured against the last pass.
					        updateValue("oldBidCount", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText, iBidCount);
				        }
				        //  Notifying about to end #
				        if (
					        getValue("notifyCheck", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText, -1) == -1 &&
					        tsTimeLeft.TotalMinutes <= NotifyBeforeEndSell
				        ) {
					        updateValue("notifyCheck", sUserID, sellingItem.SelectSingleNode("ItemID").InnerText, 1);
					        if (sAlertItemID == "") {
						        sAlertMessage = getTranslation("$1: The auction \"$2\" will end within $3 minute(s).", sDisplayname, sellingItem.SelectSingleNode("Title").InnerText, NotifyBeforeEndSell.ToString());
						        sAlertItemID = sellingItem.SelectSingleNode("ItemID").InnerText;
					        } else {
						        bMultiItemAlert = true;
						        return true;
					        }
				        }
			        }
		        }
	        }
	        // As in CheckIBuy, true here means one alert is waiting and no second one was found.
	        return (sAlertItemID != "");
	    }
	
	    // load eBay user account data
	    private XmlDocument getTokens(string cuid)
	    {
            string    strXML = "";
            XmlDocument xmlResponse = new XmlDocument();
            HttpWebResponse tHttpWResp = null;

            try {
                //   initialize Constructs
                Stream   tResponseStream;
		        // The account server host comes from the ServerUrl registry value, with a default
		        // host when none is stored.
		        string sServerUrl = RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "ServerUrl", "auction-data.example");
		        // The CUID registry value identifies which accounts the server returns.
		        string strUrl = "https://" + sServerUrl + "/mceAuction/mceAuction/getsysdata.php?cuid=" + cuid;
                HttpWebRequest tHttpWReq = (HttpWebRequest)WebRequest.Create(strUrl);
                tHttpWReq.Method = "GET";

                tHttpWResp = (HttpWebResponse) tHttpWReq.GetResponse();
                tResponseStream = tHttpWResp.GetResponseStream();
                Encoding tEncode = Encoding.GetEncoding("utf-8");
                StreamReader tStreamRead = new StreamReader(tResponseStream, tEncode);

                // prepare streaming the response
                Char[] read = new Char[1024];

                // iterate thru responsebuffer
                int count = 0;
                StringBuilder sbResults = new StringBuilder();
                // Reads the reply in 1024-character chunks until Read returns 0.
                while ((count = tStreamRead.Read(read,0,1024)) > 0)
                    sbResults.Append(read,0,count);

                // close Objects
                strXML = sbResults.ToString();
                ToolsLib.LogStr(strUrl);
                
                tHttpWResp.Close();
                tStreamRead.Close();
                tResponseStream.Close();
            } catch (Exception tEx) {
                // On any network failure strXML stays empty, so an empty document is returned and
                // UpdateStatus finds no accounts.
                if (tHttpWResp != null) tHttpWResp.Close();
                ToolsLib.LogStr("Exception in getToken failed at Webresponse: " + tEx.Message);
            }
            // Only a non-empty reply is parsed. A malformed one throws out of this method and out
            // of UpdateStatus, because neither catches the parse error.
            if (strXML != "") xmlResponse.LoadXml(strXML);
		    return xmlResponse;

	    }

        /// <summary>
        /// Used right after a -1 check on the same key, when the row is already known to exist, so
        /// the 0 default is not reached through the insert path.
        /// </summary>
        private int getValue(string sKey, string user_id, string item_id) { return getValue(sKey, user_id, item_id, 0); }
	    /// <summary>
	    /// sKey is put into the SQL text as a column name, while the two IDs are bound as OLE DB
	    /// "?" parameters by position. With no row, one is inserted with -1 in the five columns
	    /// after the IDs and iDefault is returned. So the first getValue(..., -1) on a new item
	    /// returns -1, and later calls read the stored -1.
	    /// </summary>
	    private int getValue(string sKey, string user_id, string item_id, int iDefault) {
		    int iReturn = 0;
		    string sSQL = "";
		    try {
			    sSQL = "SELECT " + sKey + " FROM mceAuctionListener WHERE user_id = ? AND item_id = ?";
			    OleDbCommand localCommand = new OleDbCommand(sSQL, mobjSysDataConn);
			    localCommand.Parameters.AddWithValue("@user_id", user_id);
			    localCommand.Parameters.AddWithValue("@item_id", item_id);
                OleDbDataReader OleReader = localCommand.ExecuteReader();
                if (OleReader.Read()) { 
				    // A NULL column gives an empty string and returns 0. An exception is logged
				    // and also returns 0, not iDefault.
				    if (OleReader.GetValue(0).ToString() != "") iReturn = ToolsLib.Val(OleReader.GetValue(0).ToString());
				    OleReader.Close();
			    } else {
			        OleReader.Close();
				    sSQL = "INSERT INTO mceAuctionListener VALUES(?, ?, -1, -1, -1, -1, -1)";
				    localCommand = new OleDbCommand(sSQL, mobjSysDataConn);
				    localCommand.Parameters.AddWithValue("@user_id", user_id);
				    localCommand.Parameters.AddWithValue("@item_id", item_id);
				    localCommand.ExecuteNonQuery();
				    return iDefault;
			    }
			
		    }
		    catch (Exception e) {ToolsLib.LogStr("getValue: " + e.Message);}
		    return iReturn;
	    }
	    /// <summary>
	    /// Looks for the row first, then updates the single column or inserts a row with only the
	    /// two IDs and this column set. Errors are logged and the result is true in every case.
	    /// </summary>
	    private bool updateValue(string sKey, string user_id, string item_id, int val) {
		    try {
			    string sSQL = "SELECT " + sKey + " FROM mceAuctionListener WHERE user_id = ? AND item_id = ?";
			    OleDbCommand localCommand = new OleDbCommand(sSQL, mobjSysDataConn);
			    localCommand.Parameters.AddWithValue("@user_id", user_id);
			    localCommand.Parameters.AddWithValue("@item_id", item_id);
                OleDbDataReader OleReader = localCommand.ExecuteReader();
                if (OleReader.Read()) { // just do an update
				    OleReader.Close();
				    sSQL = "UPDATE mceAuctionListener SET " + sKey + " = ? WHERE user_id = ? AND item_id = ?";
				    localCommand = new OleDbCommand(sSQL, mobjSysDataConn);
				    // The parameters are added in the order of the "?" marks, value first, because
				    // OLE DB binds by position and ignores the names.
				    localCommand.Parameters.AddWithValue("@val", val);
				    localCommand.Parameters.AddWithValue("@user_id", user_id);
				    localCommand.Parameters.AddWithValue("@item_id", item_id);
				    localCommand.ExecuteNonQuery();
			    } else { // do an insert
			        OleReader.Close();
				    sSQL = "INSERT INTO mceAuctionListener (user_id, item_id, " + sKey + ") VALUES(?, ?, ?)";
				    localCommand = new OleDbCommand(sSQL, mobjSysDataConn);
				    localCommand.Parameters.AddWithValue("@user_id", user_id);
				    localCommand.Parameters.AddWithValue("@item_id", item_id);
				    localCommand.Parameters.AddWithValue("@val", val);
				    localCommand.ExecuteNonQuery();
			    }
			
		    }
		    catch (Exception e) {ToolsLib.LogStr("updateValue: " + e.Message);}
		    return true;
	    }
    	
	    /// <summary>
	    /// A multiple alert replaces the single message with a general text, so callers should read
	    /// this only after UpdateStatus.
	    /// </summary>
	    public string AlertMessage {
		    get {
		        if (bMultiItemAlert) return getTranslation("There are changes in your auctions");
		        return sAlertMessage;
		    }
	    }
	

	    // 
	    // Translation
	    //
	    public string getTranslation(string sNative) {
		    // resvalue2 holds the native text used as the lookup key, and LanguageColumn chooses
		    // which resvalue column is returned.
		    string sTranslated = sNative;
		    string sLanguageColumn = RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "LanguageColumn", "2");
		    // With the native column chosen and Debug not "1", the input comes back with no
		    // database access.
		    if (sLanguageColumn == "2" && RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "Debug", "0") != "1") return sNative;
		    try {
			    string sSQL = "SELECT resvalue" + sLanguageColumn + " FROM resstrings WHERE resvalue2=?";
			    OleDbCommand localCommand = new OleDbCommand(sSQL, mobjSysDataConn);
			    localCommand.Parameters.AddWithValue("@resvalue2", sNative);
                OleDbDataReader OleReader = localCommand.ExecuteReader();
                if (OleReader.Read()) {
				    // An empty translation falls back to the native text.
				    if (OleReader.GetValue(0).ToString() != "") sTranslated = OleReader.GetValue(0).ToString();
				    OleReader.Close();
			    } else {
			        OleReader.Close();
				    // Unknown native texts are added with only the key column set, so they are
				    // listed for translating and returned untranslated this time.
				    sSQL = "INSERT INTO resstrings (resvalue2) VALUES (?)";
				    localCommand = new OleDbCommand(sSQL, mobjSysDataConn);
				    localCommand.Parameters.AddWithValue("@resvalue2", sNative);
				    localCommand.ExecuteNonQuery();
			    }
		    } 
		    catch (Exception e) {ToolsLib.LogStr("getTranslation: " + e.Message);}
		
		    return sTranslated;
	    }
        /// <summary>
        /// Placeholders are replaced after translation, so a translated text must keep its $1, $2
        /// and $3 markers. For example "$1 got outbid in auction \"$2\"." with "Home" and "Lamp"
        /// gives: Home got outbid in auction "Lamp".
        /// </summary>
        public string getTranslation(string sNative, string sPlaceHolder1) { return getTranslation(sNative).Replace("$1", sPlaceHolder1); }
        public string getTranslation(string sNative, string sPlaceHolder1, string sPlaceHolder2) { return getTranslation(sNative).Replace("$1", sPlaceHolder1).Replace("$2", sPlaceHolder2); }
        public string getTranslation(string sNative, string sPlaceHolder1, string sPlaceHolder2, string sPlaceHolder3) { return getTranslation(sNative).Replace("$1", sPlaceHolder1).Replace("$2", sPlaceHolder2).Replace("$3", sPlaceHolder3); }
    }
}
