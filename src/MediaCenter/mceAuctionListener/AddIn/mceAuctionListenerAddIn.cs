using System;
using System.IO;
using System.Collections;

// Include these two namespaces for UI hosting.
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.AddIn;
using Microsoft.Win32;
using Galvira.mceAuction;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Resources;
using System.Threading;

using Galvira.Utils;

namespace MediaCenter.mceAuctionListener.AddIn
{
    // This file provides a C# skeleton for a UI AddIn, used to 
    // extend the start menu.

    // IAddInEntryPoint provides the interface for UI extension.
    // IAddInModule provides access to Logon and Logoff events.
    // IAddInEntryPoint is currently required to get a reliable eventing 
    // mechanism between the host and AddIn.
    

    public class mceAuctionListenerAddIn : MarshalByRefObject, IAddInModule, IAddInEntryPoint
    {
        // Create an AddInHost member, which you will use to communicate
        // between the AddIn and the host.
        private AddInHost mHost;
        private eBayHandling mobjeBayHandling;
        

        public mceAuctionListenerAddIn()
        {
            if (File.Exists(ToolsLib.LogFileName)) File.Delete(ToolsLib.LogFileName);
            ToolsLib.LogStr("mceAuctionListenerAddIn()");
        } 

        // The following 2 methods must be implemented for IAddInModule.

        // Called when the AddIn is loaded.
        void IAddInModule.Initialize(IDictionary dictAppInfo, IDictionary dictEntryPoint)
        {
            ToolsLib.LogStr("mceAuctionListener.IAddInModule.Initialize");
        }
        void IAddInModule.Uninitialize()
        {
            ToolsLib.LogStr("mceAuctionListener.IAddInModule.Uninitialize");
           // Uninitialize called - program exiting
        }

        // Called when the user runs the AddIn.
        void IAddInEntryPoint.Launch(AddInHost host)
        {
            ToolsLib.LogStr("mceAuctionListener Launch");
            
            // opens app provides an AddInHost to the AddIn entry point.
            // You will use this to communicate with the host.
            mHost = host;

            // Initalize member objects or perform pre-runtime checks
            mobjeBayHandling = new eBayHandling();
            mobjeBayHandling.Cleanup();


            // Starting at 60 makes the first pass through the loop do the per-minute work
            // immediately. It is reset to 0 after each minute's work.
            int iSecondTicks = 60; // to be executed immediately
            // Starting at 999 makes sure the first minute tick also runs UpdateStatus at once,
            // whatever the configured interval is.
            int iMinuteTicks = 999;

            int iInterval;
            // The value is in seconds and is passed straight to the host dialog as its auto-hide
            // timeout. It is read only once per Launch.
            int iAlertTimeout = ToolsLib.Val( RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "NotificationTimeout", "10") );

            // Get the alert image if it exists
            string pathAlertImage = RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "InstallDir", "") + "mceAuction Thumbnail.png";
            // Null makes the host show the alert without an image.
            if (!File.Exists(pathAlertImage)) pathAlertImage = null;
            




            // Launch never returns. It polls once per second, and DoEvents keeps the host's
            // pending messages, including dialog callbacks, pumped on this thread between sleeps.
            while (true) {
                //**************************** 1 min loop *********************
                iSecondTicks += 1;
                if (iSecondTicks >= 60) {

                    // The interval is counted in whole minutes and is re-read every minute, so a
                    // registry change takes effect without restarting. Values of 1 and 2 are
                    // raised to 3. Zero and negative values are left as they are, and since the
                    // counter is always at least 1 when compared, they cause a check every minute.
                    iInterval = ToolsLib.Val(RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "MCECheckInterval", "3"));
                    if (iInterval > 0 && iInterval < 3) iInterval = 3;

                    iMinuteTicks += 1;
                    if (iMinuteTicks >= iInterval) {

                        ToolsLib.LogStr("calling eBayHandling.UpdateStatus");
                        // 3 minutes checker loop starts here
                        try {
                            if (mobjeBayHandling.UpdateStatus()) {
                                ToolsLib.LogStr("showing notification: " + mobjeBayHandling.AlertMessage);
                                

                                // Index 0 becomes dialog result 100, which opens the item, and
                                // index 1 becomes 101, which dismisses.
                                object[] buttons = new object[2];
                                if( mobjeBayHandling.bMultiItemAlert)
                                    buttons[0] = mobjeBayHandling.getTranslation("Open mceAuction"); // open item
                                else
                                    buttons[0] = mobjeBayHandling.getTranslation("Open Item");
                                
                                buttons[1] = mobjeBayHandling.getTranslation("Dismiss"); // dimiss

                                // The registry value 1 selects the compact notification, which
                                // shows only the title and not AlertMessage. Any other value shows
                                // the full dialog. Both use the same button order, so results 100
                                // and 101 mean the same thing in OnDialogCloseDelegate.
                                if (ToolsLib.Val(RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "SmallNotification", "0")) == 1)
                                    mHost.HostControl.DialogNotification(mobjeBayHandling.getTranslation("mceAuction Alert"), buttons, iAlertTimeout, pathAlertImage, new OnDialogCloseDelegate(OnDialogCloseDelegate));
                                else
                                    mHost.HostControl.Dialog(mobjeBayHandling.AlertMessage, mobjeBayHandling.getTranslation("mceAuction Alert"), buttons, iAlertTimeout, false, pathAlertImage, new OnDialogCloseDelegate(OnDialogCloseDelegate));
                            }
                        } catch (Exception ex) {
                            ToolsLib.LogStr("mceAuctionListener.UpdateStatus(): " + ex.ToString());
                        }
                        ToolsLib.LogStr("\tcalling eBayHandling.UpdateStatus done");
                        // The counter is reset even when UpdateStatus throws, so a failing check
                        // is retried only after a full interval and not every minute.
                        iMinuteTicks = 0;

                        //*************** end of a 3 minute loop ***********************
                    }

                    iSecondTicks = 0;
                    //******************** end of 60s loop *************************
                }
                Thread.Sleep(1000); // pause a second for CPU sparing
                Application.DoEvents();
            }
        }

        /// <summary>
        /// This reads bMultiItemAlert and sAlertItemID at the moment the dialog closes. If a later
        /// UpdateStatus has changed them by then, the page opened follows the newer alert.
        /// </summary>
        public void OnDialogCloseDelegate(int dialogResult)
        {
            string gotoURL = "";

            ToolsLib.LogStr("OnDialogCloseDelegate: " + dialogResult.ToString());
            switch (dialogResult)
            {
                case 100:
                    //open item details
                    string strServer = RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "ServerUrl", "alerts.server.example");
                    // The inner "?" is encoded as %3F so that the item_id stays part of the goto
                    // value. The cuid parameter then goes to index.php itself.
                    gotoURL = "http://" + strServer + "/mceAuction/mceAuction/index.php?goto=";
                    if (mobjeBayHandling.bMultiItemAlert)
                        gotoURL += "myebay.php";
                    else
                        gotoURL += "details.php%3Fitem_id=" + mobjeBayHandling.sAlertItemID;
                    gotoURL += "&cuid=" + RegistryUtil.ReadFromRegistry(Registry.LocalMachine, "Software\\Galvira\\mceAuction", "cuid", "");

                    mHost.HostControl.NavigateToPage(new Guid("{3798c7a7-c31f-46c4-9782-655f64b5920f}"), gotoURL);

                    break;
                case 101:
                    //user dismissed popup
                    break;
                default:
                    break;
            }
        }
        private void ShowMessage(string text, string caption)
        {
            ShowMessage(text, caption, 10);
        }

        private void ShowMessage(string text, string caption, int ihideAfterSec)
        {
            try
            {
                ToolsLib.LogStr("ShowMessage: " + text);
                object[] buttons = new object[1];
                // The single button is given as the number 1 rather than as a text label.
                buttons[0] = 1;
                mHost.HostControl.Dialog(text, caption, buttons, ihideAfterSec, true, null, null);
            }
            catch (Exception ex)
            {
                ToolsLib.LogStr("ShowMessage failed: " + ex.Message);
            }
        }

    }
}
