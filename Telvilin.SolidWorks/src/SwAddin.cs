using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace Telvilin.SolidWorks
{
    /// <summary>
    /// The add-in class that SOLIDWORKS creates through COM. It shows TelvilinPane in a task pane.
    /// </summary>
    [ComVisible(true), Guid("2d76a5d8-9a90-4b3f-b6a5-b8480632a179")]
    public sealed class SwAddin : ISwAddin
    {
        private ISldWorks application;
        private ITaskpaneView view;
        private TelvilinPane pane;

        /// <summary>
        /// The thread SOLIDWORKS loaded the add-in on; StepExport runs only there.
        /// </summary>
        public static Thread MainThread { get; private set; }

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            application = (ISldWorks)ThisSW;
            MainThread = Thread.CurrentThread;
            try
            {
                if (!application.SetAddinCallbackInfo2(0, this, Cookie)) throw new UiException("callback");
                // The six tab images, 20 to 128 px, lie in icons beside the DLL.
                string icons = Path.Combine(Path.GetDirectoryName(typeof(SwAddin).Assembly.Location), "icons");
                view = application.CreateTaskpaneView3(new[] { 20, 32, 40, 64, 96, 128 }.Select(size => Path.Combine(icons, "telvilin-" + size + ".png")).ToArray(), "TELVILIN");
                if (view == null) throw new UiException("pane");
                pane = new TelvilinPane(application);
                if (!view.DisplayWindowFromHandlex64(pane.Handle.ToInt64())) throw new UiException("pane");
                return true;
            }
            catch (Exception e)
            {
                // A UiException says why in its own text; anything else gets the generic load text.
                UiText texts = UiText.ForApplication(application, null);
                application.SendMsgToUser2(e is UiException ? texts.Error(e) : texts.Get("load_failed"), (int)swMessageBoxIcon_e.swMbStop, (int)swMessageBoxBtn_e.swMbOk);
                DisconnectFromSW();
                return false;
            }
        }

        public bool DisconnectFromSW()
        {
            if (pane != null) { pane.Dispose(); pane = null; }
            if (view != null) { view.DeleteView(); view = null; }
            return true;
        }
    }
}
