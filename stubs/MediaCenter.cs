// Stand-in for the Media Center host API (Microsoft.MediaCenter, Microsoft.MediaCenter.AddIn),
// with only the members that the add-in calls. The host is not rebuilt: a dialog prints itself
// to standard output and reads one line from standard input. Button number n (1 = first)
// closes it with result 99 + n; anything else, or the end of input, lets it time out with no
// callback.
using System;
using System.Collections;

namespace Microsoft.MediaCenter {
    public delegate void OnDialogCloseDelegate(int dialogResult);

    public class HostControl {
        public void Dialog(string text, string caption, object[] buttons, int timeout, bool modal, string imagePath, OnDialogCloseDelegate callback) {
            Console.WriteLine("Dialog \"" + caption + "\": " + text);
            Show(buttons, timeout, imagePath, callback);
        }

        public void DialogNotification(string text, object[] buttons, int timeout, string imagePath, OnDialogCloseDelegate callback) {
            Console.WriteLine("Notification: " + text);
            Show(buttons, timeout, imagePath, callback);
        }

        private void Show(object[] buttons, int timeout, string imagePath, OnDialogCloseDelegate callback) {
            for (int i = 0; i < buttons.Length; i++) Console.WriteLine("  [" + (i + 1) + "] " + buttons[i]);
            Console.WriteLine("  timeout: " + timeout + " s, image: " + (imagePath ?? "none"));
            int n;
            if (int.TryParse(Console.ReadLine(), out n) && n >= 1 && n <= buttons.Length) {
                if (callback != null) callback(99 + n);
            } else Console.WriteLine("  timed out");
        }

        public void NavigateToPage(Guid page, string url) {
            Console.WriteLine("NavigateToPage " + page + ": " + url);
        }
    }
}

namespace Microsoft.MediaCenter.AddIn {
    public interface IAddInModule {
        void Initialize(IDictionary dictAppInfo, IDictionary dictEntryPoint);
        void Uninitialize();
    }

    public interface IAddInEntryPoint {
        void Launch(AddInHost host);
    }

    public class AddInHost {
        private HostControl mHostControl = new HostControl();
        public HostControl HostControl { get { return mHostControl; } }
    }
}
