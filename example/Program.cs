// Does the Media Center host's part and no more: creates the add-in, initializes and launches
// it, and uninitializes it when Ctrl+C closes the program, as the host does when it closes.
using System;
using System.Collections;
using Microsoft.MediaCenter.AddIn;
using MediaCenter.mceAuctionListener.AddIn;

class Program {
    static void Main() {
        mceAuctionListenerAddIn addIn = new mceAuctionListenerAddIn();
        Console.CancelKeyPress += delegate { ((IAddInModule)addIn).Uninitialize(); };
        ((IAddInModule)addIn).Initialize(new Hashtable(), new Hashtable());
        ((IAddInEntryPoint)addIn).Launch(new AddInHost());
    }
}
