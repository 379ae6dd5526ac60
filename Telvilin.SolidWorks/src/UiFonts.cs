using System.Drawing;
using SolidWorks.Interop.sldworks;

namespace Telvilin.SolidWorks
{
    public static class UiFonts
    {
        /// <summary>
        /// A new font, which the caller disposes, in the Setup's faces: Microsoft YaHei UI when the
        /// host's language is Chinese, else Segoe UI.
        /// </summary>
        public static Font ForApplication(ISldWorks app)
        {
            return new Font(UiText.ForApplication(app, null).Chinese ? "Microsoft YaHei UI" : "Segoe UI", 9.5f);
        }
    }
}
